// The start: loads KarmaLocking as BepInEx does, starts the stand-in game's host with its lobby,
// then does each line of standard input (see README) and runs a frame, printing each padlock shown.
using System;
using BepInEx.Logging;
using KarmaLocking;
using StandIn;
using UnityEngine;

new ManualLogSource("BepInEx").LogInfo($"Loading [{KarmaLockingPlugin.PluginName} {KarmaLockingPlugin.PluginVersion}]");
new GameObject("BepInEx_Manager").AddComponent<KarmaLockingPlugin>();
Game.StartHost();
for (string line; (line = Console.ReadLine()) != null;)
{
    Do(line.Trim());
    Game.Frame();
    foreach (string padlock in Game.Padlocks())
    {
        Console.WriteLine("padlock on " + padlock);
    }
}

static void Do(string line)
{
    string[] words = line.Split(' ', 2, StringSplitOptions.TrimEntries);
    string rest = words.Length > 1 ? words[1] : "";
    if ((words[0] == "click" || words[0] == "karma") && !int.TryParse(rest, out _))
    {
        Console.WriteLine($"Usage: {words[0]} <whole number>");
        return;
    }
    switch (words[0])
    {
        case "click": Game.Click(int.Parse(rest)); break;
        case "karma": Game.ModifyKarma(int.Parse(rest)); break;
        case "random": Game.RandomVotes(); break;
        case "run": Game.StartRun(); break;
        case "end": Game.EndRun(); break;
        case "join": Game.Join(); break;
        case "leave": Game.Leave(); break;
        case "client": Game.AsClient(() => Do(rest)); break;
        default: Game.Submit(line); break;
    }
}

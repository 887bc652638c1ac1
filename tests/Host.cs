using System;
using Console = System.Console;
using System.IO;
using KarmaLocking;
using RoR2;
using StandIn;
using UnityEngine;
using Xunit;

// The lock state is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KarmaLocking.Tests
{
    /// <summary>Loads the plug-in once, as BepInEx does, and starts the stand-in game's host.</summary>
    public sealed class HostFixture
    {
        public HostFixture()
        {
            Load();
            Game.StartHost();
        }

        public KarmaLockingPlugin Plugin { get; private set; }

        public void Load()
        {
            Plugin = new GameObject("BepInEx_Manager").AddComponent<KarmaLockingPlugin>();
        }
    }

    [CollectionDefinition("host")]
    public sealed class HostCollection : ICollectionFixture<HostFixture>
    {
    }

    /// <summary>Each test leaves the lobby unlocked, no run going and no client joined.</summary>
    [Collection("host")]
    public abstract class HostTests : IDisposable
    {
        protected HostTests(HostFixture host)
        {
            Host = host;
        }

        protected HostFixture Host { get; }

        public void Dispose()
        {
            if (Run.instance)
            {
                Game.EndRun();
            }
            if (Game.ClientUser)
            {
                Game.Leave();
            }
            KarmaLock.SetLobbyLevelServer(KarmaLock.Unlocked);
            KarmaLockingPlugin.AllowClientLocking.Value = true;
        }

        protected static RuleChoiceDef Choice(int level)
        {
            return KarmaLock.KarmaRuleDef.choices[level];
        }

        protected static bool Voted(NetworkUser user, int level)
        {
            return PreGameRuleVoteController.FindForUser(user).IsChoiceVoted(Choice(level));
        }

        /// <summary>Makes the level the host's vote and the lobby's latest vote, with the lobby unlocked.</summary>
        protected static void HostVotes(int level)
        {
            if (Voted(Game.HostUser, level))
            {
                Game.Click(level == 0 ? 1 : 0);
            }
            Game.Click(level);
        }

        protected static void HostLocks(int level)
        {
            HostVotes(level);
            Game.Click(level);
        }

        protected static T OnClient<T>(Func<T> read)
        {
            T value = default;
            Game.AsClient(() => value = read());
            return value;
        }

        /// <summary>What the action prints to standard output.</summary>
        protected static string Output(Action action)
        {
            TextWriter standardOutput = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(standardOutput);
            }
            return output.ToString();
        }
    }
}

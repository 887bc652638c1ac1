/*
 * Checks where the padlock markers appear for a Karma lock, by path, across three places: the
 * lobby's rule book and vote buttons, the run HUD, and the game end report. Each test sets the
 * lock through the HostTests helpers, runs frames so the displays can update, and then compares
 * Game.Padlocks with the expected paths.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using RoR2.UI;
using StandIn;
using UnityEngine;
using Xunit;

namespace KarmaLocking.Tests
{
    public class BadgeTests : HostTests
    {
        public BadgeTests(HostFixture host) : base(host)
        {
        }

        private static string[] LobbyPadlocks()
        {
            Game.Frame();
            // The ordinal sort lets the assertions give their expected paths in a fixed order,
            // whatever order Game.Padlocks returns them in.
            return Game.Padlocks().Where(padlock => padlock.StartsWith("Lobby/")).OrderBy(padlock => padlock, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void PadlocksShowOnLockedKarmaDisplays()
        {
            HostLocks(3);
            Game.Frame();
            Game.Frame();
            // With level 3 both voted and locked, the rule book's Karma row and the button for
            // level 3 each carry a padlock.
            Assert.Equal(new[] { "Lobby/Rule book/Karma.InitialLevel", "Lobby/Vote buttons/Karma 3" }, LobbyPadlocks());
            string[] hoverTexts = UnityEngine.Object.FindObjectsOfType<HGButton>().Select(button => button.hoverToken).ToArray();
            Assert.Contains(hoverTexts, text => text.StartsWith("Karma 3\n\n<style=cSub>Click the selected level again"));
            // Several frames have run by now, so this catches a hint that is added again on each
            // frame.
            Assert.All(hoverTexts, text => Assert.True(Regex.Matches(text, "Click the selected level").Count <= 1));

            Game.StartRun();
            Game.Frame();
            Assert.Equal(new[] { "Run/HUD/Karma icon" }, Game.Padlocks());
            Game.EndRun();
            Game.Frame();
            Assert.Contains("Game end report/Karma earned", Game.Padlocks());
        }

        [Fact]
        public void RuleBookPadlockGoesWhenTheVoteMovesOffTheLockedLevel()
        {
            HostLocks(3);
            Game.Join(withMod: false);
            // The client has no mod, so its click on 5 only moves the lobby's vote. The
            // vote-button padlock stays, but the rule book's padlock goes.
            Game.AsClient(() => Game.Click(5));
            Assert.Equal(new[] { "Lobby/Vote buttons/Karma 3" }, LobbyPadlocks());
        }

        [Fact]
        public void RunStartedUnlockedShowsNoPadlock()
        {
            // This is a vote without a second click, so the run starts with no lock.
            HostVotes(5);
            Game.StartRun();
            Game.Frame();
            Assert.Empty(Game.Padlocks());
            Game.EndRun();
            Game.Frame();
            Assert.Empty(Game.Padlocks());
        }
    }
}

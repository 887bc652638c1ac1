/*
 * Drives the host's lobby lock through clicks on Karma vote buttons, random votes and console
 * commands, and checks KarmaLock.LobbyLevel after each step. Clicking the level that is already
 * voted switches the lock on and off. A vote that moves to another level ends the lock, and input
 * that cannot lock leaves the lock as it was.
 */
using RoR2;
using RoR2.UI;
using StandIn;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace KarmaLocking.Tests
{
    public class LobbyTests : HostTests
    {
        public LobbyTests(HostFixture host) : base(host)
        {
        }

        [Fact]
        public void ClickingTheVotedLevelLocksAndUnlocks()
        {
            HostVotes(3);
            Assert.Equal(KarmaLock.Unlocked, KarmaLock.LobbyLevel);
            Game.Click(3);
            Assert.Equal(3, KarmaLock.LobbyLevel);
            Game.Click(3);
            Assert.Equal(KarmaLock.Unlocked, KarmaLock.LobbyLevel);

            // Locking 3 and then voting 5 moves the vote off the locked level, which ends the
            // lock.
            Game.Click(3);
            Game.Click(5);
            Assert.True(Voted(Game.HostUser, 5));
            Assert.Equal(KarmaLock.Unlocked, KarmaLock.LobbyLevel);
        }

        [Fact]
        public void ClicksThatCannotLockVoteAsUsual()
        {
            HostLocks(3);
            // This is a second button built by hand. Before canVote is set, its click on the
            // locked level leaves the lock at 3 instead of unlocking it.
            RuleChoiceController button = new GameObject("Button", typeof(Image), typeof(HGButton), typeof(RuleChoiceController)).GetComponent<RuleChoiceController>();
            button.SetChoice(Choice(3));
            button.OnClick();
            Assert.Equal(3, KarmaLock.LobbyLevel);

            // This choice belongs to a rule other than Karma. Clicking it gets an ordinary vote
            // and leaves the Karma lock as it is.
            RuleDef otherRule = new RuleDef("Misc.Other");
            RuleChoiceDef other = new RuleChoiceDef { ruleDef = otherRule, tokenName = "Other" };
            otherRule.choices.Add(other);
            button.canVote = true;
            button.SetChoice(other);
            button.OnClick();
            Assert.True(PreGameRuleVoteController.FindForUser(Game.HostUser).IsChoiceVoted(other));
            Assert.Equal(3, KarmaLock.LobbyLevel);
            // Destroying the button keeps it out of FindObjectsOfType in later tests.
            Object.Destroy(button.gameObject);
        }

        [Fact]
        public void RepeatedLockRequestChangesAndSendsNothing()
        {
            Game.Join();
            HostLocks(3);
            // A stale copy on the client shows whether anything is sent.
            Game.AsClient(() => KarmaLock.ReceiveState(KarmaLock.Unlocked, KarmaLock.Unlocked));
            // Asking for the lock that is already set prints nothing. The client's stale copy
            // staying unlocked shows that no state was sent either.
            Assert.Equal("", Output(() => Game.Submit("karmalock_set 3")));
            Assert.Equal(3, KarmaLock.LobbyLevel);
            Assert.Equal(KarmaLock.Unlocked, OnClient(() => KarmaLock.LobbyLevel));
        }

        [Fact]
        public void RandomVotesEndTheLockOnlyWhenTheyChangeTheVote()
        {
            bool changed = false;
            bool kept = false;
            // The votes are random, so the loop runs until it has seen both a vote that stays on 3
            // and one that leaves it. The 500-round bound stops it if one outcome never comes up.
            for (int i = 0; i < 500 && !(changed && kept); i++)
            {
                if (KarmaLock.LobbyLevel != 3)
                {
                    HostLocks(3);
                }
                Game.RandomVotes();
                bool stillVoted = Voted(Game.HostUser, 3);
                kept |= stillVoted;
                changed |= !stillVoted;
                // The lock survives exactly when the host's vote is still on 3.
                Assert.Equal(stillVoted ? 3 : KarmaLock.Unlocked, KarmaLock.LobbyLevel);
            }
            Assert.True(changed && kept);
        }

        [Fact]
        public void ConsoleSetsTheLockAndPrintsTheStatus()
        {
            Game.Submit("karmalock_set 4");
            Assert.Equal(4, KarmaLock.LobbyLevel);
            // Level 12 leaves the lobby unlocked, as -1 does below.
            Game.Submit("karmalock_set 12");
            Assert.Equal(KarmaLock.Unlocked, KarmaLock.LobbyLevel);
            Game.Submit("karmalock_set 4");
            Game.Submit("karmalock_set -1");
            Assert.Contains("role=host canLock=True hostHasMod=False lobbyLevel=-1 runLevel=-1 currentKarma=-1 moddedClients=0", Output(() => Game.Submit("karmalock_status")));

            Game.Submit("karmalock_set 4");
            // A missing argument and one that is not a whole number each print an error and keep
            // the earlier lock at 4.
            Assert.Contains("required", Output(() => Game.Submit("karmalock_set")));
            Assert.Contains("not a whole number", Output(() => Game.Submit("karmalock_set x")));
            Assert.Equal(4, KarmaLock.LobbyLevel);
        }
    }
}

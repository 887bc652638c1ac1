/*
 * Tests how a lobby karma lock carries into a run. A run started at the locked level stays locked,
 * keeps its karma and rejects the set command until it ends. A run started at another level runs
 * unlocked.
 */
using RoR2;
using StandIn;
using Xunit;

namespace KarmaLocking.Tests
{
    public class RunTests : HostTests
    {
        public RunTests(HostFixture host) : base(host)
        {
        }

        [Fact]
        public void RunStartedAtTheLockedLevelKeepsItsKarma()
        {
            HostLocks(3);
            Game.StartRun();
            Assert.True(KarmaLock.IsRunLocked);
            Game.ModifyKarma(2);
            Assert.Equal(3, KarmaManager.instance.GetEffectiveKarma());
            Assert.Contains("Karma can only be locked or unlocked in the lobby.", Output(() => Game.Submit("karmalock_set -1")));

            Game.EndRun();
            Assert.Equal(KarmaLock.Unlocked, KarmaLock.RunLevel);
            Assert.Equal(3, KarmaLock.LobbyLevel);
        }

        [Fact]
        public void RunStartedAtAnotherLevelRunsUnlocked()
        {
            HostVotes(5);
            Game.Submit("karmalock_set 3");
            Game.StartRun();
            Assert.Equal(KarmaLock.Unlocked, KarmaLock.RunLevel);
            Game.ModifyKarma(2);
            // Starting from 5, the +2 change yields 7 because this run ignores the lock at 3.
            Assert.Equal(7, KarmaManager.instance.GetEffectiveKarma());
        }
    }
}

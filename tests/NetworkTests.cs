using StandIn;
using UnityEngine.Networking;
using Xunit;

namespace KarmaLocking.Tests
{
    public class NetworkTests : HostTests
    {
        public NetworkTests(HostFixture host) : base(host)
        {
        }

        [Fact]
        public void ClientWithTheModMirrorsTheHostsLock()
        {
            // Joining prints the handshake from both ends, since host and client share one process
            // and one console.
            string output = Output(() => Game.Join());
            Assert.Contains("Client has KarmaLocking.", output);
            Assert.Contains("Host has KarmaLocking; Karma can be locked.", output);
            Assert.True(OnClient(() => KarmaLock.CanLock));
            HostLocks(3);
            Assert.Equal(3, OnClient(() => KarmaLock.LobbyLevel));
            Assert.Contains("moddedClients=1", Output(() => Game.Submit("karmalock_status")));
        }

        [Fact]
        public void ClientForgetsTheStateAndHostTheConnectionOnLeaving()
        {
            Game.Join();
            HostLocks(3);
            Game.Leave();
            Assert.False(OnClient(() => KarmaLock.HostHasMod));
            Assert.Equal(KarmaLock.Unlocked, OnClient(() => KarmaLock.LobbyLevel));
            Assert.Contains("moddedClients=0", Output(() => Game.Submit("karmalock_status")));
        }

        [Fact]
        public void StateOfAnotherProtocolVersionIsRefused()
        {
            Game.Join();
            NetworkWriter writer = new NetworkWriter();
            // The body is a protocol byte, which is 2 here and not the expected 1, then two signed
            // levels, 3 and 3.
            writer.StartMessage(LockNetwork.StateMessageType);
            writer.Write((byte)2);
            writer.Write((sbyte)3);
            writer.Write((sbyte)3);
            writer.FinishMessage();
            // Sending through the host's connection runs the client's handler at once, so the
            // refusal shows in this output.
            Assert.Contains("different KarmaLocking protocol (2, expected 1)", Output(() => Game.ClientUser.connectionToClient.SendWriter(writer, 0)));
            Assert.Equal(KarmaLock.Unlocked, OnClient(() => KarmaLock.LobbyLevel));
        }

        [Fact]
        public void ClientWithoutTheModGetsNoState()
        {
            Game.Join(withMod: false);
            HostLocks(3);
            // No state reaches a client without the mod, even after a lock.
            Assert.False(OnClient(() => KarmaLock.HostHasMod));
        }

        [Fact]
        public void ClientClickOnItsVotedLevelLocksForEveryone()
        {
            Game.Join();
            // The first click votes for 4, and the second click on the voted level locks it on the
            // host.
            Game.AsClient(() => Game.Click(4));
            Game.AsClient(() => Game.Click(4));
            Assert.Equal(4, KarmaLock.LobbyLevel);
            Assert.Equal(4, OnClient(() => KarmaLock.LobbyLevel));
        }

        [Fact]
        public void HostThatDisallowsClientLockingSendsItsStateBack()
        {
            Game.Join();
            HostLocks(2);
            KarmaLockingPlugin.AllowClientLocking.Value = false;
            // This click moves the client's vote. The one below asks for a lock, which the host
            // refuses while AllowClientLocking is off.
            Game.AsClient(() => Game.Click(4));
            // A stale copy on the client shows whether the state is sent back.
            Game.AsClient(() => KarmaLock.ReceiveState(KarmaLock.Unlocked, KarmaLock.Unlocked));
            Assert.Contains("Ignored Karma lock request from Client (AllowClientLocking is off).", Output(() => Game.AsClient(() => Game.Click(4))));
            Assert.Equal(2, KarmaLock.LobbyLevel);
            // The client is back at 2, so the host sent its state to replace the stale copy.
            Assert.Equal(2, OnClient(() => KarmaLock.LobbyLevel));
        }
    }
}

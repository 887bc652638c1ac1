/*
 * Keeps a host and its modded clients agreeing on the Karma lock level. A client's local player
 * sends karmalock_hello when it starts, and lock requests go out as karmalock_set. The host
 * records each connection that says hello and answers it with a reliable state message: a protocol
 * byte, then the lobby and run levels as signed bytes. BroadcastState re-sends that message to
 * every recorded connection. Init wires hooks that clear the set on server start, stop and
 * disconnect, and that reset client state on client start and stop.
 */
using System.Collections.Generic;
using System.Globalization;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace KarmaLocking
{
    /// <summary>
    /// How the host and its clients share the Karma lock state.
    ///
    /// A client with this mod says hello to the host with a console command
    /// and asks for locks with another console command. The host remembers
    /// which connections said hello and sends them the lock state over a
    /// network message.
    /// </summary>
    internal static class LockNetwork
    {
        /// <summary>Network message id for the Karma lock state.</summary>
        internal const short StateMessageType = 19276;

        /// <summary>
        /// Sent first in every state message. A client whose value differs discards the rest, so it
        /// must change whenever the payload layout changes.
        /// </summary>
        private const byte ProtocolVersion = 1;

        /// <summary>
        /// Used only on the server. Only connections that said hello get the custom message, so
        /// clients without the mod never receive it.
        /// </summary>
        private static readonly HashSet<NetworkConnection> moddedConnections = new HashSet<NetworkConnection>();

        internal static void Init()
        {
            NetworkUser.onPostNetworkUserStart += OnPostNetworkUserStart;
            // The start event passes an argument that the reset does not take, hence the lambda;
            // the stop event passes none, so the method group fits directly.
            NetworkManagerSystem.onStartClientGlobal += _ => KarmaLock.ResetClientState();
            NetworkManagerSystem.onStopClientGlobal += KarmaLock.ResetClientState;
            NetworkManagerSystem.onStartServerGlobal += moddedConnections.Clear;
            NetworkManagerSystem.onStopServerGlobal += moddedConnections.Clear;
            // Drops a leaving connection so nothing is written to it; BroadcastState also prunes
            // disconnected entries itself.
            NetworkManagerSystem.onServerDisconnectGlobal +=
                conn => moddedConnections.Remove(conn);
        }

        /// <summary>
        /// A client says hello to the server as soon as its local player
        /// starts. The host never does.
        /// </summary>
        private static void OnPostNetworkUserStart(NetworkUser networkUser)
        {
            // NetworkServer.active is true on the host, so the host's own player never says hello.
            // A repeated hello from a client only re-sends the state.
            if (!NetworkServer.active && networkUser && networkUser.isLocalPlayer)
            {
                Console.instance.SubmitCmd(networkUser, "karmalock_hello", false);
            }
        }

        /// <summary>Sends this client's Karma lock level to the server.</summary>
        internal static void SendRequest(NetworkUser sender, int level)
        {
            Console.instance.SubmitCmd(sender,
                "karmalock_set " + level.ToString(CultureInfo.InvariantCulture), false);
        }

        /// <summary>Tells every client with this mod the current Karma lock state.</summary>
        internal static void BroadcastState()
        {
            if (!NetworkServer.active)
            {
                return;
            }
            // Pruning happens before the loop because removing from the HashSet while enumerating
            // it would throw.
            moddedConnections.RemoveWhere(conn => conn == null || !conn.isConnected);
            foreach (NetworkConnection conn in moddedConnections)
            {
                SendState(conn);
            }
        }

        private static void SendState(NetworkConnection conn)
        {
            // The state is read at send time, so each message carries the host's current lobby and
            // run levels.
            KarmaLock.GetHostState(out int lobby, out int run);

            NetworkWriter writer = new NetworkWriter();
            writer.StartMessage(StateMessageType);
            writer.Write(ProtocolVersion);
            // The cast to sbyte keeps -1, the unlocked value, so lobby -1 and run 5 go out as
            // bytes 1, 0xFF, 0x05.
            writer.Write((sbyte)lobby);
            writer.Write((sbyte)run);
            writer.FinishMessage();
            conn.SendWriter(writer, QosChannelIndex.defaultReliable.intVal);
        }

        /// <summary>
        /// Returns null for a missing user, for the host's own local player and for a dropped
        /// connection; callers treat null as nothing to send.
        /// </summary>
        private static NetworkConnection RemoteConnectionOf(NetworkUser networkUser)
        {
            if (!networkUser || networkUser.isLocalPlayer)
            {
                return null;
            }
            NetworkConnection conn = networkUser.connectionToClient;
            return conn != null && conn.isConnected ? conn : null;
        }

        [ConCommand(
            commandName = "karmalock_hello",
            flags = ConVarFlags.ExecuteOnServer,
            helpText = "Sent by clients with KarmaLocking so the host shares the Karma lock state with them.")]
        private static void CCHello(ConCommandArgs args)
        {
            NetworkConnection conn = RemoteConnectionOf(args.sender);
            if (!NetworkServer.active || conn == null)
            {
                return;
            }

            // Add returns false for a repeated hello, so the log line appears once per connection
            // while the state is still sent every time.
            if (moddedConnections.Add(conn))
            {
                KarmaLockingPlugin.Log.LogInfo($"{args.sender.userName} has KarmaLocking.");
            }
            SendState(conn);
        }

        [ConCommand(
            commandName = "karmalock_set",
            flags = ConVarFlags.ExecuteOnServer,
            helpText = "Lobby only. Locks Karma at the given level (0-8), or unlocks it with -1. Usage: karmalock_set <level>")]
        private static void CCSet(ConCommandArgs args)
        {
            if (!NetworkServer.active)
            {
                return;
            }
            args.CheckArgumentCount(1);
            int level = args.GetArgInt(0);

            // A null sender and the host's own player always pass. Only remote senders depend on
            // the AllowClientLocking setting.
            if (args.sender && !args.sender.isLocalPlayer && !KarmaLockingPlugin.AllowClientLocking.Value)
            {
                KarmaLockingPlugin.Log.LogInfo($"Ignored Karma lock request from {args.sender.userName} (AllowClientLocking is off).");
                // Send the host's state back, so their client does not hold a
                // lock the host ignored.
                NetworkConnection conn = RemoteConnectionOf(args.sender);
                // Only connections that said hello get this reply, matching who receives the
                // custom message.
                if (conn != null && moddedConnections.Contains(conn))
                {
                    SendState(conn);
                }
                return;
            }

            KarmaLock.SetLobbyLevelServer(level);
        }

        [NetworkMessageHandler(msgType = StateMessageType, client = true)]
        private static void HandleState(NetworkMessage netMsg)
        {
            // Ignored on the host, which is the source of the state.
            if (NetworkServer.active)
            {
                return;
            }
            // Reads must match SendState's write order: version byte, then lobby and run as signed
            // bytes.
            byte version = netMsg.reader.ReadByte();
            if (version != ProtocolVersion)
            {
                KarmaLockingPlugin.Log.LogWarning(
                    $"Host uses a different KarmaLocking protocol ({version}, expected {ProtocolVersion}); update the mod.");
                return;
            }
            // ReadSByte restores negative values, so 0xFF becomes -1 again.
            int lobby = netMsg.reader.ReadSByte();
            int run = netMsg.reader.ReadSByte();
            KarmaLock.ReceiveState(lobby, run);
        }

        [ConCommand(
            commandName = "karmalock_status",
            flags = ConVarFlags.None,
            helpText = "Prints the Karma lock state.")]
        private static void CCStatus(ConCommandArgs args)
        {
            // The host has both sides active, and the server check comes first, so it reports as
            // host.
            string role = NetworkServer.active ? "host" : NetworkClient.active ? "client" : "offline";
            // -1 means no KarmaManager exists yet.
            int karma = KarmaManager.instance ? KarmaManager.instance.GetEffectiveKarma() : -1;
            Debug.Log($"[KarmaLocking] role={role} canLock={KarmaLock.CanLock} hostHasMod={KarmaLock.HostHasMod} " +
                      $"lobbyLevel={KarmaLock.LobbyLevel} runLevel={KarmaLock.RunLevel} currentKarma={karma} " +
                      $"moddedClients={moddedConnections.Count}");
        }
    }
}

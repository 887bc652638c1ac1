// Stand-in for Unity's networking (UNET), not Unity itself: one process holds the host and its one
// remote client. NetworkServer.active says which end runs now, and a connection hands a message to
// the client end at once, as bytes, with no socket between them.
using System.Collections.Generic;
using RoR2;
using StandIn;

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        /// <summary>True while the host's end runs, false while the client's does.</summary>
        public static bool active { get; internal set; }
    }

    public class NetworkClient
    {
        /// <summary>The client end is connected to the host.</summary>
        public static bool active { get; internal set; }
    }

    /// <summary>The host's connection to the remote client.</summary>
    public class NetworkConnection
    {
        public bool isConnected { get; internal set; } = true;

        /// <summary>
        /// Runs the client's handler of the message's type on the client end, with the bytes that
        /// the writer holds after its header (size, then type).
        /// </summary>
        public bool SendWriter(NetworkWriter writer, int channelId)
        {
            if (!isConnected)
            {
                return false;
            }
            byte[] bytes = writer.ToArray();
            short msgType = (short)(bytes[2] | bytes[3] << 8);
            NetworkMessage message = new NetworkMessage { reader = new NetworkReader(bytes, 4) };
            Game.OnEnd(false, () => Game.Invoke(Game.FindHandler<NetworkMessageHandlerAttribute>(handler => handler.client && handler.msgType == msgType), null, message));
            return true;
        }
    }

    public class NetworkWriter
    {
        private readonly List<byte> buffer = new List<byte>();

        public void StartMessage(short msgType)
        {
            buffer.Clear();
            buffer.AddRange(new byte[] { 0, 0, (byte)msgType, (byte)(msgType >> 8) });
        }

        public void Write(byte value)
        {
            buffer.Add(value);
        }

        public void Write(sbyte value)
        {
            buffer.Add((byte)value);
        }

        /// <summary>Fills in the size of what was written since StartMessage.</summary>
        public void FinishMessage()
        {
            int size = buffer.Count - 4;
            buffer[0] = (byte)size;
            buffer[1] = (byte)(size >> 8);
        }

        internal byte[] ToArray()
        {
            return buffer.ToArray();
        }
    }

    public class NetworkReader
    {
        private readonly byte[] buffer;
        private int position;

        internal NetworkReader(byte[] buffer, int position)
        {
            this.buffer = buffer;
            this.position = position;
        }

        public byte ReadByte()
        {
            return buffer[position++];
        }

        public sbyte ReadSByte()
        {
            return (sbyte)ReadByte();
        }
    }

    public class NetworkMessage
    {
        public NetworkReader reader;
    }
}

// Stand-in for Mirror, the game's networking library: a small working replacement over TCP on the
// loopback address. The host's part hosts on a port (server and client both active; its own local
// connection has id 0) or joins one; each frame LoopbackTransport.Pump accepts connections (ids from
// 1), reads whole frames (int length, then the message) and hands each message to the receiving
// side's handlers by its leading u16 id. What is sent on the local connection arrives on the next pump.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using UnityEngine;

namespace Mirror
{
    public delegate void NetworkMessageDelegate(NetworkConnection conn, NetworkReader reader, int channelId);

    public static class Channels
    {
        public const int Reliable = 0;
    }

    public class NetworkWriter
    {
        private readonly MemoryStream stream = new();

        public void WriteUShort(ushort value) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, value); stream.Write(b); }
        public void WriteInt(int value) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, value); stream.Write(b); }
        public void WriteBytes(byte[] buffer, int offset, int count) => stream.Write(buffer, offset, count);
        public ArraySegment<byte> ToArraySegment() => new(stream.GetBuffer(), 0, (int)stream.Length);
    }

    public class NetworkReader
    {
        private readonly byte[] buffer;
        private int position;

        public NetworkReader(byte[] message) => buffer = message;
        public int Remaining => buffer.Length - position;

        public ushort ReadUShort() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        public int ReadInt() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));

        public byte[] ReadBytes(byte[] bytes, int count)
        {
            Take(count).CopyTo(bytes);
            return bytes;
        }

        private ReadOnlySpan<byte> Take(int count)
        {
            if (count < 0 || count > Remaining) throw new EndOfStreamException("ReadBytes out of range");
            position += count;
            return buffer.AsSpan(position - count, count);
        }
    }

    public abstract class NetworkConnection
    {
        public int connectionId { get; }
        /// <summary>The handlers of the side that receives on this connection.</summary>
        private readonly Dictionary<ushort, NetworkMessageDelegate> inbox;

        protected NetworkConnection(int connectionId, Dictionary<ushort, NetworkMessageDelegate> inbox)
        {
            this.connectionId = connectionId;
            this.inbox = inbox;
        }

        public abstract void Send(ArraySegment<byte> segment, int channelId = Channels.Reliable);

        /// <summary>Reads what has arrived and dispatches it; false once the connection is closed.</summary>
        internal abstract bool Pump();
        internal virtual void Close() { }

        protected void Dispatch(byte[] message)
        {
            if (message.Length < 2) return;
            var reader = new NetworkReader(message);
            if (inbox.TryGetValue(reader.ReadUShort(), out var handler)) handler(this, reader, Channels.Reliable);
        }
    }

    /// <summary>The host's connection to itself: one end on the server (id 0), one on the client.</summary>
    internal class LocalConnection : NetworkConnection
    {
        internal LocalConnection Peer;
        private readonly Queue<byte[]> queue = new();

        public LocalConnection(Dictionary<ushort, NetworkMessageDelegate> inbox) : base(0, inbox) { }

        public override void Send(ArraySegment<byte> segment, int channelId = Channels.Reliable) => Peer.queue.Enqueue(segment.ToArray());

        internal override bool Pump()
        {
            for (int n = queue.Count; n > 0; n--) Dispatch(queue.Dequeue());
            return true;
        }
    }

    internal class TcpConnection : NetworkConnection
    {
        private readonly Socket socket;
        private readonly List<byte> received = new();
        private readonly byte[] chunk = new byte[16384];

        public TcpConnection(int connectionId, Socket socket, Dictionary<ushort, NetworkMessageDelegate> inbox) : base(connectionId, inbox)
        {
            this.socket = socket;
            socket.NoDelay = true;
        }

        public override void Send(ArraySegment<byte> segment, int channelId = Channels.Reliable)
        {
            var frame = new byte[4 + segment.Count];
            BinaryPrimitives.WriteInt32LittleEndian(frame, segment.Count);
            segment.AsSpan().CopyTo(frame.AsSpan(4));
            try { socket.Send(frame); } catch (SocketException) { Close(); }
        }

        internal override bool Pump()
        {
            try
            {
                while (socket.Available > 0) received.AddRange(chunk.AsSpan(0, socket.Receive(chunk)).ToArray());
                // Readable with nothing to read: the other side has closed.
                if (socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0) { Close(); return false; }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException) { Close(); return false; }
            while (received.Count >= 4)
            {
                int len = BinaryPrimitives.ReadInt32LittleEndian(received.GetRange(0, 4).ToArray());
                if (len < 0 || len > LoopbackTransport.MaxMessageSize) { Close(); return false; }
                if (received.Count < 4 + len) break;
                var message = received.GetRange(4, len).ToArray();
                received.RemoveRange(0, 4 + len);
                Dispatch(message);
            }
            return true;
        }

        internal override void Close() => socket.Close();
    }

    public static class NetworkServer
    {
        public static bool active { get; internal set; }
        public static readonly Dictionary<ushort, NetworkMessageDelegate> handlers = new();
        public static readonly Dictionary<int, NetworkConnection> connections = new();
    }

    public static class NetworkClient
    {
        public static bool active { get; internal set; }
        public static readonly Dictionary<ushort, NetworkMessageDelegate> handlers = new();
        public static NetworkConnection connection { get; internal set; }
    }

    /// <summary>The host's controls: host or join a port on this machine; the engine's frames pump it.</summary>
    public static class LoopbackTransport
    {
        public const int MaxMessageSize = 1 << 20;
        private static TcpListener listener;
        private static int nextId = 1;

        /// <summary>Starts a host (server and local client) on the port, 0 for any free one; returns the port.</summary>
        public static int StartHost(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            var toClient = new LocalConnection(NetworkServer.handlers);
            var toServer = new LocalConnection(NetworkClient.handlers) { Peer = toClient };
            toClient.Peer = toServer;
            NetworkServer.connections[0] = toClient;
            NetworkClient.connection = toServer;
            NetworkServer.active = NetworkClient.active = true;
            Engine.BeforeUpdate += Pump;
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        /// <summary>Joins the host on this machine's port as a client.</summary>
        public static void Join(int port)
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Connect(IPAddress.Loopback, port);
            NetworkClient.connection = new TcpConnection(0, socket, NetworkClient.handlers);
            NetworkClient.active = true;
            Engine.BeforeUpdate += Pump;
        }

        public static void Pump()
        {
            while (listener != null && listener.Pending())
            {
                var c = new TcpConnection(nextId++, listener.AcceptSocket(), NetworkServer.handlers);
                NetworkServer.connections[c.connectionId] = c;
            }
            foreach (var c in NetworkServer.connections.Values.ToList())
                if (!c.Pump()) NetworkServer.connections.Remove(c.connectionId);
            if (NetworkClient.connection != null && !NetworkClient.connection.Pump())
            {
                NetworkClient.connection = null;
                NetworkClient.active = false;
            }
        }

        public static void Stop()
        {
            listener?.Stop();
            listener = null;
            foreach (var c in NetworkServer.connections.Values) c.Close();
            NetworkClient.connection?.Close();
            NetworkServer.connections.Clear();
            NetworkServer.handlers.Clear();
            NetworkClient.handlers.Clear();
            NetworkClient.connection = null;
            NetworkServer.active = NetworkClient.active = false;
            nextId = 1;
            Engine.BeforeUpdate -= Pump;
        }
    }
}

using Mirror;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace BigWalkSprays;

/// <summary>
/// Mirror transport. Host runs a NetworkServer: client -> server uses the custom
/// message id, and the server relays back to every connection except the sender.
/// A pure client only ever talks to the host.
/// </summary>
public class MirrorNet : ISprayNet
{
    /// <summary>
    /// The id must match on every peer, because handlers are keyed by it and frames are sent with
    /// it.
    /// </summary>
    private const ushort MsgId = 45466;
    /// <summary>
    /// The cap is checked on both send and receive, so an oversized payload is dropped silently.
    /// </summary>
    private const int MaxPacket = 65536;

    public event System.Action<byte[]> OnReceive;

    public void Tick()
    {
        // Handlers are registered lazily every tick, because the client or server may start or
        // restart after the plugin loads.
        if (NetworkClient.active && !NetworkClient.handlers.ContainsKey(MsgId))
            NetworkClient.handlers[MsgId] = DelegateSupport.ConvertDelegate<NetworkMessageDelegate>(
                new System.Action<NetworkConnection, NetworkReader, int>(OnClientMessage));
        if (NetworkServer.active && !NetworkServer.handlers.ContainsKey(MsgId))
            NetworkServer.handlers[MsgId] = DelegateSupport.ConvertDelegate<NetworkMessageDelegate>(
                new System.Action<NetworkConnection, NetworkReader, int>(OnServerMessage));
    }

    public void Broadcast(byte[] payload)
    {
        if (payload == null || payload.Length > MaxPacket) return;

        // On a host, the local send goes straight to all connections instead of looping back
        // through the server handler.
        if (NetworkServer.active)
        {
            SendToAll(payload, 0);
        }
        else if (NetworkClient.active && NetworkClient.connection != null)
        {
            var w = Frame(payload);
            NetworkClient.connection.Send(w.ToArraySegment(), Channels.Reliable);
        }
    }

    // ---------- Framing ----------

    /// <summary>Custom message body: u16 msgId, then int length + payload copied as
    /// a byte array so it goes through Mirror's normal NetworkMessage dispatch.</summary>
    private static NetworkWriter Frame(byte[] payload)
    {
        var w = new NetworkWriter();
        w.WriteUShort(MsgId);
        w.WriteInt(payload.Length);
        w.WriteBytes(payload, 0, payload.Length); // copies the managed array to unmanaged
        return w;
    }

    private static byte[] ReadPayload(NetworkReader r)
    {
        int len = r.ReadInt();
        // The length is checked against the bytes still unread, so a forged length cannot read
        // past the message.
        if (len <= 0 || len > MaxPacket || len > r.Remaining) return null;
        var arr = new Il2CppStructArray<byte>(len);
        r.ReadBytes(arr, len);
        // copy back into a managed byte[]
        return arr;
    }

    private void OnClientMessage(NetworkConnection conn, NetworkReader reader, int channelId)
    {
        var payload = ReadPayload(reader);
        if (payload != null) OnReceive?.Invoke(payload);
    }

    private void OnServerMessage(NetworkConnection conn, NetworkReader reader, int channelId)
    {
        // Relay to everyone except the sender so all clients see it.
        var payload = ReadPayload(reader);
        if (payload == null) return;
        // The relay skips the sender's connection id, so clients do not receive their own spray
        // back.
        SendToAll(payload, conn.connectionId);
    }

    private static void SendToAll(byte[] payload, int exceptConnId)
    {
        // The message is framed once and the same segment is sent to each connection.
        var w = Frame(payload);
        var seg = w.ToArraySegment();
        foreach (var kv in NetworkServer.connections)
        {
            var c = kv.Value;
            if (c == null || c.connectionId == exceptConnId) continue;
            c.Send(seg, Channels.Reliable);
        }
    }
}

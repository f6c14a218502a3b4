using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using BigWalkSprays;
using UnityEngine;
using Xunit;
using static Game;

public class SyncTests
{
    const byte Spray = 1, Image = 2, Request = 3, Delete = 4;

    /// <summary>Another player, as a raw socket on the plugin's host: frames are int length + (u16 id, int length, payload).</summary>
    sealed class Peer : IDisposable
    {
        readonly TcpClient client = new();
        readonly List<byte> buffer = new();
        public readonly List<byte[]> Got = new();

        public Peer()
        {
            int before = Mirror.NetworkServer.connections.Count;
            client.Connect(IPAddress.Loopback, Port);
            RunUntil(() => Mirror.NetworkServer.connections.Count > before);
        }

        public void Send(byte[] payload, int extraLength = 0)
        {
            var frame = new byte[10 + payload.Length];
            BinaryPrimitives.WriteInt32LittleEndian(frame, 6 + payload.Length);
            BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(4), 45466);
            BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(6), payload.Length + extraLength);
            payload.CopyTo(frame, 10);
            client.GetStream().Write(frame);
        }

        /// <summary>Reads the payloads that have arrived into Got.</summary>
        public List<byte[]> Read()
        {
            var chunk = new byte[65536];
            while (client.Available > 0) buffer.AddRange(chunk.Take(client.GetStream().Read(chunk)));
            while (buffer.Count >= 4)
            {
                int len = BinaryPrimitives.ReadInt32LittleEndian(buffer.ToArray());
                if (buffer.Count < 4 + len) break;
                Got.Add(buffer.Skip(10).Take(len - 6).ToArray());
                buffer.RemoveRange(0, 4 + len);
            }
            return Got;
        }

        public void Dispose() => client.Dispose();
    }

    static void RunUntil(Func<bool> done) { for (int i = 0; i < 400 && !done(); i++) { Thread.Sleep(5); Frame(); } }
    static void Settle() { for (int i = 0; i < 30; i++) { Thread.Sleep(5); Frame(); } }

    static string Hash(byte[] b) => Convert.ToHexString(SHA1.HashData(b))[..16];

    static byte[] Packet(byte type, string hash, Action<BinaryWriter> body)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(type);
        w.Write(hash);
        body(w);
        return ms.ToArray();
    }

    static byte[] ImagePacket(string hash, byte[] png) => Packet(Image, hash, w => { w.Write(png.Length); w.Write(png); });
    static byte[] SprayPacket(string hash, int owner, int seq) => Packet(Spray, hash, w =>
    {
        foreach (var f in new[] { 0f, 0, 2, 0, 0, -1, 0, 1, 0, 1 }) w.Write(f); // position, normal, up, size
        w.Write(owner); w.Write(seq); w.Write("");
    });
    static byte[] DeletePacket(int owner, int seq) => Packet(Delete, "", w => { w.Write(owner); w.Write(seq); });
    static (int, int) TextureSize(GameObject g) { var t = g.GetComponent<MeshRenderer>().material.mainTexture; return (t.width, t.height); }

    [Fact]
    public void SpraysAreRelayedRequestedAndDeletedAcrossPlayers()
    {
        Start("[Sprays]\nCooldownSeconds = 0\n", host: true);
        using var a = new Peer();
        using var b = new Peer();
        AddFile("mine.png", PngCodec.Encode(4, 4, Pixels(4, 4)));
        Pick("mine.png");
        Press(KeyCode.F);
        RunUntil(() => a.Read().Count >= 2 && b.Read().Count >= 2);
        Assert.Equal(new[] { Image, Spray }, a.Got.Select(p => p[0]));
        Assert.Equal(new[] { Image, Spray }, b.Got.Select(p => p[0]));
        a.Got.Clear(); b.Got.Clear();

        var wide = PngCodec.Encode(8, 4, Pixels(8, 4));
        a.Send(ImagePacket(Hash(wide), wide));
        a.Send(SprayPacket(Hash(wide), 7, 1));
        RunUntil(() => Sprays.Count == 2 && b.Read().Count >= 2);
        Assert.Equal((8, 4), TextureSize(Sprays[1]));
        Assert.Equal(new[] { Image, Spray }, b.Got.Select(p => p[0]));
        Assert.Empty(a.Read()); // not sent back to its sender

        var tall = PngCodec.Encode(4, 8, Pixels(4, 8));
        a.Send(SprayPacket(Hash(tall), 7, 2));
        RunUntil(() => a.Read().Count >= 1);
        Assert.Equal(Request, Assert.Single(a.Got)[0]);
        Assert.Equal(2, Sprays.Count);
        a.Send(ImagePacket(Hash(tall), tall));
        RunUntil(() => Sprays.Count == 3);
        Assert.Equal((4, 8), TextureSize(Sprays[2]));

        a.Send(DeletePacket(7, 1));
        RunUntil(() => Sprays.Count == 2);
        Assert.DoesNotContain(Sprays, s => TextureSize(s) == (8, 4));
    }

    [Fact]
    public void ForgedOversizedAndMismatchedPacketsAreDropped()
    {
        Start(host: true);
        using var a = new Peer();
        var png = PngCodec.Encode(4, 4, Pixels(4, 4));
        string hash = Hash(png);
        a.Send(SprayPacket(hash, 7, 1)); // waits for its image
        a.Send(ImagePacket(hash, png), extraLength: 100); // length past the frame's end
        a.Send(ImagePacket(hash, png).Concat(new byte[70000]).ToArray()); // over the 64 KiB cap
        a.Send(ImagePacket(hash, PngCodec.Encode(4, 4, Pixels(4, 4, seed: 2)))); // bytes that don't match the hash
        Settle();
        Assert.Empty(Sprays);
        a.Send(ImagePacket(hash, png));
        RunUntil(() => Sprays.Count == 1);
        Assert.Single(Sprays);
    }
}

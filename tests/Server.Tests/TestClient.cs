// The test side of the game client: a message builder, a client that does the handshake and
// reads the server's framed packets, and a host that builds a Server as Program does.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;
using GameServer = Server.Server;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Server.Tests
{
    // One client message, written little-endian as the GameMaker client writes it.
    public sealed class Msg
    {
        readonly MemoryStream data = new MemoryStream();
        readonly BinaryWriter writer;

        public Msg(params byte[] start) { writer = new BinaryWriter(data); writer.Write(start); }
        public Msg U8(params int[] values) { foreach (int v in values) writer.Write((byte)v); return this; }
        public Msg S16(short v) { writer.Write(v); return this; }
        public Msg S32(int v) { writer.Write(v); return this; }
        public Msg F32(float v) { writer.Write(v); return this; }
        public Msg Str(string s) { writer.Write((byte)s.Length); writer.Write(Encoding.Latin1.GetBytes(s)); return this; }
        public Msg Fixed(int n, string s) { var b = new byte[n]; Encoding.Latin1.GetBytes(s).CopyTo(b, 0); writer.Write(b); return this; }
        public byte[] Bytes => data.ToArray();
    }

    public static class ReaderExtensions
    {
        public static string Str2(this BinaryReader r) => Encoding.Latin1.GetString(r.ReadBytes(r.ReadByte()));
    }

    public sealed class TestClient : IDisposable
    {
        readonly TcpClient tcp = new TcpClient();
        readonly NetworkStream stream;
        public readonly string Greeting;
        public readonly byte[] Magic;
        public string ClientId;
        public int PlayerId;

        public TestClient(int port)
        {
            tcp.Connect(IPAddress.Loopback, port);
            stream = tcp.GetStream();
            stream.ReadTimeout = 10000;
            var greeting = new StringBuilder();
            for (int b; (b = stream.ReadByte()) > 0;) greeting.Append((char)b);
            Greeting = greeting.ToString();
            stream.Write(new byte[4]);
            Magic = Exactly(12);
        }

        byte[] Exactly(int n) { var b = new byte[n]; stream.ReadExactly(b); return b; }

        // Frames a message as TcpPacketRead cuts it: header 222, the message, 7F 7F 7F 7F.
        public void Send(Msg m)
        {
            var b = m.Bytes;
            var packet = new byte[b.Length + 5];
            packet[0] = 222;
            b.CopyTo(packet, 1);
            for (int i = 1; i <= 4; i++) packet[^i] = 0x7f;
            stream.Write(packet);
        }

        // The next framed packet: 0xDEADC0DE, 12, the payload size, the payload.
        public byte[] Receive()
        {
            var header = new BinaryReader(new MemoryStream(Exactly(12)));
            Assert.Equal(0xDEADC0DEu, header.ReadUInt32());
            Assert.Equal(12, header.ReadInt32());
            return Exactly(header.ReadInt32());
        }

        // Skips packets until one that starts with the given reply byte; reads on from after it.
        public BinaryReader Expect(byte reply)
        {
            var until = DateTime.Now.AddSeconds(10);
            while (DateTime.Now < until)
            {
                var p = Receive();
                if (p[0] == reply) return new BinaryReader(new MemoryStream(p, 1, p.Length - 1));
            }
            throw new TimeoutException($"no reply {reply}");
        }

        // True when the server closes the connection within the time.
        public bool Closed(int seconds = 10)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            try
            {
                while (DateTime.Now < until) Receive();
            }
            catch (Exception e) when (e is IOException || e is EndOfStreamException) { return true; }
            return false;
        }

        public void Dispose() => tcp.Dispose();

        // Drops the connection with a reset, as a client that vanishes does.
        public void Reset()
        {
            tcp.LingerState = new LingerOption(true, 0);
            tcp.Close();
        }

        // Message 8: four fixed values and the leader, then each of the 12 slots as
        // "id character team,louie,heart,bomb,fire,speed ready", null when empty.
        public static string[] Slots(BinaryReader state)
        {
            state.ReadBytes(20);
            var slots = new string[12];
            for (int i = 0; i < 12; i++)
            {
                int id = state.ReadInt32();
                if (id < 0) continue;
                string character = state.Str2();
                var handicaps = string.Join(",", Array.ConvertAll(state.ReadBytes(6), b => (sbyte)b));
                state.ReadBytes(6);
                slots[i] = $"{id} {character} {handicaps} {state.ReadByte()}";
            }
            return slots;
        }
    }

    public sealed class Host : IDisposable
    {
        public string Version => Server.SupportedVersions.First();
        public readonly int Port = FreePort();
        public readonly GameServer Server;

        static Host() { ThreadPool.SetMinThreads(64, 64); }

        // Built with the arguments that Program passes.
        public Host(int maxClients = 64, int maxRooms = 32)
        {
            Server = new GameServer("Test server", "127.0.0.1", Port, maxClients, maxRooms, LMode.Low, 128 * 1024, 8 * 1024);
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static TestClient Register(int port, string version, string nick, params string[] characters)
        {
            var c = new TestClient(port);
            if (characters.Length == 0) characters = new[] { "ahero" };
            var m = new Msg(2).Str(version).Str(nick).U8(characters.Length);
            foreach (string ch in characters) m.Str(ch);
            c.Send(m);
            var r = c.Expect(2);
            c.ClientId = r.Str2();
            r.Str2();
            c.PlayerId = r.ReadInt32();
            return c;
        }

        public TestClient Player(string nick, params string[] characters) => Register(Port, Version, nick, characters);

        public static int Room(TestClient leader, string name = "room", int max = 4, string password = "")
        {
            leader.Send(new Msg(5).Str(name).U8(0).Str(password).U8(max));
            return leader.Expect(5).ReadInt32();
        }

        public static void Join(TestClient c, int room, string password = "")
        {
            c.Send(new Msg(6).S32(room).Str(password));
            c.Expect(6);
        }

        public static void Eventually(Func<bool> condition)
        {
            var until = DateTime.Now.AddSeconds(10);
            while (!condition() && DateTime.Now < until) Thread.Sleep(20);
            Assert.True(condition());
        }

        public void Dispose()
        {
            Server.TimeoutControlStatus = false;
            try { Server.Close(); } catch (Exception) { } // as Program does: a client gone unnoticed makes it throw
        }
    }
}

// Matches and glitch reports, with two test clients in one room of a real Server.
using System;
using System.IO;
using Xunit;

namespace Server.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with its own Host where
    /// alice leads a room that bob has joined. Messages 11 and 29 are sent in round trips so that
    /// the server has handled what came before them. The tests then read the server's state through
    /// host.Server.
    /// </summary>
    public sealed class MatchTests : IDisposable
    {
        readonly Host host = new Host();
        readonly TestClient a, b;
        readonly int room;

        // alice leads, bob joins; rounds are played to 3 wins under ruleset 12.
        public MatchTests()
        {
            a = host.Player("alice", "xwinner");
            b = host.Player("bob", "xloser");
            room = Host.Room(a);
            Host.Join(b, room);
            // Message 18 carries three bytes and 50 floats; float 0 is 0, float 1 is 3, and the
            // loop adds the remaining 48 zeros.
            var settings = new Msg(18).U8(0, 0, 12).F32(0).F32(3);
            for (int i = 2; i < 50; i++) settings.F32(0);
            a.Send(settings);
            // Bob receiving message 18 shows the settings were relayed before any test begins.
            b.Expect(18);
        }

        public void Dispose()
        {
            // The host is disposed first, while the clients are still open.
            host.Dispose();
            a.Dispose();
            b.Dispose();
        }

        void BothGameReady()
        {
            // Both players send message 11, and each must get a message 12 back before the helper
            // returns.
            a.Send(new Msg(11));
            b.Send(new Msg(11));
            a.Expect(12);
            b.Expect(12);
        }

        static readonly Msg Escape = new Msg(24).U8(0xFF, 8, 122, 8);

        [Fact]
        public void Start_SendsSeeds_ThenTheLeadersSync_ThenRelaysUpdates()
        {
            a.Send(new Msg(10));
            // Bob's copy of message 10 must be exactly 20 bytes long.
            Assert.Equal(20, b.Expect(10).BaseStream.Length);
            a.Send(new Msg(14).U8(1, 0, 3, 4));
            a.Send(new Msg(13).U8(1, 2, 1, 5).S16(3).U8(1).F32(0.5f).S16(0).U8(0).F32(0));
            a.Send(new Msg(11));
            b.Send(new Msg(11));
            // Messages 14 and 13 sent before both players sent message 11 still reach bob with
            // their bytes intact.
            Assert.Equal(new byte[] { 1, 0, 3, 4 }, b.Expect(14).ReadBytes(4));
            var r = b.Expect(13);
            Assert.Equal(new byte[] { 1, 2, 1, 5, 3, 0, 1 }, r.ReadBytes(7));
            Assert.Equal(0.5f, r.ReadSingle());

            a.Expect(12); // updates sent before the first tick are dropped
            // sprite 2, frame 3, x 100, y 50, z 0, dir 1, flash 0, no specials
            a.Send(new Msg(12).U8(1, 1).F32(2).F32(3).S16(100).S16(50).S16(0).U8(1, 0, 0));
            // The loop reads up to 100 of bob's message 12 packets, each checked for the same
            // fixed first four bytes. A 0 in the byte after the second int means the packet is
            // skipped, and the first nonzero packet must carry alice's sprite, frame and position.
            for (int i = 0; ; i++)
            {
                Assert.True(i < 100, "no update relayed");
                r = b.Expect(12);
                Assert.Equal(new byte[] { 27, 256 - 77, 99, 256 - 111 }, r.ReadBytes(4));
                r.ReadInt32();
                Assert.Equal(1, r.ReadByte()); // one frame a packet in low latency
                r.ReadInt32();
                if (r.ReadByte() == 0) continue;
                Assert.Equal(0, r.ReadByte());
                Assert.Equal(new[] { 2f, 3f }, new[] { r.ReadSingle(), r.ReadSingle() });
                Assert.Equal(new short[] { 100, 50, 0 }, new[] { r.ReadInt16(), r.ReadInt16(), r.ReadInt16() });
                break;
            }
        }

        [Fact]
        public void Rounds_EndWithTheWinnerAndAreCounted_RematchAndEscapeLeadBackToTheLobby()
        {
            using var c = host.Player("carol");
            a.Send(new Msg(10));
            a.Expect(10);
            c.Send(new Msg(6).S32(room).Str(""));
            // Carol, asking to join during the match, gets message 0x1A whose first Int16 is -1.
            Assert.Equal(-1, c.Expect(0x1A).ReadInt16());
            BothGameReady();

            a.Send(new Msg(15).U8(0, 0, 1)); // wrong safety byte
            // The message 29 round trip ensures the bad message 15 was handled; Winner staying -2
            // shows it was ignored.
            a.Send(new Msg(29).U8(0));
            a.Expect(29);
            Assert.Equal(-2, host.Server.Players[a.PlayerId].Winner);

            a.Send(new Msg(15).U8(0, 0xFF, 1)); // slot 0 won, for everyone
            var r = b.Expect(15);
            Assert.Equal(new byte[] { 0, 0xFF, 1, 0, 255 }, r.ReadBytes(5));
            Host.Eventually(() => host.Server.Rooms[room].State == RoomState.MatchIntermission);
            string dump = Path.GetTempFileName();
            // The tallies are dumped again and again until both characters' counts appear.
            Host.Eventually(() =>
            {
                DataLog.DumpData(dump);
                string text = File.ReadAllText(dump);
                return text.Contains("- winner - 1 use(s), 1 win(s), 0 lose(s), 0 draw(s)")
                    && text.Contains("- xloser - 1 use(s), 0 win(s), 1 lose(s), 0 draw(s)");
            });
            File.Delete(dump);

            b.Send(new Msg(22).U8(0, 1));
            Assert.Equal(new byte[] { 0, 1, 0 }, a.Expect(22).ReadBytes(3));
            a.Send(new Msg(23));
            // After bob's message 22 and alice's message 23, bob receives message 23 whose first
            // int is -1, and the players become ready again.
            Assert.Equal(-1, b.Expect(23).ReadInt32());
            BothGameReady();

            a.Send(Escape);
            Assert.Equal(new byte[] { 33, 256 - 34 }, b.Expect(24).ReadBytes(2));
            // Escape is relayed to bob as message 24, carol gets message 6, and the room returns
            // to Lobby.
            c.Expect(6);
            Host.Eventually(() => host.Server.Rooms[room].State == RoomState.Lobby);
        }

        [Fact]
        public void Round_EndsWith21AndTheLobby_WhenOnePlayerIsLeft()
        {
            a.Send(new Msg(10));
            BothGameReady();
            // Bob's message 7 in the middle of a round leaves alice alone; she gets message 21 and
            // the room returns to Lobby.
            b.Send(new Msg(7));
            a.Expect(21);
            Host.Eventually(() => host.Server.Rooms[room].State == RoomState.Lobby);
        }

        [Fact]
        public void GlitchReports_KickTheReportedPlayerInAMatch_AndDoNothingOutsideOne()
        {
            var report = new Msg(32).U8(0xFF, 8, 122, 8, 1, 1, 0, 5); // slot 1 reported by slot 0, severity 5
            a.Send(report);
            // The message 29 round trip ensures the report was handled; outside a match it leaves
            // every IllegalActivity value of slot 1 at zero.
            a.Send(new Msg(29).U8(0));
            a.Expect(29);
            Assert.All(host.Server.Rooms[room].Players[1].IllegalActivity, v => Assert.Equal(0, v));

            a.Send(new Msg(10));
            BothGameReady();
            a.Send(report);
            var r = b.Expect(16);
            // In a match, one report from the only other player sends bob message 16 with bytes 2
            // and 0xFD and his id, and alice then gets 21.
            Assert.Equal(new byte[] { 2, 0xFD }, r.ReadBytes(2));
            Assert.Equal(b.PlayerId, r.ReadInt32());
            a.Expect(21);

            // Of three, one report is not enough, and those of two are.
            Host.Eventually(() => host.Server.Rooms[room].State == RoomState.Lobby);
            using var c = host.Player("carol");
            Host.Join(b, room);
            Host.Join(c, room);
            a.Send(new Msg(10));
            c.Send(new Msg(11));
            BothGameReady();
            // Bob's slot is looked up because his slot after rejoining is not known in advance.
            int slot = Array.FindIndex(host.Server.Rooms[room].Players, p => p != null && p.Id == b.PlayerId);
            report = new Msg(32).U8(0xFF, 8, 122, 8, 1, slot, 0, 5);
            a.Send(report);
            // After alice's report alone, none of the next 70 messages bob receives is message 16.
            for (int i = 0; i < 70; i++) Assert.NotEqual(16, b.Receive()[0]);
            c.Send(report);
            Assert.Equal(new byte[] { 2, 0xFD }, b.Expect(16).ReadBytes(2));
        }
    }
}

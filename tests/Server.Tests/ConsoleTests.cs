// The start and the operator console: the built program run as a process in a folder of its
// own, with commands written to its standard input and its output read back.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Server.Tests
{
    /// <summary>
    /// ServerProcess runs the built Server.dll with `dotnet` in a new temporary folder and appends
    /// every standard-output line to one shared buffer. The buffer is locked because
    /// OutputDataReceived fires on another thread. WaitFor moves a cursor forward through that
    /// buffer, so successive waits must name texts in the order the program prints them. Dispose
    /// kills the process if it is still running and deletes the folder, together with every file
    /// the server or a command wrote there.
    /// </summary>
    public sealed class ServerProcess : IDisposable
    {
        /// <summary>
        /// The folder is the process's working directory, so the ini file and any file a console
        /// command names, such as the dumpscdata target, are created here.
        /// </summary>
        public readonly string Folder = Directory.CreateTempSubdirectory("server-test").FullName;
        public readonly int Port;
        readonly Process process;
        readonly StringBuilder output = new StringBuilder();
        /// <summary>
        /// Offset into the output up to which earlier WaitFor calls have consumed text; it only
        /// grows.
        /// </summary>
        int seen;

        // ini: the PBServerConfig.ini lines after the port, or null for no file.
        public ServerProcess(string ini = "", int port = 0)
        {
            // A port of 0 or less means one is taken from Host.FreePort. It is written under
            // [server] so the program listens where the test clients connect.
            Port = port > 0 ? port : Host.FreePort();
            // With a null ini no file is written, so the program starts from its own defaults and
            // does not use Port; the default empty string still writes a file holding only the
            // section and the port.
            if (ini != null)
                File.WriteAllText(Ini, $"[server]\nport = {Port}\n{ini}");
            // Server.dll is looked up next to the test assembly, not in the temporary folder.
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Server.dll"))
            {
                WorkingDirectory = Folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            process = Process.Start(start);
            // The handler is attached before BeginOutputReadLine so no line is missed; AppendLine
            // adds a line end that the received line lacks.
            process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
        }

        public string Ini => Path.Combine(Folder, "PBServerConfig.ini");

        /// <summary>
        /// Returns a copy taken under the lock, so callers can search it while more lines arrive.
        /// </summary>
        public string Output { get { lock (output) return output.ToString(); } }

        /// <summary>
        /// Writes and returns at once; a test learns that the line was handled only through a later
        /// WaitFor.
        /// </summary>
        public void Type(string line) => process.StandardInput.WriteLine(line);

        /// <summary>
        /// Closing standard input gives the program end of input, which the last test expects to
        /// end it as quit does.
        /// </summary>
        public void CloseInput() => process.StandardInput.Close();

        // Waits for the text in the output after what earlier waits have seen; returns what came before it.
        public string WaitFor(string text)
        {
            // Polls every 20 ms for at most 20 seconds.
            var until = DateTime.Now.AddSeconds(20);
            while (DateTime.Now < until)
            {
                string all = Output;
                // The search starts at seen, so text matched by an earlier wait is never matched
                // again. For example, with output "A\nB\nA\n", a first WaitFor("A") returns "" and
                // sets seen to 1; a second returns "\nB\n" and sets seen to 5.
                int at = all.IndexOf(text, seen, StringComparison.Ordinal);
                if (at >= 0)
                {
                    string before = all.Substring(seen, at - seen);
                    seen = at + text.Length;
                    return before;
                }
                System.Threading.Thread.Sleep(20);
            }
            // The whole output goes into the exception message so a failed wait shows what the
            // program printed.
            throw new TimeoutException($"'{text}' not in:\n{Output}");
        }

        /// <summary>
        /// Version is only set by Ready, so Ready must run before any Player call.
        /// </summary>
        public TestClient Player(string nick, params string[] characters) => Host.Register(Port, Version, nick, characters);

        public string Version;

        // Waits until the program lists its supported versions and waits for commands.
        public void Ready()
        {
            WaitFor("Supported versions:");
            // The text between the two headings starts with the line end after "Supported
            // versions:". The pattern's leading "\n" can therefore match the first "- " line, and
            // only that first version is kept.
            Version = Regex.Match(WaitFor("Waiting for user commands."), "\n- (.+)\n").Groups[1].Value;
            Assert.NotEmpty(Version);
        }

        /// <summary>
        /// Returns false if the program is still running after 20 seconds.
        /// </summary>
        public bool Exited() => process.WaitForExit(20000);

        public void Dispose()
        {
            if (!process.HasExited) process.Kill();
            // Waiting for the exit before deleting lets the process release its working folder
            // first.
            process.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }

    public class ConsoleTests
    {
        [Fact]
        public void Start_ClampsAndWritesBackTheIni_PrintsTheParameters_AndServes()
        {
            // Out-of-range values: maxClients 1 is printed as 2, maxRooms 999 as 256, latencyMode
            // M as Medium, and the name is printed shortened.
            using var p = new ServerProcess("name = A server name of thirty chars\nmaxClients = 1\nmaxRooms = 999\nlatencyMode = M\n");
            p.WaitFor("- Server Name: A server name of thirty\n");
            p.WaitFor("- Max number of Clients: 2\n- Max number of Rooms: 256\n- Latency Mode: Medium");
            p.Ready();
            using var c = new TestClient(p.Port);
            Assert.Equal("GM:Studio-Connect", c.Greeting);
            string ini = File.ReadAllText(p.Ini);
            Assert.Contains("name = A server name of thirty\n", ini);
            // The adjusted values are written back into the ini, with the latency mode in lower
            // case.
            Assert.Contains("maxClients = 2\nmaxRooms = 256\nlatencyMode = medium", ini);
            p.Type("quit");
            Assert.True(p.Exited());

            // With no ini the program reports that and writes a default file whose port is 64640,
            // not this test's port.
            using var fresh = new ServerProcess(null);
            fresh.WaitFor("No PBServerConfig.ini detected.");
            fresh.WaitFor("Supported versions:");
            Assert.Contains("name = PB Server\nport = 64640\nmaxClients = 64\nmaxRooms = 32\nlatencyMode = low", File.ReadAllText(fresh.Ini));
        }

        [Fact]
        public void Start_WithThePortTaken_ReportsTheListenerAndCloses()
        {
            // The test holds the port with its own listener so the program's listener cannot
            // start; finally frees the port even when an assert fails.
            var taken = new TcpListener(IPAddress.Any, Host.FreePort());
            taken.Start();
            try
            {
                using var p = new ServerProcess(port: ((IPEndPoint)taken.LocalEndpoint).Port);
                p.WaitFor("Failed to initialize the listener socket.\nReason: ");
                Assert.True(p.Exited());
                // The closing lines are still expected after the process has exited, because
                // WaitFor searches everything collected.
                p.WaitFor("Operation finished\nRunning time: ");
            }
            finally { taken.Stop(); }
        }

        [Fact]
        public void Help_EmptyLine_UnknownCommand_AndBareCommands_AnswerWithTheirTexts()
        {
            using var p = new ServerProcess();
            p.Ready();
            p.Type("help");
            p.WaitFor("Available commands:");
            p.WaitFor("quit - shuts the server down\n? - lists the socket commands");
            p.Type("");
            p.WaitFor("Use 'help' command to see available commands or 'quit' to shut down.");
            p.Type("dance");
            p.WaitFor("Unknown command. Use 'help'");
            // A known command typed without its arguments answers with its usage text, not with
            // the unknown-command text.
            p.Type("sayroom");
            p.WaitFor("The 'sayroom' command is supposed to be followed by the room number and the message");
            p.Type("quit");
            Assert.True(p.Exited());
        }

        [Fact]
        public void Show_ListsPlayersRoomsAndUnregisteredClients_ShowRoomsListsEachRoomsPeople()
        {
            using var p = new ServerProcess();
            p.Ready();
            using var a = p.Player("alice");
            using var b = p.Player("bob", "ahero", "bhero");
            using var c = p.Player("carol");
            // Bob, with two characters, creates room "r". Carol sends message 6 with the room id
            // and is then listed as trying to join it. The stranger never registers and is listed
            // under a name of eight lowercase letters.
            int room = Host.Room(b, "r");
            b.Send(new Msg(25).U8(1));
            b.Expect(25);
            c.Send(new Msg(6).S32(room).Str(""));
            c.Expect(0x1A);
            using var stranger = new TestClient(p.Port);

            p.Type("show");
            // Typing help right after show gives a known end marker, so the WaitFor returns
            // exactly what show printed.
            p.Type("help");
            string show = p.WaitFor("Available commands:");
            Assert.Contains($"{a.PlayerId} - alice (socket ", show);
            Assert.Contains(" character(s)) - no room - (ahero)", show);
            Assert.Contains($"2 character(s)) - room {room} (r) - (ahero, bhero)", show);
            Assert.Contains($"trying to join room {room} (r)", show);
            Assert.Contains($"Room {room} (r) - state Lobby, mode Survival, 1 players(s), 2 characters(s)", show);
            Assert.Matches("-- Unregistered players:\n[a-z]{8}\n", show);

            p.Type("show rooms");
            p.Type("help");
            string rooms = p.WaitFor("Available commands:");
            // show rooms names the leader, each member with their characters, and each character
            // with the id of the player who controls it.
            Assert.Contains($"Leader:\n- Player 'bob' (ID {b.PlayerId})\nMembers:\n- Player 'bob' (ID {b.PlayerId}, ahero, bhero)\n", rooms);
            Assert.Contains($"- 1 'bhero' controlled by player {b.PlayerId}", rooms);
            p.Type("quit");
            Assert.True(p.Exited());
        }

        [Fact]
        public void SayAndSayroomAndWelcome_SendSystemChat_AndRefuseBadInput()
        {
            using var p = new ServerProcess();
            p.Ready();
            using var a = p.Player("alice");
            using var b = p.Player("bob");
            int room = Host.Room(b);

            p.Type("say hello all");
            // System chat arrives as message 1 with sender -1. Only the end of the text is
            // asserted, because something can come before the typed words.
            var r = a.Expect(1);
            Assert.Equal(-1, r.ReadInt32());
            Assert.EndsWith("hello all", r.Str2());
            p.Type($"sayroom {room} just the room");
            // Bob's first message 1 is the earlier server-wide say, and only the next one is the
            // room message.
            r = b.Expect(1);
            r.ReadInt32();
            Assert.EndsWith("hello all", r.Str2());
            r = b.Expect(1);
            r.ReadInt32();
            Assert.EndsWith(" just the room", r.Str2());
            p.Type("say after");
            // The next chat alice gets is "after", so the room message did not reach her outside
            // the room.
            r = a.Expect(1);
            r.ReadInt32();
            Assert.EndsWith("after", r.Str2());

            p.Type("sayroom x hi");
            p.WaitFor("Could not parse the target room number.");
            p.Type("sayroom 99999 hi");
            p.WaitFor("Room 99999 does not exist.");
            // A 97-character text is refused for both say and sayroom.
            p.Type($"sayroom {room} " + new string('m', 97));
            p.WaitFor("Your message is too long.");
            p.Type("say " + new string('m', 97));
            p.WaitFor("Your message is too long.");

            p.Type("welcome Have fun");
            p.WaitFor("Changed the welcome message to 'Have fun'.");
            using var c = p.Player("carol");
            // A player who registers after the welcome change receives exactly the new text from
            // sender -1.
            r = c.Expect(1);
            Assert.Equal(-1, r.ReadInt32());
            Assert.Equal("Have fun", r.Str2());
            p.Type("quit");
            Assert.True(p.Exited());
        }

        [Fact]
        public void Kick_DisconnectsThePlayerWithNotice_AndReportsAnUnknownNickname()
        {
            using var p = new ServerProcess();
            p.Ready();
            using var a = p.Player("alice");
            p.Type("kick alice");
            p.WaitFor("Kicked the player alice.");
            // The kicked player receives message 0xFC and then the connection closes.
            a.Expect(0xFC);
            Assert.True(a.Closed());
            using var b = p.Player("bob");
            // Bob's connection is reset before the server sees it drop, and kicking him is still
            // reported as done.
            b.Reset(); // gone before the server notices
            p.Type("kick bob");
            p.WaitFor("Kicked the player bob.");
            p.Type("kick zed");
            p.WaitFor("Failed to kick the player zed.");
            p.Type("quit");
            Assert.True(p.Exited());
        }

        [Fact]
        public void DumpAndClearScData_WriteTheTalliesToAFileAndClearThem()
        {
            using var p = new ServerProcess();
            p.Ready();
            p.Type("dumpscdata tallies.txt");
            p.WaitFor("Successfully saved the character/stage data to the file tallies.txt.");
            // On a fresh program every section of the dump is empty, and the file name is resolved
            // against the working folder.
            Assert.Equal("PB DATA\n\nCHARACTER DATA:\n\nCHARACTER PALETTE DATA:\n\nSTAGE DATA:\n\nSTAGE VARIANT DATA:\n",
                File.ReadAllText(Path.Combine(p.Folder, "tallies.txt")));
            p.Type("clearscdata");
            p.WaitFor("Character/stage data has been cleared.");
            p.Type("quit");
            Assert.True(p.Exited());
        }

        [Fact]
        public void CmdSystemWords_RunTheirCommands_AndLogTheTypedLines()
        {
            using var p = new ServerProcess();
            p.Ready();
            using var a = new TestClient(p.Port);
            p.Type("?");
            p.WaitFor("Commands: help, ?, log, tcpstop, udpstop, tcpcount, tcpstatus, udpstatus, clearlog, clearconsole.");
            p.Type("tcpcount");
            // The unregistered client a is counted as one connection.
            p.WaitFor(":: Client Count(1)");
            p.Type("tcpstatus");
            p.WaitFor(":: TCP Status(True)");
            p.Type("udpstatus");
            p.Type("udpstop");
            p.Type("log");
            string log = p.WaitFor("------------------");
            Assert.DoesNotContain("Unknown command", log);
            // The log lists each typed command with a Time(n) prefix. The three unmatched lines
            // stand for the entries between tcpcount and log, and the DoesNotContain above shows
            // that udpstatus and udpstop were accepted.
            Assert.Matches(@"--- Server Log ---\nTime\(\d+\) :: \?\nTime\(\d+\) :: tcpcount\n(.*\n){3}Time\(\d+\) :: log\n$", log);
            p.Type("clearlog");
            p.WaitFor(":: Log Cleared");
            p.Type("clearconsole");
            p.WaitFor(":: Console Cleared");
            p.Type("tcpstop");
            p.WaitFor(":: TCP Server Stopped");
            // tcpstop also closes the already connected client.
            Assert.True(a.Closed());
            p.Type("quit");
            Assert.True(p.Exited());
        }

        [Fact]
        public void Quit_WithClientsConnected_ClosesThemAndFinishes()
        {
            using var p = new ServerProcess("latencyMode = high\n"); // clients notice the close slowest
            p.Ready();
            using var a = p.Player("alice");
            Host.Room(a);
            using var b = new TestClient(p.Port);
            // The typed line is "shut down", and it must end the program with a player in a room
            // and an unregistered client still connected.
            p.Type("shut down");
            Assert.True(a.Closed());
            Assert.True(p.Exited());
            string end = p.WaitFor("Operation finished\nRunning time: ");
            // Only the text after the exit is checked for an unhandled-exception report.
            Assert.DoesNotContain("Unhandled exception", end);

            using var unattended = new ServerProcess();
            unattended.Ready();
            unattended.CloseInput(); // the end of standard input closes it as quit does
            Assert.True(unattended.Exited());
            unattended.WaitFor("Operation finished\nRunning time: ");
        }
    }
}

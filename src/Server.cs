/*
 * Keeps the online players and rooms in dictionaries keyed by id, owns the listener socket, and,
 * when the listener opens, runs a background loop that wakes about once a second. Each pass ages
 * every client's timeout and inactivity counters, closes clients that stay timed out too long, and
 * deletes rooms that are dead, empty or have no member left in Players. Outgoing messages are
 * built with CreateBuffer, start with a type byte of 1, and are queued on each target player's
 * socket send queue through the SendTo helpers. The background loop, RoomNumber and the debug
 * displays all lock Rooms; Players is read and changed without a lock. Close ends the loop by
 * clearing its flag, then empties Players and closes the listener.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;

namespace Server
{
    // ======================================================
    // Class Server: class for Server instance
    public class Server
    {
        public string Name;     // Server name displayed in the list

        public Dictionary<int, Player> Players;    // List of players
        public Dictionary<int, Room> Rooms;        // List of rooms

        /// <summary>
        /// Stays null when the constructor cannot open the socket; CreateBuffer, the timeout loop
        /// and DebugDisplay all read from it.
        /// </summary>
        public TcpListenerSocket Listener;

        /// <summary>
        /// Both limits count passes of the one-second loop, so 10 ticks is roughly ten seconds of
        /// silence and 3600 ticks roughly one hour; they are set only when the listener opens.
        /// </summary>
        public int RequiredTimeoutTicks;
        public int RequiredInactivityTicks;

        public HashSet<string> SupportedVersions;

        public int MaxRooms;          // Maximum simultaneous rooms on the server
        public LMode LatencyMode;

        /// <summary>
        /// These limits are fixed in the constructor rather than taken as parameters.
        /// </summary>
        public int MaxNickLength;
        public int MaxCharPerPlayer;
        public int MaxRoomNameLength;
        public int MaxRoomPasswordLength;

        /// <summary>
        /// The loop tests this once per pass, so clearing it stops the loop within about a second;
        /// the loop also clears it itself when it catches an exception.
        /// </summary>
        public bool TimeoutControlStatus;

        public string WelcomeMessage;

        public Server(string name, string myIPAddress, int myPort, int maxClients, int maxRooms, LMode latencyMode, int bufferReadSize, int bufferWriteSize)
        {
            Name = name;
            Players = new Dictionary<int, Player>();
            Rooms = new Dictionary<int, Room>();
            SupportedVersions = new HashSet<string>();
            SupportedVersions.Add("PowerBomberman0.7.7c");
            MaxRooms = maxRooms;
            LatencyMode = latencyMode;

            MaxNickLength = 15;
            MaxCharPerPlayer = 6;
            MaxRoomNameLength = 24;
            MaxRoomPasswordLength = 24;

            WelcomeMessage = "";

			// When listener creation throws, the error is logged, Listener is left null and the
			// timeout loop is never queued.
			Log.Info2("Initializing listener socket.");
			try {
				Listener = new TcpListenerSocket(this, myIPAddress, myPort, maxClients, bufferReadSize, bufferWriteSize, 0x01, 222);
			}
			catch(Exception e) {
				Log.Fatal("Failed to initialize the listener socket.");
				Log.Info("Reason: " + e.Message);
				Listener = null;
			}

            if (Listener != null)
            {
                TimeoutControlStatus = true;
                RequiredTimeoutTicks = 10;
                RequiredInactivityTicks = 3600;
                // The loop runs on a thread-pool thread, so the constructor returns without
                // waiting for it.
                ThreadPool.QueueUserWorkItem(myThread => TimeoutControl());
            }
        }

        public void TimeoutControl()
        {
            // Both lists are reused across passes and cleared at the end of each pass.
            List<long> RemoveIDs = new List<long>();
            List<int> RemoveRooms = new List<int>();

            Log.Info("Starting the Timeout/Room Kill Control thread.");
            try
            {
                while (TimeoutControlStatus)
                {
                    // Sleeping before the work makes one pass, and one tick on each counter, about
                    // one second.
                    Thread.Sleep(1000);

                    // remove dead sockets
                    foreach (long Key in Listener.ClientList.Keys)
                    {
                        TcpClientSocket Client = Listener.ClientList[Key];

                        // Nothing in this loop resets these counters; they only grow here.
                        Client.TimeoutTicks++;
                        Client.InactivityTicks++;

                        // remove timed out clients
                        if (Client.TimeoutTicks >= RequiredTimeoutTicks)
                        {
                            // Once TimeoutTicks reaches the limit, every later pass marks the
                            // client disconnected and adds one to ExTimeoutTicks, so removal is
                            // queued after RequiredExTimeoutTicks such passes. Because the
                            // inactivity test is in the else branch, a timed-out client is never
                            // also flagged for inactivity.
                            Log.Info("Client " + Client.Id + " timed out: " + Client.SocketId.ToString());
                            Client.Connected = false;
                            Client.ExTimeoutTicks++;

                            // timed out for too long, forcibly remove the client
                            if (Client.ExTimeoutTicks >= TcpClientSocket.RequiredExTimeoutTicks)
                            {
                                // we cannot close the socket directly as it will alter the ClientList we are iterating over
                                RemoveIDs.Add(Key);
                            }
                        }
                        // no action from client for a whole hour, disconnect
                        else if (Client.InactivityTicks >= RequiredInactivityTicks)
                        {
                            // An inactive client is marked disconnected and flagged, but it is not
                            // queued for forced removal here.
                            Log.Info("Client " + Client.Id + " booted due to inactivity: " + Client.SocketId.ToString());
                            Client.Connected = false;
                            Client.InactivityBoot = true;
                        }
                    }

                    foreach (long Key in RemoveIDs)
                    {
                        // Each key was collected during the scan above and is looked up again, now
                        // that the enumeration of ClientList has finished.
                        TcpClientSocket Client = Listener.ClientList[Key];

                        Client.TcpClientClose();
                        Log.Info("Client " + Client.Id + " has been forcibly removed: " + Client.SocketId.ToString());
                    }

                    // Cleared so the next pass does not try to close the same keys again.
                    RemoveIDs.Clear();

                    // kill empty rooms
                    // client threads add rooms and RoomNumber removes them, so the rooms are locked
                    lock (Rooms)
                    {
                        // A room is marked for removal if it is Dead, has no members, or none of
                        // its member ids is in Players. For example, a room with members 4 and 7
                        // is kept when Players holds 7.
                        foreach (int Key in Rooms.Keys)
                        {
                            if (Rooms[Key].State == RoomState.Dead || Rooms[Key].Members.Count == 0)
                            {
                                RemoveRooms.Add(Key);
                                continue;
                            }
                            bool found = false; // if found at least one member of the room in the player list, don't remove the room
                            foreach (int mKey in Rooms[Key].Members.Keys)
                            {
                                if (Players.Keys.Contains(mKey)) // found online player, keep room
                                {
                                    found = true;
                                    break;
                                }
                            }
                            if (!found) // all members missing
                                RemoveRooms.Add(Key);
                        }
                        // Removal waits until the scan of Rooms.Keys is done, because changing a
                        // Dictionary while enumerating it throws.
                        foreach (int Key in RemoveRooms)
                        {
                            Log.Info("Room " + Rooms[Key].Id + " killed");
                            // Players waiting to join the room have their JoinQueue cleared so
                            // they no longer point to the removed room.
                            foreach (int pKey in Rooms[Key].JoinQueue)
                                Players[pKey].JoinQueue = null;
                            Rooms.Remove(Key);
                        }
                    }
                    RemoveRooms.Clear();
                }
            }
            catch(Exception e) {
                // Any exception ends the loop for good, since the flag is cleared and nothing in
                // this class queues it again.
                Log.Warn("Timeout Control thread exception: " + e.ToString());
                TimeoutControlStatus = false;
            }

            Log.Info("Ending the Timeout Control thread.");
        }

        // FindPlayer: return the player with the given id if it exists
        public Player FindPlayer(int Id)
        {
            // Uses the indexer, so an unknown id throws KeyNotFoundException instead of returning
            // null.
            return Players[Id];
        }

        // RemovePlayer: remove the player with the given id
        public void RemovePlayer(int Id)
        {
            try
            {
                // Exceptions from Kill or from a missing id are swallowed, so the entry is still
                // removed; Remove on a missing key just returns false.
                Players[Id].Kill();
            }
            catch(Exception) { }
            Players.Remove(Id);
        }

        // CreateBuffer: create an empty buffer
        public ByteBuffer CreateBuffer()
        {
            // Size and alignment come from the listener so every outgoing buffer matches its
            // settings.
            ByteBuffer buffer = new ByteBuffer(Listener.BufferWriteSize, Listener.BufferAlignment);

            buffer.SetPeek(0);

            return buffer;
        }

        // SendToAll: send the buffer to all players
        public void SendToAll(ByteBuffer buffer)
        {
            // Targets every entry in Players, whatever room it is in.
            foreach (Player p in Players.Values)
                p.Socket.SendQueue.Enqueue(buffer);
        }

        // SendToRoom: send the buffer to all players of given room
        public void SendToRoom(ByteBuffer buffer, Room room)
        {
            // Rooms are compared by reference; when room is null this matches every player with no
            // room.
            foreach (Player p in Players.Values)
                if (p.Room == room)
                    p.Socket.SendQueue.Enqueue(buffer);
        }

        // SendToRoomEx: send the buffer to all players of given room except given socket
        public void SendToRoomEx(ByteBuffer buffer, Room room, int id)
        {
            // Skips the player whose Id equals id, so the sender's own copy is left out.
            foreach (Player p in Players.Values)
                if (p.Id != id && p.Room == room)
                    p.Socket.SendQueue.Enqueue(buffer);
        }

        // ServerMessage: send a server message to all users
        public void ServerMessage(string message)
        {
            ByteBuffer buffer;

            buffer = CreateBuffer();
            // A server message writes the type byte and then the string, with no sender id in
            // between, unlike the chat messages below.
            buffer.Writeu8(1);
            buffer.WriteStr2(message);
            SendToAll(buffer);
        }

        // ChatColor: return the properly formatted string for a color
        public string ChatColor(byte r, byte g, byte b)
        {
            // Builds a four-character code of control char 0x0b followed by one char per channel.
            // For example, ChatColor(255, 255, 255) gives 0x0b and three chars with code 255.
            return "" + ((char)0x0b) + ((char)r) + ((char)g) + ((char)b);
        }

        // ChatMessage: send a player message to his room
        public void ChatMessage(Player player, string message)
        {
            ByteBuffer buffer;

            // A null player means a system message: it is logged, tinted, sent with sender id -1
            // and delivered to every player.
            if (player == null) // SYSTEM message
            {
                Log.Chat(message);

                message = ChatColor(218, 232, 254) + message;

                buffer = CreateBuffer();
                buffer.Writeu8(1);
                buffer.Writes32(-1); // system message code
                buffer.WriteStr2(message);
                SendToAll(buffer);
            }
            else
            {
                Log.Chat(player.Nickname + ": " + message);
                // For a player named Bob the result is Bob's color code, "Bob: ", the white code
                // and then the text, sent to everyone in Bob's room, Bob included.
                message = ChatColor(player.ColorRed, player.ColorGreen, player.ColorBlue) + player.Nickname
                    + ": " + ChatColor(255, 255, 255) + message;

                buffer = CreateBuffer();
                buffer.Writeu8(1);
                buffer.Writes32(player.Id);
                buffer.WriteStr2(message);
                SendToRoom(buffer, player.Room);
            }
        }

        // RoomChatMessage: send a system message to the given room
        public void RoomChatMessage(Room room, string message)
        {
            ByteBuffer buffer;

            Log.Chat(message);

            // Uses the same tint and sender id -1 as a system message in ChatMessage, but only the
            // given room receives it.
            message = ChatColor(218, 232, 254) + message;

            buffer = CreateBuffer();
            buffer.Writeu8(1);
            buffer.Writes32(-1); // system message code
            buffer.WriteStr2(message);
            SendToRoom(buffer, room);
        }

        // PlayerChatMessage: send a system message to the given player
        public void PlayerChatMessage(Player player, string message)
        {
            ByteBuffer buffer;

            // Unlike the room and global system messages, this one is neither logged nor tinted.
            buffer = CreateBuffer();
            buffer.Writeu8(1);
            buffer.Writes32(-1); // system message code
            buffer.WriteStr2(message);

            player.Socket.SendQueue.Enqueue(buffer);
        }

        // RoomNumber: remove dead rooms, and return the number of rooms
        public int RoomNumber()
        {
            // Only rooms in the Dead state are removed here; empty rooms are still counted.
            // Iterating over a ToList snapshot is what allows Remove inside the loop.
            int num = 0;

            lock (Rooms)
            {
                foreach (int Key in Rooms.Keys.ToList())
                {
                    if (Rooms[Key].State == RoomState.Dead)
                        Rooms.Remove(Key);
                    else
                        num++;
                }
            }
            return num;
        }

        // Close: close server
        public void Close()
        {
            Log.Info2("Closing listener socket.");
            // Clearing the flag lets the timeout loop exit after its current sleep; Players is
            // emptied before the listener closes.
            TimeoutControlStatus = false;
            Players.Clear();

            if (Listener != null)
            {
                Listener.TcpListenerClose();
            }
        }

        // DebugDisplay: various stuff for debugging
        public void DebugDisplay()
        {
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("-- Players:");
            Console.ResetColor();

            foreach (int Key in Players.Keys)
            {
                // A pending JoinQueue takes precedence over Room, so a player who is both in a
                // room and queued for another shows only the queued room.
                if (Players[Key].JoinQueue != null)
                    Console.WriteLine(string.Format("{0} - {1} (socket {2}, {3} character(s)) - trying to join room {4} ({5}) - ({6})",
                        Key, Players[Key].Nickname, Players[Key].Socket.Id, Players[Key].Character.Count, Players[Key].JoinQueue.Id, Players[Key].JoinQueue.Name, Players[Key].CharList()));
                else if (Players[Key].Room == null)
                    Console.WriteLine(string.Format("{0} - {1} (socket {2}, {3} character(s)) - no room - ({4})",
                        Key, Players[Key].Nickname, Players[Key].Socket.Id, Players[Key].Character.Count, Players[Key].CharList()));
                else
                    Console.WriteLine(string.Format("{0} - {1} (socket {2}, {3} character(s)) - room {4} ({5}) - ({6})",
                        Key, Players[Key].Nickname, Players[Key].Socket.Id, Players[Key].Character.Count, Players[Key].Room.Id, Players[Key].Room.Name, Players[Key].CharList()));
            }

            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("-- Rooms:");
            Console.ResetColor();

            // Rooms is locked so the timeout loop or RoomNumber cannot remove entries while they
            // are printed.
            lock (Rooms)
                foreach (int Key in Rooms.Keys)
                    Console.WriteLine(string.Format("Room {0} ({1}) - state {2}, mode {3}, {4} players(s), {5} characters(s)",
                        Key, Rooms[Key].Name, Rooms[Key].State.ToString(), Rooms[Key].GameRules(), Rooms[Key].Members.Count, Rooms[Key].GamePlayerNum));

            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("-- Unregistered players:");
            Console.ResetColor();

            foreach (long Key in Listener.ClientList.Keys)
            {
                // Clients count as unregistered when they are connected but not yet Declared.
                if (Listener.ClientList[Key].Connected && !Listener.ClientList[Key].Declared)
                    Console.WriteLine(string.Format("{0}", Listener.ClientList[Key].Id));
            }
        }

        // DebugRoomDisplay: display details about each room
        public void DebugRoomDisplay()
        {
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("-- Rooms:");
            Console.ResetColor();

            lock (Rooms)
            {
                foreach (int Key in Rooms.Keys)
                {
                    Console.ForegroundColor = ConsoleColor.White;
                    Console.WriteLine(string.Format("Room {0} - state {1}, {2} players(s), {3} characters(s)",
                        Key, Rooms[Key].State.ToString(), Rooms[Key].Members.Count, Rooms[Key].GamePlayerNum));
                    Console.ResetColor();

                    Console.WriteLine("Leader:");
                    Console.ForegroundColor = ConsoleColor.Gray;
                    // Leader holds a player id, so it is checked against Players before the
                    // nickname is read.
                    if (Players.ContainsKey(Rooms[Key].Leader))
                        Console.WriteLine(String.Format("- Player '{0}' (ID {1})", Players[Rooms[Key].Leader].Nickname, Rooms[Key].Leader));
                    else
                        Console.WriteLine(String.Format("- Nonexistent player {0}", Rooms[Key].Leader));
                    Console.ResetColor();

                    Console.WriteLine("Members:");
                    Console.ForegroundColor = ConsoleColor.Gray;
                    foreach (Player member in Rooms[Key].Members.Values)
                        Console.WriteLine(String.Format("- Player '{0}' (ID {1}, {2})", member.Nickname, member.Id,
                                                       member.CharList()));
                    Console.ResetColor();

                    Console.WriteLine("Players:");
                    Console.ForegroundColor = ConsoleColor.Gray;
                    // Scans all MAX_PLAYERS slots and prints only the filled ones, each with the
                    // id of the player who controls that slot.
                    for (int i = 0; i < Room.MAX_PLAYERS; i++)
                    {
                        if (Rooms[Key].Players[i] != null)
                            Console.WriteLine(String.Format("- {0} '{1}' controlled by player {2}", i, Rooms[Key].Players[i].Character, Rooms[Key].Players[i].Id));
                    }
                }
            }
            Console.ResetColor();
        }
    }
}

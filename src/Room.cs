/*
 * Tracks one game room: its members keyed by player id, a row of MAX_PLAYERS character slots that
 * those members fill, its settings, and its Lobby, InGame, MatchIntermission or Dead state.
 * Changes to the room become messages queued to the room's clients. A member's characters sit in
 * consecutive slots, and code such as Loneliness and MatchPlayer reads a run of equal slot ids as
 * one player. GameStart switches to InGame and queues GameControl on a thread-pool thread, which
 * waits for the remaining members to be GameReady, replays the leader's sync pack, calls
 * SendGameUpdate on the latency mode's tick schedule until the state leaves InGame, and then
 * scores the round and switches state. RemoveMember, SwitchState and CleanPlayers compact the
 * slots, after which AllowInNewPlayers admits waiting players from JoinQueue, and peer reports
 * from IllegalReport are judged by their median in IllegalValue.
 */
using System;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;

namespace Server
{
    public class Room
    {
        public int Id;
        public string Name;
        public string Creator;
        public string Password;
        public int MaxPlayers;
        public bool Locked;

        /// <summary>
        /// Who is in the room, by player id. Slots in Players can outlive a departed member during
        /// a round, so code that must ignore those slots checks Members.ContainsKey on the slot's
        /// Id.
        /// </summary>
        public Dictionary<int, Player> Members;
        /// <summary>
        /// Sync packs keyed by player id. GameStart clears it, and GameControl replays only the
        /// leader's entry to everyone once the clients are game-ready.
        /// </summary>
        public ConcurrentDictionary<int, RoomSyncPack> SyncPack;
        public RoomGameSettings Settings;
        /// <summary>
        /// One entry per character, null for an empty slot. The index is the slot number used by
        /// LastWinner, by IllegalReport targets and by the per-slot bytes of the state, ready and
        /// update messages.
        /// </summary>
        public RoomPlayer[] Players;

        /// <summary>
        /// Both start as the creator's id. When the leader leaves, both pass to the first remaining
        /// member, and a superleader who leaves while the room is in the lobby closes it.
        /// </summary>
        public int Leader;
        public int Superleader;
        public RoomType Type;
        public RoomState State;
        /// <summary>
        /// Frames carried by one game update packet; the constructor replaces this default
        /// according to the server's latency mode.
        /// </summary>
        public int Update_Frames = 3;
        /// <summary>
        /// Tick lengths in milliseconds, used in rotation by GameControl. Every mode comes to 60
        /// frames a second: Low sends 1 frame per tick, with 3 ticks taking 17+17+16 = 50 ms;
        /// Medium sends 2 frames per tick, with 3 ticks taking 100 ms; High sends 3 frames per 50
        /// ms tick.
        /// </summary>
        public int[] Tick_Time;
        /// <summary>
        /// Index into Tick_Time of the next tick length; GameControl resets it to 0 at the start of
        /// each round.
        /// </summary>
        public int Tick_Time_Iterator;
        /// <summary>
        /// KillRoomPlayerMidgame sets this; GameControl then checks the round's end conditions on
        /// its next tick and clears it.
        /// </summary>
        public bool UpdateMe;
        public Server Server;
        public int CurrentFrame;
        /// <summary>
        /// Slot index of the last round's winner, taken from the leader's Winner value. -2 means no
        /// result, and -1 is logged as a draw.
        /// </summary>
        public sbyte LastWinner;
        public bool ReturnToLobby;
        /// <summary>
        /// Weight added per report for severities 1 to 5; for example, a severity 3 report adds 12
        /// to the target's tally for that reporter.
        /// </summary>
        readonly int[] SeverityReportValue = new int[] { 1, 4, 12, 48, 126 };
        /// <summary>
        /// A player is kicked when the median of their tallies reaches 120. Each forgiveness step
        /// takes 3 off every tally, stopping at zero.
        /// </summary>
        readonly int ReportValueNeededToKick = 120, ReportValueForgiveness = 3;

        /// <summary>
        /// Player ids waiting to enter, in arrival order; read and changed under JoinQueueLock.
        /// </summary>
        public List<int> JoinQueue;

        /// <summary>
        /// Slot count shared by all rooms; the per-room MaxPlayers is a separate limit that
        /// AllowInNewPlayers checks.
        /// </summary>
        public static int MAX_PLAYERS = 12;
        public static int NextId = 0;

        /// <summary>
        /// The lock is static, so it serializes admissions and queue clearing across every room,
        /// not only this one.
        /// </summary>
        public static readonly object JoinQueueLock = new object();

        /// <summary>
        /// Counts filled slots, that is characters rather than members: one member with three
        /// characters counts as 3.
        /// </summary>
        public int GamePlayerNum
        {
            get
            {
                int count = 0;
                for (int i = 0; i < MAX_PLAYERS; i++)
                {
                    if (Players[i] != null)
                        count++;
                }
                return count;
            }
        }

        /// <summary>
        /// Returns the slot count, not this room's MaxPlayers.
        /// </summary>
        public int MaxGamePlayerNum
        {
            get { return MAX_PLAYERS; }
        }

        public Room(Server server, string name, string password, int maxplayers, Player leader)
        {
            Server = server;
            // Ids come from a static counter shared by all rooms, which wraps to zero once it
            // reaches int.MaxValue.
            Id = NextId;
            NextId++;
            if (NextId == int.MaxValue)
            {
                Log.Warn("Reached the maximal room Id - resetting to zero with next registered room");
                NextId = 0;
            }
            Name = name;
            Creator = leader.Nickname;
            Password = password;
            MaxPlayers = maxplayers;
            Type = RoomType.Test;
            Settings = new RoomGameSettings();
            State = RoomState.Lobby;

            Members = new Dictionary<int, Player>();
            SyncPack = new ConcurrentDictionary<int, RoomSyncPack>();
            Players = new RoomPlayer[MAX_PLAYERS];
            Members.Add(leader.Id, leader);
            // The leader's characters take slots from 0 upward; characters beyond MAX_PLAYERS get
            // no slot.
            for (int i = 0; i < MAX_PLAYERS; i++)
            {
                if (i < leader.Character.Count)
                    Players[i] = new RoomPlayer(leader.Id, leader.Character[i]);
                else
                    Players[i] = null;
            }
            Leader = leader.Id;
            Superleader = leader.Id;
            JoinQueue = new List<int>();
            Locked = false;
            // Each mode sets both the frames per packet and the tick rotation; see Tick_Time for
            // how the two pair up.
            switch (server.LatencyMode)
            {
                case LMode.Low:
                    Update_Frames = 1;
                    Tick_Time = new int[] { 17, 17, 16 };
                    break;
                case LMode.Medium:
                    Update_Frames = 2;
                    Tick_Time = new int[] { 33, 33, 34 };
                    break;
                case LMode.High:
                    Update_Frames = 3;
                    Tick_Time = new int[] { 50 };
                    break;
            }
            Log.Info($"Room {Id} registered");
        }

        /// <summary>
        /// Maps the ruleset code to a display name; any code not listed, including 0, reads as
        /// Survival.
        /// </summary>
        public string GameRules()
        {
            switch (Settings.ruleset)
            {
                case 31:
                    return "Reversi";
                case 119:
                    return "Dodge";
                case 203:
                    return "Hyper";
                case 12:
                    return "King";
                case 251:
                    return "Royale";
                default:
                    return "Survival";
            }
        }

        /// <summary>
        /// Adds the player to Members, then places its characters in consecutive slots starting at
        /// the first empty one, which relies on the slots after it being empty, as CleanPlayers
        /// leaves them. It does not check MaxPlayers, because AllowInNewPlayers does that before
        /// calling. Characters that would go past the last slot are dropped.
        /// </summary>
        public void AddMember(Player player)
        {
            Members.Add(player.Id, player);//Added the new player
            player.Room = this;
            int firstAvailableSpace = MAX_PLAYERS;
            for (int i = 0; i < MAX_PLAYERS; i++)
            {
                if (Players[i] == null)
                {
                    firstAvailableSpace = i;
                    break;
                }
            }
            for (int i = 0; i < player.Character.Count; i++)
            {
                if (firstAvailableSpace >= MAX_PLAYERS)
                    break;
                Players[firstAvailableSpace] = new RoomPlayer(player.Id, player.Character[i]);
                // Each new slot copies the handicaps of the slot before it. Example: with slots 0
                // to 2 filled, a two-character player gets slot 3, which inherits from slot 2
                // (another player), and slot 4, which inherits from slot 3.
                if (firstAvailableSpace > 0 && Players[firstAvailableSpace - 1] != null)
                    Players[firstAvailableSpace].InheritHandicap(Players[firstAvailableSpace - 1]);
                firstAvailableSpace++;
            }
            RoomMessages.SendState(this);
            var buffer = Server.CreateBuffer();
            buffer.Writeu8(17);
            buffer.Writes32(player.Id);
            Server.SendToRoom(buffer, this);
        }
        
        /// <summary>
        /// Reassigns a member's current characters to that member's slots in slot order. If the
        /// member now has fewer characters, the later slots keep their old ones, and extra
        /// characters get no new slot. Members[id] throws KeyNotFoundException when id is not a
        /// member.
        /// </summary>
        public void UpdateMember(int id)
        {
            int characterIndex = 0;
            for (int i = 0; i < MAX_PLAYERS; i++)
            {
                if ((Players[i] != null) && (Players[i].Id == id) && (characterIndex < Members[id].Character.Count))
                {
                    Players[i].Character = Members[id].Character[characterIndex];
                    characterIndex++;
                }
            }
            RoomMessages.SendState(this);
        }

        /// <summary>
        /// i is a player id, not a slot index. The kicked player's notice is queued straight to its
        /// socket before it leaves Members. The leader is replaced before the superleader check, so
        /// that check closes the room only when a superleader who is not also the leader leaves
        /// while the room is in the lobby.
        /// </summary>
        public void RemoveMember(int i, bool kicked = false)
        {
            Members[i].Room = null;
            ByteBuffer buffer;
            if (kicked)
            {
                buffer = Server.CreateBuffer();
                buffer.Writeu8(16);
                buffer.Writes8PlusSafety(2);
                buffer.Writes32(i);
                buffer.Writes32(-1);
                Members[i].Socket.SendQueue.Enqueue(buffer);
            }
            Members.Remove(i);
            // With no members left the room just becomes Dead, and nobody is notified.
            if (Members.Keys.Count == 0)
            {
                State = RoomState.Dead;
                return;
            }

            bool changeLeader = false;

            // The new leader is the first key in Members enumeration order, which Dictionary does
            // not tie to join order.
            if (Leader == i)
            {
                List<int> keyList = new List<int>(Members.Keys);
                if (keyList.Count == 0)
                {
                    State = RoomState.Dead;
                    return;
                }
                Leader = keyList[0];
                Superleader = keyList[0];
                changeLeader = true;
            }

            if (i == Superleader && State == RoomState.Lobby)
            {
                Close();
                return;
            }

            // In the lobby the leaver's slots are compacted away at once. During a round they stay
            // and are fed off-map updates, and they are removed when the room next switches to the
            // lobby.
            if (State == RoomState.Lobby)
                CleanPlayers();

            if (State == RoomState.InGame)
                KillRoomPlayerMidgame(i);

            // The leave notice holds a reason byte with its check byte (2 for kicked, 1 when the
            // server marks the player Dead, otherwise 0), then the leaver's id, then the new
            // leader's id or -1 when the leader did not change.
            buffer = Server.CreateBuffer();
            buffer.Writeu8(16);
            if (kicked)
                buffer.Writes8PlusSafety(2);
            else if (Server.Players[i].Dead)
                buffer.Writes8PlusSafety(1);
            else
                buffer.Writes8PlusSafety(0);
            buffer.Writes32(i);
            if (changeLeader)
                buffer.Writes32(Leader);
            else
                buffer.Writes32(-1);
            Server.SendToRoom(buffer, this);
            RoomMessages.SendState(this);
            // A departure on the round-over screen can leave only one player or one team, in which
            // case the room skips straight to the lobby.
            if (State == RoomState.MatchIntermission && Loneliness())
            {
                buffer = Server.CreateBuffer();
                buffer.Writeu8(21);
                Server.SendToRoom(buffer, this);
                SwitchState(RoomState.Lobby);
            }
        }

        /// <summary>
        /// Entering the lobby first closes the room if the superleader is no longer a member (a
        /// Superleader below 0 skips this test). Otherwise it drops the slots of departed members
        /// and admits queued players, and only then sets and broadcasts the state.
        /// </summary>
        public void SwitchState(RoomState target)
        {
            if (target == RoomState.Lobby)
            {
                if (Superleader >= 0 && !Members.ContainsKey(Superleader))
                {
                    this.Close();
                    return;
                }
                //Clean up all of the players that left while playing
                CleanPlayers();
                AllowInNewPlayers();
            }
            State = target;
            RoomMessages.SendState(this);
        }

        /// <summary>
        /// Removes each slot whose owner is no longer a member by shifting every later slot down
        /// one place. j-- re-examines the same index, which now holds the shifted-in slot. Example:
        /// [A, B, C, null, …] with B gone becomes [A, C, null, …], keeping filled slots at the
        /// front for AddMember's first-empty-slot search.
        /// </summary>
        private void CleanPlayers()
        {
            for (int j = 0; j < MAX_PLAYERS; j++)
            {
                if (Players[j] != null)
                {
                    if (!Members.ContainsKey(Players[j].Id))
                    {
                        for (int k = j; k < (MAX_PLAYERS - 1); k++)
                        {
                            Players[k] = Players[k + 1];
                        }
                        Players[MAX_PLAYERS - 1] = null;
                        j--;
                    }
                }
            }
            // The freed slots may now fit the head of the join queue.
            AllowInNewPlayers();
        }

        /// <summary>
        /// Returns the slot holding the character-th (0-based) character of player id, counted in
        /// slot order. Example: with id 5 in slots 3 and 4, character 1 gives slot 4 and character
        /// 2 gives null.
        /// </summary>
        public RoomPlayer MatchPlayer(int id, int character)
        {
            for (int j = 0; j < MAX_PLAYERS; j++)
            {
                if (Players[j] != null && Players[j].Id == id)
                {
                    if (character > 0)
                        character--;
                    else
                        return Players[j];
                }
            }
            return null;
        }

        public void ResetReady()
        {
            for (int i = 0; i < Players.Length; i++)
            {
                if (Players[i] != null)
                {
                    Players[i].Ready = false;
                    Players[i].IntermissionReady = false;
                }
            }
        }

        /// <summary>
        /// Counts every filled slot, including slots of members who already left, unlike
        /// EveryoneIntermissionReady. With no filled slots it returns true.
        /// </summary>
        public bool EveryoneReady()
        {
            for (int j = 0; j < MAX_PLAYERS; j++)
            {
                if (Players[j] != null)
                {
                    if (Players[j].Ready == false)
                        return false;
                }
            }
            return true;
        }

        public bool EveryoneIntermissionReady()
        {
            for (int j = 0; j < MAX_PLAYERS; j++)
            {
                if (Players[j] != null && Members.ContainsKey(Players[j].Id))
                {
                    if (!Players[j].IntermissionReady)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// True when at most one side among current members holds slots, where a run of consecutive
        /// slots with the same id counts as one player. In team mode the sides are teams, and a
        /// player on team -1 is a side of its own; otherwise each player is a side. Example: teams
        /// A:0, A:0, B:0, C:1 returns false at C, and a room with no members returns true.
        /// </summary>
        public bool Loneliness()
        {
            bool playerThere = false;
            int teamThere = -2;
            //Check gamemode
            if (Settings.teamMatch > 0)
            {
                for (int j = 0; j < MAX_PLAYERS; j++)
                {
                    if (Players[j] != null && Members.ContainsKey(Players[j].Id))
                    {
                        if (j <= 0 || Players[j - 1].Id != Players[j].Id)//Not the same person
                        {
                            if (teamThere == -2)
                                teamThere = Players[j].Team;
                            else if (teamThere != Players[j].Team || Players[j].Team == -1)//-1 can only ever exist with 1 player - it is still a faction though
                                return false;//Two players from different teams - still alive
                        }
                    }
                }
                return true;//No team conflict detected
            }
            else
            {
                for (int j = 0; j < MAX_PLAYERS; j++)
                {
                    if (Players[j] != null && Members.ContainsKey(Players[j].Id))
                    {
                        if (j <= 0 || Players[j - 1].Id != Players[j].Id)
                        {
                            if (playerThere)
                                return false;
                            else
                                playerThere = true;
                        }
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Writes one byte per slot after the id, 1 only for a filled and ready slot, so clients
        /// get MAX_PLAYERS bytes whatever the room size.
        /// </summary>
        public void SendReady()
        {
            ByteBuffer buffer = Server.CreateBuffer();
            buffer.Writeu8(9);
            for (int i = 0; i < Players.Length; i++)
            {
                if (Players[i] == null)
                {
                    buffer.Writeu8(0);
                }
                else if (Players[i].Ready)
                {
                    buffer.Writeu8(1);
                }
                else
                {
                    buffer.Writeu8(0);
                }
            }
            Server.SendToRoom(buffer, this);
        }

        /// <summary>
        /// Same layout as SendReady, built from IntermissionReady instead.
        /// </summary>
        public void SendIntermissionReady()
        {
            ByteBuffer buffer = Server.CreateBuffer();
            buffer.Writeu8(22);
            for (int i = 0; i < Players.Length; i++)
            {
                if (Players[i] == null)
                {
                    buffer.Writeu8(0);
                }
                else if (Players[i].IntermissionReady)
                {
                    buffer.Writeu8(1);
                }
                else
                {
                    buffer.Writeu8(0);
                }
            }
            Server.SendToRoom(buffer, this);
        }

        /// <summary>
        /// Starts a round, and does nothing if one is already running. From the round-over screen
        /// it keeps the win counts and sends a next-round message with -1. Otherwise it starts a
        /// new match with five fresh random ints and clears the win counts. The state becomes
        /// InGame before GameControl is queued because that thread runs only while the state is
        /// InGame, and SyncPack is cleared so a pack from an earlier round is not replayed.
        /// </summary>
        public void GameStart()
        {
            if (State == RoomState.InGame)
                return;
            ByteBuffer buffer = Server.CreateBuffer();
            if (State == RoomState.MatchIntermission)
            {
                //Next round of a running match
                SwitchState(RoomState.InGame);
                CurrentFrame = 0;
                buffer.Writeu8(23);
                buffer.Writes32(-1);
                Server.SendToRoom(buffer, this);
                SyncPack.Clear();
                ThreadPool.QueueUserWorkItem((myThread) => { GameControl(); });
                return;
            }
            Random rand = new Random();
            SwitchState(RoomState.InGame);
            CurrentFrame = 0;
            buffer.Writeu8(10);
            buffer.Writes32(rand.Next());
            buffer.Writes32(rand.Next());
            buffer.Writes32(rand.Next());
            buffer.Writes32(rand.Next());
            buffer.Writes32(rand.Next());
            Server.SendToRoom(buffer, this);
            SyncPack.Clear();
            foreach (RoomPlayer player in Players)
            {
                if (player != null)
                    player.Wins = 0;
            }
            ThreadPool.QueueUserWorkItem((myThread) => { GameControl(); });
        }
        /// <summary>
        /// Runs on the GameControl thread before the first tick. It sends one positions message,
        /// then one message per tile chunk, pausing 25 ms after each send, so a pack with n chunks
        /// delays play by about 25 × (n + 1) ms. Counts are written as single bytes. Each tile
        /// takes 15 bytes: x, then two sets of kind, direction and parameter.
        /// </summary>
        public void SendRoomSync(RoomSyncPack pack)
        {
            ByteBuffer buffer = Server.CreateBuffer();
            buffer.Writeu8(14);
            buffer.Writeu8((byte)pack.playerPos.Count);
            for (int k = 0; k < pack.playerPos.Count; k++)
            {
                RoomSyncPack.PlayerPosition p = pack.playerPos[k];
                buffer.Writeu8(p.player);
                buffer.Writeu8(p.gx);
                buffer.Writeu8(p.gy);
            }
            Server.SendToRoom(buffer, this);
            Thread.Sleep(25);
            for (int i = 0; i < pack.tile.Count; i++)
            {
                RoomSyncPack.TileRowMessage messageChunk = pack.tile[i];
                buffer = Server.CreateBuffer();
                buffer.Writeu8(13);
                buffer.Writeu8((byte)messageChunk.list.Count);
                for (int k = 0; k < messageChunk.list.Count; k++)
                {
                    RoomSyncPack.TileRow row = messageChunk.list[k];
                    buffer.Writeu8(row.y);
                    buffer.Writeu8((byte)row.tile.Count);
                    for (int j = 0; j < row.tile.Count; j++)
                    {
                        RoomSyncPack.Tile tile = row.tile[j];
                        buffer.Writeu8(tile.x);
                        buffer.Writes16(tile.kind0);
                        buffer.Writes8(tile.dir0);
                        buffer.Writef32(tile.param0);
                        buffer.Writes16(tile.kind1);
                        buffer.Writes8(tile.dir1);
                        buffer.Writef32(tile.param1);
                    }
                }
                Server.SendToRoom(buffer, this);
                Thread.Sleep(25);
            }
        }

        /// <summary>
        /// Marks every slot of the player as disconnected and queues Update_Frames × 10 off-map
        /// updates per slot (30 in High mode). The MidgameDisconnect flag keeps a second call, such
        /// as the periodic sweep in SendGameUpdate, from queuing them again. UpdateMe is set even
        /// when no slot matches.
        /// </summary>
        public void KillRoomPlayerMidgame(int playerid)
        {
            UpdateMe = true;//The game will end if there are no players left
            //Enqueue the disconnect command once
            for (int j = 0; j < MAX_PLAYERS; j++)
            {
                if (Players[j] != null && Players[j].Id == playerid)
                {
                    if (!Players[j].MidgameDisconnect)
                    {
                        Players[j].MidgameDisconnect = true;
                        for (int i = 0; i < Update_Frames * 10; i++)
                        {
                            PlayerUpdate update = new PlayerUpdate();
                            update.dir = 240;
                            update.x = 9990;//The player will show out of bounds
                            update.y = 9990;
                            update.z = 9990;
                            update.frame = 999;
                            update.flash = 242;
                            update.sprite = 999;
                            Players[j].Update.Enqueue(update);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Builds and sends one tick. After the id and four fixed bytes come the frame number
        /// before this tick and Update_Frames. Then, for each frame, come a random int, the number
        /// of slots with queued updates, and for each such slot its index and one update. The
        /// buffer is reset first, so GameControl passes a fresh one each tick; update, special and
        /// accept are scratch objects passed in to avoid allocating per tick.
        /// </summary>
        public void SendGameUpdate(ByteBuffer buffer, Random random, PlayerUpdate update, List<short> special, bool[] accept)
        {
            buffer.Reset();
            buffer.Writeu8(12);
            buffer.Writes8(27);
            buffer.Writes8(-77);
            buffer.Writes8(99);
            buffer.Writes8(-111);
            buffer.Writes32(CurrentFrame);
            CurrentFrame += Update_Frames;
            // CurrentFrame grows by Update_Frames per tick, so this sweep runs every 15 ticks, for
            // example every 45 frames (0.75 s) in High mode. It catches slots whose owner is no
            // longer a member but that were not yet marked as disconnected.
            if (CurrentFrame % (Update_Frames * 15) == 0)
            {
                //Occasionally remove players that are no longer room members
                for (int j = 0; j < MAX_PLAYERS; j++)
                {
                    if (Players[j] != null)
                    {
                        if (!Players[j].MidgameDisconnect && !Members.ContainsKey(Players[j].Id))
                            KillRoomPlayerMidgame(Players[j].Id);
                    }
                }
            }
            buffer.Writeu8((byte)Update_Frames);
            for (int i = 0; i < Update_Frames; i++)
            {
                buffer.Writes32(random.Next());
                byte byteToWrite = 0;
                // accept records which slots had updates when the count was taken, so the entries
                // written below match the count byte even if more updates arrive in between.
                for (int j = 0; j < MAX_PLAYERS; j++)
                {
                    accept[j] = false;
                    if (Players[j] != null && Players[j].Update.Count > 0)
                    {
                        accept[j] = true;
                        byteToWrite++;
                    }
                }
                buffer.Writeu8(byteToWrite);
                for (int j = 0; j < MAX_PLAYERS; j++)
                {
                    if (accept[j])
                    {
                        // Catch-up with hysteresis: more than 2 × Update_Frames queued switches
                        // the slot to two updates per frame, and it returns to one only once the
                        // queue is down to Update_Frames. Example with 3: 7 queued gives speed 2,
                        // and it stays 2 at 5 or 4. Because speed 2 needs more than Update_Frames
                        // queued, the dequeue loop below finds enough entries while this thread is
                        // the queue's only reader.
                        if (Players[j].Update.Count > Update_Frames * 2)//If accumulated more updates than 2 update_frames - speed it up
                            Players[j].UpdateSpeed = 2;
                        if (Players[j].Update.Count <= Update_Frames)//Caught up
                            Players[j].UpdateSpeed = 1;
                        buffer.Writeu8((byte)j);
                        for (int k = 0; k < Players[j].UpdateSpeed; k++)
                        {
                            // At speed 2 the first update is used only for its special events; the
                            // position fields written below come from the last one dequeued.
                            while (!Players[j].Update.TryDequeue(out update)) { }
                            foreach (short timevent in update.special)
                                special.Add(timevent);
                        }
                        buffer.Writef32(update.sprite);
                        buffer.Writef32(update.frame);
                        buffer.Writes16((short)update.x);
                        buffer.Writes16((short)update.y);
                        buffer.Writes16((short)update.z);
                        buffer.Writeu8(update.dir);
                        buffer.Writeu8(update.flash);
                        byte bytesToSend = 0;
                        for (int k = 0; k < special.Count; k++)
                        {
                            if (special[k] == -1)
                                bytesToSend++;
                        }
                        buffer.Writeu8(bytesToSend);
                        for (int k = 0; k < special.Count; k++)
                        {
                            if (special[k] != -1)
                                buffer.Writes16(special[k]);
                        }
                        special.Clear();
                    }
                }
            }
            Server.SendToRoom(buffer, this);
        }
        /// <summary>
        /// Runs one round on a worker thread, from the readiness wait to scoring. It clears the
        /// report tallies, polls every 100 ms until every slot of a current member is GameReady,
        /// sends the leader's sync pack, drains stale updates and then ticks. After the loop it
        /// counts wins, sends the outcome, resets readiness, switches state and logs the result.
        /// </summary>
        public void GameControl()
        {
            int tick = 0;//Number of elapsed ticks
            // The number of filled slots at the start of the round; it scales how fast SentReports
            // decays.
            int readyCount = 0;
            Log.Info($"Starting the Game Control thread for the room {Id} ({Name}).");
            ByteBuffer buffer = Server.CreateBuffer();
            Random rand = new Random();
            PlayerUpdate update = new PlayerUpdate();
            List<short> special = new List<short>();
            bool[] accept = new bool[MAX_PLAYERS];
            int[] medTable = new int[MAX_PLAYERS];

            foreach (RoomPlayer player in Players) 
            {
                if (player != null)
                {
                    player.SentReports = 0;
                    for (int k = 0; k < player.IllegalActivity.Length; k++)
                        player.IllegalActivity[k] = 0;
                    player.IllegalCooldown = 0;
                    player.StateSyncSheet = 0;
                    readyCount++;
                }
            }
            //Wait for all the players to be ready
            try
            {
                // The wait also ends if the state leaves InGame. Any exception ends the wait early
                // and is logged, and the round then goes on.
                while (State == RoomState.InGame)
                {
                    Thread.Sleep(100);
                    bool stop = false;
                    for (int j = 0; j < MAX_PLAYERS; j++)
                    {
                        if (Players[j] != null && Members.ContainsKey(Players[j].Id) && !Players[j].GameReady)
                        {
                            stop = true;
                            break;
                        }
                    }
                    if (!stop)
                        break;
                }
            }
            catch (Exception e)
            {
                Log.Warn($"Room {Id} ({Name}) early thread exception: {e.ToString()}");
            }
            //Send game sync pack first
            if (SyncPack.ContainsKey(Leader))
                SendRoomSync(SyncPack[Leader]);
            else
                Log.Warn($"Room {Id} ({Name}): Game has started, but the leader hasn't sent the room sync packets. Desynchronization issues between clients might occur.");
            // A missing leader sync pack is only logged; play still starts after this pause.
            Thread.Sleep(25);
            //End of initialization, can now do game stuff
            foreach (Player player in Members.Values)
            {
                // -2 means no winner reported yet; the end check counts members whose Winner has
                // moved off it.
                player.Winner = -2;
            }
            // Updates queued while clients were loading are dropped so the first tick starts from
            // fresh input. On an already empty queue, TryDequeue just returns false.
            foreach (RoomPlayer player in Players)//Entirely clear all pending packets for safety
            {
                if (player != null)
                {
                    while (true)
                    {
                        player.Update.TryDequeue(out update);
                        if (player.Update.Count == 0)
                            break;
                    }
                }
            }

            LastWinner = -2;
            UpdateMe = false;
            Tick_Time_Iterator = 0;

            try
            {
                //Duration of each tick in the rotation
                TimeSpan[] tickSpans = new TimeSpan[Tick_Time.Length];
                DateTime nextTick;
                for (int i = 0; i < Tick_Time.Length; i++)
                    tickSpans[i] = new TimeSpan(0, 0, 0, 0, Tick_Time[i]);
                // Ticks are scheduled from the previous due time, not from when the tick actually
                // ran, so a late tick is followed by a shorter sleep and the pace does not drift.
                // Example in High mode: ticks are due at 50, 100 and 150 ms, and if one runs at
                // 120 ms the next sleeps only until 150.
                nextTick = DateTime.Now + tickSpans[Tick_Time_Iterator];

                while (State == RoomState.InGame)
                {
                    DateTime now = DateTime.Now;
                    if (now < nextTick)
                    {
                        Thread.Sleep(nextTick - now);
                    }
                    nextTick += tickSpans[Tick_Time_Iterator];
                    Tick_Time_Iterator = (Tick_Time_Iterator + 1) % Tick_Time.Length;

                    tick++;

                    //Send positions of the people
                    SendGameUpdate(buffer, rand, update, special, accept);
                    //ClearBuffer
                    buffer = Server.CreateBuffer();
                    //Check the game status (winning conditions)
                    if (UpdateMe)
                    {
                        Log.Packet($"Room {Id} ({Name}) status update requested");
                        // Later checks override earlier ones. If every member has reported, the
                        // round ends with the leader's reported winner, or the room dies when the
                        // leader is gone. A single remaining member ends the round as a draw, and
                        // so does ReturnToLobby.
                        int winners = 0;
                        foreach (Player player in Members.Values)
                        {
                            if (player.Winner != -2)
                                winners++;
                        }
                        if (winners == Members.Values.Count)
                        {
                            State = RoomState.MatchIntermission;
                            if (!Members.ContainsKey(Leader))
                                State = RoomState.Dead;//Running round after everyone left
                            else
                                LastWinner = Members[Leader].Winner;
                        }
                        if (Members.Count == 1)
                        {
                            State = RoomState.MatchIntermission;//Round that had only one player (all disconnected)
                            LastWinner = -2;//Report draw
                        }
                        if (ReturnToLobby)
                        {
                            State = RoomState.MatchIntermission;
                            LastWinner = -2;//Report draw
                        }
                        UpdateMe = false;
                    }
                    // Every 30 ticks (1.5 s in High mode), each filled slot's cooldown counter
                    // advances. Every third step (90 ticks) takes 3 off each of its tallies, and
                    // every fifth step (150 ticks) lowers SentReports by twice the starting slot
                    // count. The slot's owner is kicked once IllegalValue reaches 120, through
                    // RemoveMember, which during a round feeds the slots disconnect updates.
                    if (tick % 30 == 0)
                    {
                        //Cooldown for player reports
                        foreach (RoomPlayer p in Players)
                        {
                            if (p != null)
                            {
                                p.IllegalCooldown++;
                                if (p.IllegalCooldown % 3 == 0)
                                {
                                    for (int k = 0; k < p.IllegalActivity.Length; k++)
                                        p.IllegalActivity[k] = Math.Max(p.IllegalActivity[k] - ReportValueForgiveness, 0);
                                }
                                if (p.IllegalCooldown % 5 == 0)
                                {
                                    p.SentReports = Math.Max(p.SentReports - readyCount * 2, 0);
                                }
                                //Kick a member whose reports reach the limit
                                if (Members.ContainsKey(p.Id) && IllegalValue(medTable, p) >= ReportValueNeededToKick)
                                    RemoveMember(p.Id, true);
                            }
                        }
                    }
                }//Frame lasts as long as tick time (between 50ms and 17ms, for 20fps, 30fps, 60fps)
            }
            catch (Exception e)
            {
                Log.Warn($"Room {Id} ({Name}) thread exception: {e.ToString()}");
            }
            // In team mode, every slot on the winner's team gains a win, so a player with several
            // such slots gains several. Otherwise only the winning slot gains one. A LastWinner
            // outside 0 to MAX_PLAYERS-1, or pointing at an empty slot, adds no win.
            if (Settings.teamMatch > 0)//Calculate number of won rounds (team mode)
            {
                foreach (RoomPlayer player in Players)
                {
                    if (player != null && (LastWinner >= 0) && (LastWinner < MAX_PLAYERS) && (Players[LastWinner] != null) && (player.Team == Players[LastWinner].Team))
                        player.Wins++;
                }
            }
            else//Just for the winner
            {
                if ((LastWinner >= 0) && (LastWinner < MAX_PLAYERS) && (Players[LastWinner] != null))
                    Players[LastWinner].Wins++;
            }

            bool clearScore = false;
            // The match ends when the winning slot reaches the win target in gameplaySetting[1];
            // for example, with a target of 3, a winner moving from 2 to 3 wins sends the room
            // back to the lobby.
            if ((LastWinner >= 0) && (LastWinner < MAX_PLAYERS) && (Players[LastWinner] != null) && (Players[LastWinner].Wins >= (int)Settings.gameplaySetting[1]))
                clearScore = true;

            //Send the round result
            if (Loneliness())
            {
                // The outcome is chosen in priority order. A room down to one side gets message 21
                // and returns to the lobby; ReturnToLobby comes next. Otherwise the round result
                // is sent: the winner with its check byte and each slot's win count, with 255 for
                // an empty slot.
                buffer = Server.CreateBuffer();
                buffer.Writeu8(21);
                Server.SendToRoom(buffer, this);
                ReturnToLobby = false;
                clearScore = true;
            }
            else if (ReturnToLobby)
            {
                RoomMessages.SendReturnToLobby(this);
                ReturnToLobby = false;
                clearScore = true;
            }
            else
            {
                buffer = Server.CreateBuffer();
                buffer.Writeu8(15);
                buffer.Writes8PlusSafety(LastWinner);
                for (int j = 0; j < MAX_PLAYERS; j++)
                {
                    if (Players[j] == null)
                        buffer.Writeu8(255);
                    else
                        buffer.Writeu8((byte)Players[j].Wins);
                }
                Server.SendToRoom(buffer, this);
            }
            //Making everyone unready
            foreach (RoomPlayer player in Players)
            {
                // Readiness is cleared on every filled slot, so the next round or the lobby needs
                // fresh ready signals.
                if (player != null)
                {
                    player.Ready = false;
                    player.GameReady = false;
                    player.IntermissionReady = false;
                    player.IntermissionWinner = -1;
                }
            }
            // The lobby switch may close the room instead if the superleader left; otherwise it
            // compacts the slots and admits queued players.
            if (clearScore)
                SwitchState(RoomState.Lobby);//Back to the lobby
            else
                SwitchState(RoomState.MatchIntermission);//Round over screen
            RoomMessages.SendState(this);

            //Logging the game as a draw (-1) or a won round
            if (LastWinner == -1)
            {
                // Results are recorded only for a draw (-1) or a valid winning slot; -2 and other
                // values are logged as a cancelled match. DataLog errors are caught one record at
                // a time, so a failing write does not stop the remaining records or the end of the
                // thread.
                Log.Info2($"Room {Id} ({Name}) match finished - it was a draw!");
                try { DataLog.RegisterStage(Settings.ruleset, Settings.stage, Settings.stageRoom, true); } catch (Exception) { }
                foreach (RoomPlayer player in Players)
                {
                    try { if (player != null) DataLog.RegisterCharacter(player.Character, false, true); } catch (Exception) { }
                }
            }
            else if ((LastWinner >= 0) && (LastWinner < MAX_PLAYERS))
            {
                Log.Info2($"Room {Id} ({Name}) match finished - player {LastWinner} (or her/his team) has won!");
                try { DataLog.RegisterStage(Settings.ruleset, Settings.stage, Settings.stageRoom, false); } catch (Exception) { }
                for (int j = 0; j < Players.Length; j++)
                {
                    try
                    {
                        if (Players[j] != null)
                        {
                            if (Settings.teamMatch == 0)
                            {
                                if (LastWinner == j)//Individual victory - the player won
                                    DataLog.RegisterCharacter(Players[j].Character, true, false);
                                else
                                    DataLog.RegisterCharacter(Players[j].Character, false, false);
                            }
                            else//Team victory, record loss/win
                            {
                                // In team mode, a slot counts as a winner when it shares the
                                // winning slot's team.
                                if (Players[j].Team == Players[LastWinner].Team)
                                    DataLog.RegisterCharacter(Players[j].Character, true, false);
                                else
                                    DataLog.RegisterCharacter(Players[j].Character, false, false);
                            }
                        }
                    }
                    catch (Exception) { }
                }
            }
            else
            {
                Log.Info2($"Room {Id} ({Name}) match canceled!");//Game without any record
            }
            Log.Info($"Ending the Game Control thread for the room {Id} ({Name}). Lasted {tick} tick(s).");
            // A round that ends with no members left marks the room Dead here.
            if (Members.Count == 0)
            {
                State = RoomState.Dead;
            }
        }

        /// <summary>
        /// Adds the severity's weight to the target slot's tally for the reporter, once for every
        /// slot the reporter holds. Example: severity 2 from a player in slots 0 and 1 adds 4 to
        /// both IllegalActivity[0] and IllegalActivity[1] of the target. Out-of-range slots or
        /// severities and empty target slots are ignored.
        /// </summary>
        public void IllegalReport(int sourcePlayerId, int targetPlayerRoomId, int type, int severity)
        {
            if (targetPlayerRoomId < 0 || targetPlayerRoomId >= Players.Length)
                return;
            if (severity < 1 || severity > SeverityReportValue.Length)
                return;
            if (Players[targetPlayerRoomId] == null)
                return;//Can't register anything (disconnected or dead)
            for (int i = 0; i < Players.Length; i++)
            {
                if (Players[i] != null && Players[i].Id == sourcePlayerId)
                    Players[targetPlayerRoomId].IllegalActivity[i] += SeverityReportValue[severity - 1];
            }
        }
        /// <summary>
        /// Returns the median of the player's tallies over the currently filled slots, including
        /// the player's own slot. medTable is scratch space of MAX_PLAYERS entries, sorted only
        /// over the first elem. With an even count, elem/2 picks the upper middle value. Example:
        /// four slots with tallies 0, 0, 130 and 150 give 130, enough for a kick, so at least half
        /// the filled slots must have reported heavily.
        /// </summary>
        public int IllegalValue(int[] medTable, RoomPlayer player) 
        {
            int elem = 0;
            for (int i = 0; i < Players.Length; i++)
            {
                if (Players[i] != null)
                    medTable[elem++] = player.IllegalActivity[i];
            }
            Array.Sort(medTable, 0, elem);
            int halfOfTheCount = elem / 2;
            return medTable[halfOfTheCount];
        }

        /// <summary>
        /// Admits waiting players in queue order while the head fits. It stops at the first player
        /// whose characters would push the slot count over MaxPlayers, even if a smaller player
        /// waits behind. Example: with MaxPlayers 8, 6 slots filled and a head with 3 characters, 9
        /// &gt; 8, so nobody enters. The loop runs at most MAX_PLAYERS times per call.
        /// </summary>
        public void AllowInNewPlayers()
        {
            if (Locked)
                return;//No one allowed
            lock (JoinQueueLock)//Only one process can try to add a new player at a time
            {
                for (int i = 0; i < MAX_PLAYERS; i++)
                {
                    if (JoinQueue.Count == 0)
                        return;
                    int id = JoinQueue[0];
                    if (Server.Players.ContainsKey(id) && GamePlayerNum + Server.Players[id].Character.Count > MaxPlayers)
                        return;//No free space (not just for the first player, but the first player can join and it will fill everything up)
                    // The head leaves the queue before the checks below, so ids the server no
                    // longer knows and players already in another room are dropped without
                    // joining.
                    JoinQueue.RemoveAt(0);
                    if (Server.Players.ContainsKey(id))//Since the player was waiting, but didn't left the game - just to check
                    {
                        if (Server.Players[id].Room == null || Server.Players[id].Room == this)
                        {
                            // The joiner gets message 6 and, via targetId, the current settings
                            // sent only to it, while AddMember broadcasts the new state to
                            // everyone.
                            Server.Players[id].JoinQueue = null;
                            Server.Players[id].Socket.SendQueue.Enqueue(BufferGen.Byte(Server, 6));
                            AddMember(Server.Players[id]);
                            RoomMessages.SendGameplaySettings(this, -1, id);
                            RoomMessages.SendStageSettings(this, -1, id);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Tells the room it is closing, clears the Room link of every member and the JoinQueue
        /// link of every waiting player, and marks the room Dead. Members stay in the dictionary;
        /// only their links are cleared.
        /// </summary>
        public void Close()
        {
            RoomMessages.SendRoomClosureInfo(this);
            foreach (int id in Members.Keys)
                Members[id].Room = null;
            lock (JoinQueueLock)
            {
                foreach (int id in JoinQueue)
                    Server.Players[id].JoinQueue = null;
            }
            State = RoomState.Dead;
        }
    }
    
    /// <summary>
    /// Static builders that read the room's fields at call time and queue the resulting messages.
    /// </summary>
    public static class RoomMessages
    {
        /// <summary>
        /// Full room snapshot. After the id, four constant ints and the leader id, each slot is
        /// either -1 (empty, or its owner has left) or a variable-length entry: id, character count
        /// and characters, team, five handicaps, item handicaps and a ready byte. The
        /// ranHandicapProbability and ranLouieProbability tables follow. Slots of departed members
        /// are written as -1 even before CleanPlayers removes them. The same buffer and the extra
        /// PlayersUpdate buffers are queued to every member's socket.
        /// </summary>
        public static void SendState(Room room)
        {
            ByteBuffer buffer = room.Server.CreateBuffer();
            buffer.Writeu8(8);
            buffer.Writes32(777);//Fake room type (as normal ints for now)
            buffer.Writes32(-341);//Fake game state
            buffer.Writes32(4555);//Fake game state
            buffer.Writes32(8678);//Fake player turn
            buffer.Writes32(room.Leader);

            for (int j = 0; j < room.Players.Length; j++)
            {
                if (room.Players[j] == null || !room.Members.ContainsKey(room.Players[j].Id))
                {
                    buffer.Writes32(-1);
                    continue;
                }
                buffer.Writes32(room.Players[j].Id);
                buffer.Writeu8((byte)room.Players[j].Character.Length);
                for (int k = 0; k < room.Players[j].Character.Length; k++)
                {
                    buffer.Writeu8((byte)room.Players[j].Character[k]);
                }
                buffer.Writes8(room.Players[j].Team);
                buffer.Writes8(room.Players[j].HandicapLouie);
                buffer.Writes8(room.Players[j].HandicapHeart);
                buffer.Writes8(room.Players[j].HandicapBomb);
                buffer.Writes8(room.Players[j].HandicapFire);
                buffer.Writes8(room.Players[j].HandicapSpeed);
                for (int k = 0; k < room.Players[j].HandicapItem.Length; k++)
                    buffer.Writeu8(room.Players[j].HandicapItem[k]);
                byte readied;
                if (room.Players[j].Ready)
                    readied = 1;
                else
                    readied = 0;
                buffer.Writeu8(readied);
            }
            for (int j = 0; j < room.Settings.ranHandicapProbability.Length; j++)
            {
                buffer.Writeu8(room.Settings.ranHandicapProbability[j]);
            }
            for (int j = 0; j < room.Settings.ranLouieProbability.Length; j++)
            {
                buffer.Writeu8(room.Settings.ranLouieProbability[j]);
            }
            List<ByteBuffer> additionalInfoRecord = BufferGen.PlayersUpdate(room.Server, 24, room);
            foreach (Player player in room.Members.Values)
            {
                player.Socket.SendQueue.Enqueue(buffer);
                foreach (ByteBuffer temp in additionalInfoRecord)
                    player.Socket.SendQueue.Enqueue(temp);
            }
        }

        /// <summary>
        /// Routing shared with SendStageSettings: exceptionId ≥ 0 sends to everyone but that
        /// player, otherwise targetId ≥ 0 sends only to that player, otherwise the whole room gets
        /// it. exceptionId wins when both are set.
        /// </summary>
        public static void SendGameplaySettings(Room room, int exceptionId, int targetId)
        {
            ByteBuffer buffer = room.Server.CreateBuffer();
            buffer.Writeu8(18);
            buffer.Writeu8(room.Settings.standardWide);
            buffer.Writeu8(room.Settings.teamMatch);
            buffer.Writeu8(room.Settings.ruleset);
            for (int i = 0; i < room.Settings.gameplaySetting.Length; i++)
            {
                buffer.Writef32(room.Settings.gameplaySetting[i]);
            }
            if (exceptionId >= 0)
                room.Server.SendToRoomEx(buffer, room, exceptionId);
            else if (targetId >= 0)
                room.Server.Players[targetId].Socket.SendQueue.Enqueue(buffer);
            else
                room.Server.SendToRoom(buffer, room);
        }

        public static void SendStageSettings(Room room, int exceptionId, int targetId)
        {
            ByteBuffer buffer = room.Server.CreateBuffer();
            buffer.Writeu8(19);
            // Stage and music names go in fixed 32-byte zero-padded fields, so longer names are
            // cut to 32 characters.
            buffer.WriteStr3(32, room.Settings.stage);
            buffer.Writes32(room.Settings.stageRoom);
            for (int i = 0; i < room.Settings.item.Length; i++)
            {
                buffer.Writeu8(room.Settings.item[i]);
            }
            buffer.Writeu8(room.Settings.louieMin);
            buffer.Writeu8(room.Settings.louieMax);
            for (int i = 0; i < room.Settings.louie.Length; i++)
            {
                buffer.Writes8(room.Settings.louie[i]);
            }
            for (int i = 0; i < room.Settings.music.Length; i++)
            {
                buffer.WriteStr3(32, room.Settings.music[i]);
            }
            if (exceptionId >= 0)
                room.Server.SendToRoomEx(buffer, room, exceptionId);
            else if (targetId >= 0)
                room.Server.Players[targetId].Socket.SendQueue.Enqueue(buffer);
            else
                room.Server.SendToRoom(buffer, room);
        }

        public static void SendReturnToLobby(Room room)
        {
            ByteBuffer buffer = room.Server.CreateBuffer();
            buffer.Writeu8(24);
            buffer.Writes8PlusSafety(33);
            room.Server.SendToRoom(buffer, room);
        }

        /// <summary>
        /// Close calls this before clearing the members' Room links.
        /// </summary>
        public static void SendRoomClosureInfo(Room room)
        {
            ByteBuffer buffer = room.Server.CreateBuffer();
            buffer.Writeu8(249);//Header for "Player connected" or "Player disconnected" messages
            buffer.Writeu8(1);//Nickname
            buffer.Writeu8(23);
            buffer.Writeu8(111);
            room.Server.SendToRoom(buffer, room);
        }

        /// <summary>
        /// One byte after the id: 1 when the room is locked, otherwise 0.
        /// </summary>
        public static void SendRoomLockInfo(Room room)
        {
            ByteBuffer buffer = room.Server.CreateBuffer();
            buffer.Writeu8(25);
            if (room.Locked)
                buffer.Writeu8(1);
            else
                buffer.Writeu8(0);
            room.Server.SendToRoom(buffer, room);
        }

        /// <summary>
        /// The player id and status byte are passed through unchanged to the whole room.
        /// </summary>
        public static void SendBusyStatus(Room room, int player, byte status)
        {
            ByteBuffer buffer = room.Server.CreateBuffer();
            buffer.Writeu8(29);
            buffer.Writes32(player);
            buffer.Writeu8(status);
            room.Server.SendToRoom(buffer, room);
        }
    }
}

/*
 * Decodes the TCP byte stream from each client of a room-based multiplayer game and carries out
 * the requests it contains. TcpPacketRead scans the client's ReadBuffer for a header byte. It
 * copies the bytes that follow into the client's MessageBuffer until a run of terminator bytes
 * closes the message, then calls TcpMessageRead with the message's length. TcpMessageRead reads
 * the message as a series of records, each starting with a sub-header byte that picks a handler.
 * Each handler checks the client's registration, room and leadership state, then reads its fields
 * and changes player, room or server state. Replies go either straight to the DataStream through
 * WriteBuffer or onto SendQueue, which TcpPacketSend drains in order.
 */
using System;
using System.Threading;
using System.Collections.Generic;

namespace Server
{
    /// <summary>
    /// Keeps no per-client state of its own. Everything a call needs lives on the TcpClientSocket
    /// passed in, including the terminator run counters and the message being built, so the same
    /// static methods serve every connection.
    /// </summary>
    public static class TcpPackets
    {
        /// <summary>
        /// Static, so there is one lock for the whole process. Joins from all clients are handled
        /// one at a time, which keeps the join handler's existence, password and capacity checks
        /// consistent with the AddMember or queueing that follows them.
        /// </summary>
        private static readonly object RoomJoinLock = new object();

        public static void TcpDisconnect(TcpClientSocket myClient)
        {

        }

        /// <summary>
        /// Sends queued buffers in the order they were enqueued until SendQueue is seen to be
        /// empty. The loop rechecks Count on every pass, so buffers that other threads add while it
        /// runs are also sent in the same call.
        /// </summary>
        public static void TcpPacketSend(TcpClientSocket myClient, TcpListenerSocket myServer)
        {
            while (myClient.SendQueue.Count > 0)
            {
                // TryDequeue can fail even after Count was positive, for example if another
                // consumer took the item. The loop then just checks Count again instead of sending
                // a buffer it does not have.
                if (myClient.SendQueue.TryDequeue(out ByteBuffer buffer))
                    buffer.SendTcp(myClient.DataStream);
            }
        }

        /// <summary>
        /// Turns the bytes received for this client into complete messages. Bytes are skipped one
        /// at a time until one equals the client's HeaderId. The bytes after it are copied into
        /// MessageBuffer until a terminator run closes the message, and TcpMessageRead then handles
        /// it. packetLimit ends the scan once ReadBuffer's BytePeek reaches it, even if unread
        /// bytes remain.
        /// </summary>
        public static void TcpPacketRead(TcpClientSocket myClient, TcpListenerSocket myServer, int packetLimit)
        {
            byte headerByte;

            // The first candidate header byte comes from StartRead; every later candidate is read
            // at the bottom of the outer loop.
            headerByte = myClient.ReadBuffer.StartRead();
            while (!myClient.ReadBuffer.EndOfBuffer() && myClient.ReadBuffer.BytePeek < packetLimit)
            {
                // Outside a message, any byte that is not HeaderId is passed over, so stray bytes
                // between messages are dropped rather than parsed.
                if (headerByte == myClient.HeaderId)
                {
                    // Only a registered client has its timeout counter cleared on seeing a header.
                    // An unregistered connection gets no timeout relief just for sending header
                    // bytes.
                    if (myClient.Declared)
                        myClient.TimeoutTicks = 0;
                    // Copies bytes until the message closes, MessageBuffer overflows, or
                    // ReadBuffer runs out.
                    while (!myClient.ReadBuffer.EndOfBuffer())
                    {
                        // The run counters are stored on the client, not in local variables. Each
                        // 7F raises TerminatorMarks. A zero raises TerminatorZeros only once at
                        // least two 7F have been seen. Any other byte, or a zero before two marks,
                        // clears both counters. For example, 41 7F 7F 00 leaves marks at 2 and
                        // zeros at 1, and a following 42 resets both to 0.
                        byte trailingByte = myClient.ReadBuffer.Readu8();
                        // Detect closing terminator
                        if (trailingByte == 0x7f)
                            myClient.TerminatorMarks += 1;
                        else if (trailingByte == 0x00 && myClient.TerminatorMarks >= 2)
                            myClient.TerminatorZeros += 1;
                        else
                        {
                            // Clearing both counters means 7F or zero bytes inside message data
                            // count toward a terminator only when they form one unbroken run.
                            myClient.TerminatorMarks = 0;
                            myClient.TerminatorZeros = 0;
                        }
                        // Message closed
                        if (myClient.TerminatorMarks >= 4 || myClient.TerminatorZeros >= 8)
                        {
                            // The byte that closes the message is not stored, so what is cut off is the
                            // three 7F before a fourth, or the 7F bytes and seven zeros before an eighth zero.
                            TcpMessageRead(myClient, myServer, myClient.MessageBuffer.GetPeek() - (myClient.TerminatorMarks >= 4 ? 3 : myClient.TerminatorMarks + 7));
                            // The counters are cleared only after the end position above has been
                            // computed, because that calculation reads TerminatorMarks. Worked
                            // case: for a message 05 followed by 7F 7F 7F 7F, the stored bytes are
                            // 05 7F 7F 7F, so the stored length minus 3 gives 1. For 05, 7F 7F and
                            // eight zeros, the stored bytes are 05, two 7F and seven zeros, ten in
                            // all, and 10 minus (2 + 7) gives 1.
                            myClient.TerminatorMarks = 0;
                            myClient.TerminatorZeros = 0;
                            // Leaves the copy loop after one message. The outer loop then reads
                            // the next byte as a new header candidate, so every message needs its
                            // own header byte in front of it.
                            break;
                        }
                        // Add trailing byte
                        else
                        {
                            // MessageBuffer reporting end of buffer means it has no room left for
                            // another byte.
                            if (!myClient.MessageBuffer.EndOfBuffer())
                                myClient.MessageBuffer.Writeu8(trailingByte);
                            else
                            {
                                // On overflow, the partial message is discarded instead of
                                // handled, and scanning resumes in the remaining input with the
                                // next header candidate.
                                Log.Warn($"Client {myClient.Id} reached message buffer overflow!");
                                myClient.MessageBuffer.Reset();
                                break;
                            }
                        }

                    }
                }
                // This guard keeps the read from going past the end. When ReadBuffer is used up,
                // the while condition ends the scan.
                if (!myClient.ReadBuffer.EndOfBuffer())
                    headerByte = myClient.ReadBuffer.Readu8();
            }

        }

        /// <summary>
        /// Interprets one assembled message. The message is a sequence of records, each starting
        /// with a sub-header byte whose handler reads its own fields from MessageBuffer. The loop
        /// stops at endPosition or as soon as a handler sets kickPlayer. kickPlayer on its own only
        /// ends parsing; the handlers that drop the client also clear Connected. MessageBuffer is
        /// reset at the end whatever the outcome.
        /// </summary>
        public static void TcpMessageRead(TcpClientSocket myClient, TcpListenerSocket myServer, int endPosition)
        {
            // Makes sure the overload reply goes out at most once per message, however many zero
            // sub-headers the message holds.
            bool announceBufferOverload = false;
            // Set when a record arrives in the wrong state or has malformed fields. Some handlers
            // also set it after success to make their record the last one read. The loop condition
            // checks it, so any remaining records in the message are dropped.
            bool kickPlayer = false;
            // Marks an unknown sub-header so that the raw message bytes can be logged after the
            // loop.
            bool weirdMessage = false;
            // Every read below advances this buffer's peek. Each handler must consume exactly its
            // own fields, or the next sub-header is read from the wrong offset.
            ByteBuffer buffer = myClient.MessageBuffer;
            // gServer is the client's Server object. The registration and duplicate-name code
            // reaches players through myServer.Server instead.
            Server gServer = myClient.Server;
            // The header byte was never stored in MessageBuffer, so offset 0 holds the first
            // sub-header.
            buffer.SetPeek(0);
            // If a handler reads past endPosition, the loop ends at the next check of this
            // condition.
            while (buffer.GetPeek() < endPosition && !kickPlayer)
            {
                byte subHeaderByte = buffer.Readu8();
                // Any sub-header other than 0 counts as activity, including heartbeats and unknown
                // bytes.
                if (subHeaderByte != 0)
                    myClient.InactivityTicks = 0;
                switch (subHeaderByte)
                {
                    // Disconnecting by will
                    case 254:
                        Log.Info($"Client {myClient.Id} is no longer connected");
                        // Clearing Connected does not stop this loop; later records in the same
                        // message are still processed.
                        myClient.Connected = false;
                        break;
                    // Abuse control
                    case 0:
                        if (announceBufferOverload) break;
                        // Written straight to the stream through WriteBuffer, bypassing SendQueue,
                        // so this reply can leave ahead of replies already queued for this client.
                        myClient.WriteBuffer.SetPeek(0);
                        myClient.WriteBuffer.Writeu8(0);
                        myClient.WriteBuffer.SendTcp(myClient.DataStream);
                        announceBufferOverload = true; // I noticed ignoring messages instead of disconnecting is sometimes enough
                        break;
                    // Chatting
                    case 1:
                        // Chat is accepted only after registration, because the Players lookup
                        // below needs the PlayerId that registration assigns.
                        if (!myClient.Declared) { kickPlayer = true; break; }
                        string chatMessage = buffer.ReadStr2();
                        // Newlines are removed before the emptiness check, so a message made only
                        // of newlines is dropped without a reply.
                        chatMessage = chatMessage.Replace("\n", "");
                        if (chatMessage.Length <= 0) break;
                        gServer.ChatMessage(gServer.Players[myClient.PlayerId], chatMessage);
                        break;
                    // Registering
                    case 2:
                        // A second registration from the same connection stops parsing instead of
                        // creating another player.
                        if (myClient.Declared) { kickPlayer = true; break; }
                        string sproutingVersion = "";
                        // The version string is a one-byte length followed by that many bytes,
                        // each turned into a char by its numeric value, so it holds at most 255
                        // characters.
                        int strLen = buffer.Readu8();
                        for (int i = 0; i < strLen; i++)
                            sproutingVersion += (char)buffer.Readu8();
                        // The version must equal an entry in SupportedVersions exactly.
                        if (!myClient.Server.SupportedVersions.Contains(sproutingVersion))
                        {
                            Log.Info($"Client {myClient.Id} has sent an incorrect version string {sproutingVersion} and will be disconnected");

                            myClient.WriteBuffer.SetPeek(0);
                            // Reply 254 is sent directly on the stream. The thread then sleeps for
                            // one second before Connected is cleared, which blocks this reading
                            // thread for that second.
                            myClient.WriteBuffer.Writeu8(254);
                            myClient.WriteBuffer.SendTcp(myClient.DataStream);
                            Thread.Sleep(1000);

                            myClient.Connected = false;
                            kickPlayer = true;
                            break;
                        }

                        string playerName = buffer.ReadStr2();
                        // The nickname must be 1 to MaxNickLength characters long, counted on the
                        // string that ReadStr2 returns.
                        if (playerName.Length == 0 || playerName.Length > myClient.Server.MaxNickLength)
                        {
                            myClient.BrokenMessage();
                            kickPlayer = true;
                            break;
                        }
                        // Uses C# string equality, which is exact and case-sensitive. For example,
                        // an existing "Ann" does not block a new "ann".
                        foreach (Player otherPlayer in myServer.Server.Players.Values)
                        {
                            if (otherPlayer.Nickname == playerName)
                            {
                                Log.Info($"Client {myClient.Id} tried to register a duplicate nickname will be disconnected");

                                myClient.WriteBuffer.SetPeek(0);
                                // The duplicate-name reply is the two bytes F8 01, sent directly
                                // and followed by the same one-second pause as the version reply.
                                myClient.WriteBuffer.Writeu8(0xf8);
                                myClient.WriteBuffer.Writeu8(0x01);
                                myClient.WriteBuffer.SendTcp(myClient.DataStream);
                                Thread.Sleep(1000);

                                myClient.Connected = false;
                                kickPlayer = true;
                                // This break only leaves the foreach. The kickPlayer check after
                                // the loop is what leaves the switch.
                                break;
                            }
                        }
                        // Needed because a break inside the foreach cannot exit the switch
                        // statement.
                        if (kickPlayer)
                            break;

                        // The Player is built before its character count is checked. If the check
                        // fails, the object is never added to Players.
                        Player newPlayer = new Player(myClient, playerName);
                        int playerCharNum = buffer.Readu8();
                        // Between one and MaxCharPerPlayer characters are allowed. For example,
                        // with a limit of 4, counts 1 to 4 pass, while 0 or 5 stop parsing.
                        if (playerCharNum == 0 || playerCharNum > myClient.Server.MaxCharPerPlayer)
                        {
                            myClient.BrokenMessage();
                            kickPlayer = true;
                            break;
                        }
                        for (int j = 0; j < playerCharNum; j++)
                        {
                            // Each character name uses the same one-byte length prefix and
                            // byte-to-char mapping as the version string.
                            int charNameLength = buffer.Readu8();
                            string tempChar = "";
                            for (int i = 0; i < charNameLength; i++)
                                tempChar += (char)buffer.Readu8();
                            newPlayer.Character.Add(tempChar);
                        }
                        // Other handlers can see the player only from here on, after every field
                        // has been read and checked.
                        myServer.Server.Players.Add(newPlayer.Id, newPlayer);
                        // Every later handler uses PlayerId to find this client's Player in
                        // gServer.Players.
                        myClient.PlayerId = newPlayer.Id;
                        Log.Info($"Client {myClient.Id} is now registered as {playerName} (player Id {newPlayer.Id})");

                        // Tell client all Sprouting tributes have been paid
                        Thread.Sleep(100);
                        // The registration reply is built in WriteBuffer and sent directly. It
                        // holds byte 2, the client Id as a length byte plus one byte per char, the
                        // server name, the player Id as s32, and a latency byte.
                        myClient.WriteBuffer.SetPeek(0);
                        myClient.WriteBuffer.Writeu8(2);

                        // Send clientId
                        myClient.WriteBuffer.Writeu8((byte)myClient.Id.Length);
                        // The length byte and each char are cast to byte, so only their low eight
                        // bits are sent. An Id of 300 chars would announce a length of 44.
                        for (int j = 0; j < myClient.Id.Length; j++)
                            myClient.WriteBuffer.Writeu8((byte)myClient.Id[j]);

                        // Server name and playerId
                        myClient.WriteBuffer.WriteStr2(gServer.Name);
                        myClient.WriteBuffer.Writes32(newPlayer.Id);
                        // Maps LatencyMode to 1, 2 or 3. For any other LMode value no byte is
                        // written, and the reply is one byte shorter.
                        switch (gServer.LatencyMode)
                        {
                            case LMode.Low:
                                myClient.WriteBuffer.Writeu8(1);
                                break;
                            case LMode.Medium:
                                myClient.WriteBuffer.Writeu8(2);
                                break;
                            case LMode.High:
                                myClient.WriteBuffer.Writeu8(3);
                                break;
                        }
                        myClient.WriteBuffer.SendTcp(myClient.DataStream);

                        // The welcome chat is sent before Declared becomes true.
                        if (gServer.WelcomeMessage != "") gServer.PlayerChatMessage(newPlayer, gServer.WelcomeMessage);

                        // Set last, so every handler that needs registration rejects records until
                        // the reply above has gone out. Records later in this same message are
                        // then accepted.
                        myClient.Declared = true;
                        break;
                    // General update
                    case 3:
                        if (!myClient.Declared) { kickPlayer = true; break; }
                        // Queued rather than sent directly, so these buffers go out the next time
                        // TcpPacketSend drains SendQueue. The player's Room is passed as it
                        // stands, which may be null.
                        foreach (var sameRoomBuffer in BufferGen.PlayersUpdate(gServer, 0x18, gServer.Players[myClient.PlayerId].Room))
                            myClient.SendQueue.Enqueue(sameRoomBuffer);
                        break;
                    // Room update
                    case 4:
                        if (!myClient.Declared) { kickPlayer = true; break; }
                        // The room list takes the same queued path as the player updates.
                        foreach (var roomsBuffer in BufferGen.RoomsUpdate(gServer, 0x18))
                            myClient.SendQueue.Enqueue(roomsBuffer);
                        break;
                    // Creating a new room
                    case 5:
                        if (!myClient.Declared) { kickPlayer = true; break; }
                        // When the room count has reached MaxRooms, reply FB 00 is queued and
                        // parsing stops.
                        if (gServer.RoomNumber() >= gServer.MaxRooms)
                        {
                            myClient.SendQueue.Enqueue(BufferGen.TwoBytes(gServer, 0xfb, 0));
                            kickPlayer = true;
                            break;
                        }
                        // tPlayer is declared in the shared switch scope, and every later case
                        // reuses it.
                        Player tPlayer = gServer.Players[myClient.PlayerId];
                        // A player already in a room, or waiting in a join queue, cannot create
                        // another room. A player who already leads their room gets that room's
                        // creation success message again; everyone else gets FB 01.
                        if (tPlayer.Room != null || tPlayer.JoinQueue != null)
                        {
                            if (tPlayer.Room != null && tPlayer.Room.Leader == tPlayer.Id)
                                myClient.SendQueue.Enqueue(BufferGen.RoomCreationSuccess(gServer, tPlayer, tPlayer.Room));
                            else
                                myClient.SendQueue.Enqueue(BufferGen.TwoBytes(gServer, 0xfb, 1));
                            kickPlayer = true;
                            break;
                        }
                        // The room name must be 1 to MaxRoomNameLength characters long.
                        string roomName = buffer.ReadStr2();
                        if (roomName.Length == 0 || roomName.Length > myClient.Server.MaxRoomNameLength)
                        {
                            myClient.BrokenMessage();
                            kickPlayer = true;
                            break;
                        }
                        // The byte is read only to keep the later fields aligned; its value is not
                        // used.
                        buffer.Readu8(); // open/closed
                        string roomPassword = buffer.ReadStr2();
                        // Only the upper bound is checked, so an empty password is accepted.
                        if (roomPassword.Length > myClient.Server.MaxRoomPasswordLength)
                        {
                            myClient.BrokenMessage();
                            kickPlayer = true;
                            break;
                        }
                        // The value is clamped to between 2 and Room.MAX_PLAYERS. A requested 0 or
                        // 1 becomes 2, and anything above MAX_PLAYERS becomes MAX_PLAYERS.
                        int roomMaxPlayers = buffer.Readu8();
                        if (roomMaxPlayers < 2)
                            roomMaxPlayers = 2;
                        if (roomMaxPlayers > Room.MAX_PLAYERS)
                            roomMaxPlayers = Room.MAX_PLAYERS;
                        Room newRoom = new Room(gServer, roomName, roomPassword, roomMaxPlayers, tPlayer);
                        // The player's Room is set before the room is published in Rooms.
                        tPlayer.Room = newRoom;
                        // Locking Rooms makes this insertion wait for any other code that holds
                        // the same lock.
                        lock (gServer.Rooms)
                            gServer.Rooms.Add(newRoom.Id, newRoom);
                        // The success reply is queued before SendState sends the room's state.
                        myClient.SendQueue.Enqueue(BufferGen.RoomCreationSuccess(gServer, tPlayer, newRoom));
                        RoomMessages.SendState(newRoom);
                        break;
                    // Joining an existing room
                    case 6:
                        if (!myClient.Declared) { kickPlayer = true; break; }
                        // The room id to join, read as s32.
                        int roomToJoinId = buffer.Reads32();
                        tPlayer = gServer.Players[myClient.PlayerId];
                        // A player already waiting in a join queue cannot ask to join another
                        // room.
                        if (tPlayer.JoinQueue != null)
                        {
                            kickPlayer = true;
                            break;
                        }
                        // Inside this lock, each break leaves the switch, and leaving the block
                        // releases the lock.
                        lock (RoomJoinLock)
                        {
                            // A missing room and a dead room both get the same FA 0A reply.
                            if (!gServer.Rooms.ContainsKey(roomToJoinId))
                            {
                                myClient.SendQueue.Enqueue(BufferGen.TwoBytes(gServer, 0xfa, 0x0a));
                                kickPlayer = true;
                                break;
                            }
                            if (gServer.Rooms[roomToJoinId].State == RoomState.Dead)
                            {
                                myClient.SendQueue.Enqueue(BufferGen.TwoBytes(gServer, 0xfa, 0x0a));
                                kickPlayer = true;
                                break;
                            }
                            // The password is read only after the room checks pass. When those
                            // checks fail, parsing stops anyway, so leaving it unread does no
                            // harm.
                            string msgPassword = buffer.ReadStr2();
                            // A room with an empty password admits anyone; otherwise the password
                            // must match exactly.
                            if (gServer.Rooms[roomToJoinId].Password != "" && gServer.Rooms[roomToJoinId].Password != msgPassword)
                            {
                                myClient.SendQueue.Enqueue(BufferGen.TwoBytes(gServer, 0xfa, 0x0e));
                                kickPlayer = true;
                                break;
                            }
                            // Compares the joiner's characters plus the leader's characters
                            // against MaxPlayers, whoever else is in the room. For example, with
                            // MaxPlayers 4, a leader with 2 characters and a joiner with 3 give 5,
                            // which is more than 4, so FA 16 is queued.
                            if (tPlayer.Character.Count + gServer.Rooms[roomToJoinId].Members[gServer.Rooms[roomToJoinId].Leader].Character.Count > gServer.Rooms[roomToJoinId].MaxPlayers)
                            {
                                myClient.SendQueue.Enqueue(BufferGen.TwoBytes(gServer, 0xfa, 0x16));
                                kickPlayer = true;
                                break;
                            }
                            // A room that is full, not in Lobby, or locked puts the player in its
                            // join queue instead of adding them.
                            if (gServer.Rooms[roomToJoinId].GamePlayerNum + tPlayer.Character.Count > gServer.Rooms[roomToJoinId].MaxPlayers || gServer.Rooms[roomToJoinId].State != RoomState.Lobby || gServer.Rooms[roomToJoinId].Locked)
                            {
                                bool joinQueueUpdate = false;
                                lock (Room.JoinQueueLock)
                                {
                                    // The same condition is checked again under JoinQueueLock. If
                                    // the room changed between the two checks so that none of it
                                    // holds, joinQueueUpdate stays false and the code falls
                                    // through to a direct join.
                                    if (gServer.Rooms[roomToJoinId].GamePlayerNum + tPlayer.Character.Count > gServer.Rooms[roomToJoinId].MaxPlayers || gServer.Rooms[roomToJoinId].State != RoomState.Lobby || gServer.Rooms[roomToJoinId].Locked)
                                    {
                                        // The queue entry and the player's JoinQueue reference are
                                        // set together inside the lock.
                                        gServer.Rooms[roomToJoinId].JoinQueue.Add(tPlayer.Id);
                                        tPlayer.JoinQueue = gServer.Rooms[roomToJoinId];
                                        joinQueueUpdate = true;
                                    }
                                }
                                if (joinQueueUpdate)
                                {
                                    // The reason is sent with 1A as two equal s16 values, taken
                                    // from the first check that holds: -4 for full, -3 for locked,
                                    // -1 for not in lobby. These checks run after the lock is
                                    // released, so they read the room's current state.
                                    if (gServer.Rooms[roomToJoinId].GamePlayerNum + tPlayer.Character.Count > gServer.Rooms[roomToJoinId].MaxPlayers)
                                        myClient.SendQueue.Enqueue(BufferGen.ByteTwoS16(gServer, 0x1a, -4, -4));
                                    else if (gServer.Rooms[roomToJoinId].Locked)
                                        myClient.SendQueue.Enqueue(BufferGen.ByteTwoS16(gServer, 0x1a, -3, -3));
                                    else if (gServer.Rooms[roomToJoinId].State != RoomState.Lobby)
                                        myClient.SendQueue.Enqueue(BufferGen.ByteTwoS16(gServer, 0x1a, -1, -1));
                                    // Parsing stops once the player is queued.
                                    kickPlayer = true;
                                    break;
                                }
                            }
                            // The 06 acknowledgement is queued before AddMember is called.
                            myClient.SendQueue.Enqueue(BufferGen.Byte(gServer, 0x06));
                            gServer.Rooms[roomToJoinId].AddMember(tPlayer);
                            // Both settings calls address the room through tPlayer.Room. They run
                            // while RoomJoinLock is still held.
                            RoomMessages.SendGameplaySettings(tPlayer.Room, -1, tPlayer.Id);
                            RoomMessages.SendStageSettings(tPlayer.Room, -1, tPlayer.Id);
                            tPlayer.Room.SendReady();
                        }
                        break;
                    // Leaving room
                    case 7:
                        if (!myClient.Declared) { kickPlayer = true; break; }
                        tPlayer = gServer.Players[myClient.PlayerId];
                        // Leaving while queued only removes the queue entry under JoinQueueLock
                        // and clears JoinQueue. No reply is sent, and the room membership path
                        // below is skipped.
                        if (tPlayer.JoinQueue != null)
                        {
                            lock (Room.JoinQueueLock)
                            {
                                tPlayer.JoinQueue.JoinQueue.Remove(tPlayer.Id);
                            }
                            tPlayer.JoinQueue = null;
                            break;
                        }
                        // A player who is neither queued nor in a room stops parsing.
                        if (tPlayer.Room == null)
                        {
                            kickPlayer = true;
                            break;
                        }
                        // The leave confirmation is queued after RemoveMember has run.
                        tPlayer.Room.RemoveMember(tPlayer.Id);
                        myClient.SendQueue.Enqueue(BufferGen.RoomLeaveSuccess(gServer));
                        break;

                    // Ready
                    case 8:
                        if (!myClient.Declared) { kickPlayer = true; break; }
                        tPlayer = gServer.Players[myClient.PlayerId];
                        if (tPlayer.Room == null)
                        {
                            kickPlayer = true;
                            break;
                        }
                        // The local index picks one of this player's characters; the second byte
                        // is the ready state.
                        int playerLocalId = buffer.Readu8();
                        byte readyState = buffer.Readu8();
                        RoomPlayer currentPlayer = tPlayer.Room.MatchPlayer(tPlayer.Id, playerLocalId);
                        // MatchPlayer pairs the player id with the local index. Null means the
                        // room has no such character, which stops parsing.
                        if (currentPlayer == null)
                        {
                            kickPlayer = true;
                            break;
                        }
                        // Any nonzero byte counts as ready; only zero counts as not ready.
                        if (readyState > 0)
                        {
                            currentPlayer.Ready = true;
                        }
                        else
                        {
                            currentPlayer.Ready = false;
                        }
                        // The room's ready state is sent after every change.
                        tPlayer.Room.SendReady();
                        break;
                    // Character Update
                    case 9:
                        if (!myClient.Declared) { kickPlayer = true; break; }
                        tPlayer = gServer.Players[myClient.PlayerId];
                        int newCharNum = buffer.Readu8();
                        // The count must be 1 to MaxCharPerPlayer. While in a room, it must also
                        // equal the current count, so names can change inside a room but the
                        // number cannot. For example, in a room with 2 characters, a message with
                        // 3 is rejected and one with 2 is accepted.
                        if (newCharNum == 0 || newCharNum > myClient.Server.MaxCharPerPlayer || (tPlayer.Room != null && tPlayer.Character.Count != newCharNum))
                        {
                            Log.Warn($"char prop: {newCharNum}, current: {tPlayer.Character.Count}");
                            myClient.BrokenMessage();
                            kickPlayer = true;
                            break;
                        }
                        // The character list is replaced as a whole rather than merged.
                        tPlayer.Character.Clear();
                        for (int j = 0; j < newCharNum; j++)
                        {
                            int charNameLength = buffer.Readu8();
                            string tempChar = "";
                            for (int i = 0; i < charNameLength; i++)
                                tempChar += (char)buffer.Readu8();
                            tPlayer.Character.Add(tempChar);
                        }
                        // Outside a room there is no member record to update.
                        if (tPlayer.Room == null)
                            break;
                        tPlayer.Room.UpdateMember(tPlayer.Id);
                        break;
                    // Game Start
                    case 10:
                        if (!myClient.Declared) { kickPlayer = true; break; }
                        tPlayer = gServer.Players[myClient.PlayerId];
                        // Only the room leader can start the game.
                        if (tPlayer.Room == null || tPlayer.Id != tPlayer.Room.Leader)
                        {
                            kickPlayer = true;
                            break;
                        }
                        tPlayer.Room.GameStart();
                        break;
                    // Game ready
                    case 11:
                        if (!myClient.Declared) { kickPlayer = true; break; }
                        tPlayer = gServer.Players[myClient.PlayerId];
                        if (tPlayer.Room == null)
                        {
                            kickPlayer = true;
                            break;
                        }
                        // Sets one flag per character, for local indices 0 to Character.Count - 1.
                        for (int j = 0; j < tPlayer.Character.Count; j++)
                        {
                            tPlayer.Room.MatchPlayer(tPlayer.Id, j).GameReady = true;
                            Log.Info3($"Room {tPlayer.Room.Id} - Player {tPlayer.Room.MatchPlayer(tPlayer.Id, j).Character} ready for match start");
                        }
                        Log.Info2($"Client {myClient.PlayerId} ({tPlayer.Nickname}) declared game start readiness! Winner {tPlayer.Winner}");
                        break;
                    // Send Updated Player Data
                    case 12:
                        if (!myClient.Declared) { kickPlayer = true; break; }
                        tPlayer = gServer.Players[myClient.PlayerId];
                        // Player updates are accepted only while the room is InGame.
                        if (tPlayer.Room == null || tPlayer.Room.State != RoomState.InGame)
                        {
                            kickPlayer = true;
                            break;
                        }
                        // The message holds numPackets frames, each with packetSize character
                        // records. For example, 2 and 3 give 6 records, and each frame sends its
                        // records to the characters with local indices 0, 1 and 2.
                        int numPackets = buffer.Readu8();
                        int packetSize = buffer.Readu8();
                        for (int packetId = 0; packetId < numPackets; packetId++)
                        {
                            for (int charId = 0; charId < packetSize; charId++)
                            {
                                // Record layout: sprite and frame as f32; x, y and z as s16; dir
                                // and flash as u8; then a count of special entries.
                                PlayerUpdate newPack = new PlayerUpdate();
                                newPack.sprite = buffer.Readf32();
                                newPack.frame = buffer.Readf32();
                                newPack.x = buffer.Reads16();
                                newPack.y = buffer.Reads16();
                                newPack.z = buffer.Reads16();
                                newPack.dir = buffer.Readu8();

                                newPack.flash = buffer.Readu8();

                                // Each special entry is stored as -1 followed by its values. The
                                // first s16 is always stored. For the next three, a -1 ends the
                                // entry and is read but not stored. If none of them is -1, a fifth
                                // s16 is read and discarded. For example, 5, 7, -1 stores -1, 5, 7
                                // and reads three values, while 1, 2, 3, 4, x stores -1, 1, 2, 3,
                                // 4 and reads five.
                                int numSpecial = buffer.Readu8();
                                for (int i = 0; i < numSpecial; i++)
                                {
                                    newPack.special.Add(-1);
                                    short subData = buffer.Reads16();
                                    newPack.special.Add(subData);
                                    subData = buffer.Reads16();
                                    if (subData == -1)
                                        continue;
                                    newPack.special.Add(subData);
                                    subData = buffer.Reads16();
                                    if (subData == -1)
                                        continue;
                                    newPack.special.Add(subData);
                                    subData = buffer.Reads16();
                                    if (subData == -1)
                                        continue;
                                    newPack.special.Add(subData);
                                    buffer.Reads16();
                                }
                                // Records for a local index with no matching character are still
                                // read from the buffer, then dropped.
                                tPlayer.Room.MatchPlayer(tPlayer.Id, charId)?.Update.Enqueue(newPack);
                            }
                        }
                        break;
                    // Send tile sync (playerId -> tile message queue)
                    case 13:
                        if (!myClient.Declared) { kickPlayer = true; break; }
                        tPlayer = gServer.Players[myClient.PlayerId];
                        if (tPlayer.Room == null || tPlayer.Room.State != RoomState.InGame)
                        {
                            kickPlayer = true;
                            break;
                        }
                        // A tile sync clears the GameReady flag of every character this player
                        // owns.
                        for (int i = 0; i < tPlayer.Character.Count; i++)
                        {
                            tPlayer.Room.MatchPlayer(tPlayer.Id, i).GameReady = false;
                        }
                        // Makes sure this player has a RoomSyncPack before its lists are used.
                        if (!tPlayer.Room.SyncPack.ContainsKey(tPlayer.Id))
                            while (!tPlayer.Room.SyncPack.TryAdd(tPlayer.Id, new RoomSyncPack())) { }
                        // Limits how many tile messages a player can have waiting. Once more than
                        // 64 are held, a new one stops parsing without being read. A count of
                        // exactly 64 still lets a 65th be added.
                        if (tPlayer.Room.SyncPack[tPlayer.Id].tile.Count > 64)
                        {
                            kickPlayer = true;
                            break;
                        }
                        RoomSyncPack.TileRowMessage msg = new RoomSyncPack.TileRowMessage();
                        try
                        {
                            // Each row is y as u8 and a tile count as u8, then tiles of 15 bytes
                            // each: x u8, kind0 s16, dir0 s8, param0 f32, kind1 s16, dir1 s8,
                            // param1 f32.
                            int rowNum = buffer.Readu8();
                            for (int i = 0; i < rowNum; i++)
                            {
                                RoomSyncPack.TileRow row = new RoomSyncPack.TileRow();
                                row.y = buffer.Readu8();
                                int gridNum = buffer.Readu8();
                                for (int j = 0; j < gridNum; j++)
                                {
                                    RoomSyncPack.Tile tile = new RoomSyncPack.Tile();
                                    tile.x = buffer.Readu8();
                                    tile.kind0 = buffer.Reads16();
                                    tile.dir0 = buffer.Reads8();
                                    tile.param0 = buffer.Readf32();
                                    tile.kind1 = buffer.Reads16();
                                    tile.dir1 = buffer.Reads8();
                                    tile.param1 = buffer.Readf32();
                                    row.tile.Add(tile);
                                }
                                msg.list.Add(row);
                            }
                            // The message is added only after every row has parsed, so one that
                            // throws part way is logged and never added.
                            tPlayer.Room.SyncPack[tPlayer.Id].tile.Add(msg);
                        }
                        catch (Exception e)
                        {
                            // The exception is logged and parsing continues from wherever reading
                            // stopped; kickPlayer is not set.
                            Log.Warn($"Warning: One of the players failed to deliver a proper tile sync message. {e.ToString()}");
                        }
                        break;

                    // Update player position data
                    case 14:
                        if (!myClient.Declared) { kickPlayer = true; break; }
                        tPlayer = gServer.Players[myClient.PlayerId];
                        if (tPlayer.Room == null || tPlayer.Room.State != RoomState.InGame)
                        {
                            kickPlayer = true;
                            break;
                        }
                        // Same step as in the tile sync: this player gets a RoomSyncPack if it has
                        // none.
                        if (!tPlayer.Room.SyncPack.ContainsKey(tPlayer.Id))
                            while (!tPlayer.Room.SyncPack.TryAdd(tPlayer.Id, new RoomSyncPack())) { }
                        int pNum = buffer.Readu8();
                        // Each message replaces the position list, so only the latest set is kept.
                        // Each entry is three bytes: player, gx and gy.
                        tPlayer.Room.SyncPack[tPlayer.Id].playerPos.Clear();
                        for (int i = 0; i < pNum; i++)
                        {
                            RoomSyncPack.PlayerPosition position = new RoomSyncPack.PlayerPosition();
                            position.player = buffer.Readu8();
                            position.gx = buffer.Readu8();
                            position.gy = buffer.Readu8();
                            tPlayer.Room.SyncPack[tPlayer.Id].playerPos.Add(position);
                        }
                        break;
                    // Winner!
                    case 15:
                        if (!myClient.Declared) { kickPlayer = true; break; }
                        tPlayer = gServer.Players[myClient.PlayerId];
                        if (tPlayer.Room == null || tPlayer.Room.State != RoomState.InGame)
                        {
                            kickPlayer = true;
                            break;
                        }
                        sbyte winner = buffer.Reads8();
                        // When Reads8Safety rejects the winner value, parsing stops and nothing is
                        // recorded.
                        if (!buffer.Reads8Safety(winner))
                        {
                            kickPlayer = true;
                            break;
                        }
                        tPlayer.Winner = winner;
                        byte forWholeRoom = buffer.Readu8();
                        // Only the leader can apply the result to every member, and only when the
                        // second byte is nonzero. Otherwise only the sender's Winner changes.
                        if (tPlayer.Room.Leader == tPlayer.Id && forWholeRoom > 0)
                        {
                            foreach (Player member in tPlayer.Room.Members.Values)
                            {
                                member.Winner = tPlayer.Winner;
                            }
                        }
                        // UpdateMe is set whether or not the result was copied to the whole room.
                        tPlayer.Room.UpdateMe = true;
                        Log.Info2($"Client {myClient.PlayerId} ({tPlayer.Nickname}) declared match finish! Winner {tPlayer.Winner}");
                        // The finish record always ends the message.
                        kickPlayer = true;
                        break;
                    // Receive game setting
                    case 18:
                        if (!myClient.Declared) { kickPlayer = true; break; }
                        tPlayer = gServer.Players[myClient.PlayerId];
                        // Gameplay settings are accepted only from the leader while the room is in
                        // Lobby.
                        if (tPlayer.Room == null || tPlayer.Room.State != RoomState.Lobby || tPlayer.Id != tPlayer.Room.Leader)
                        {
                            kickPlayer = true;
                            break;
                        }
                        tPlayer.Room.Settings.standardWide = buffer.Readu8();
                        tPlayer.Room.Settings.teamMatch = buffer.Readu8();
                        tPlayer.Room.Settings.ruleset = buffer.Readu8();
                        // The array's length sets the wire length, one f32 per element. For
                        // example, 8 elements take 32 bytes after the three single-byte fields.
                        for (int i = 0; i < tPlayer.Room.Settings.gameplaySetting.Length; ++i)
                        {
                            tPlayer.Room.Settings.gameplaySetting[i] = buffer.Readf32();
                        }
                        // The leader's id and -1 are passed here, the reverse of the argument
                        // order used after a join.
                        RoomMessages.SendGameplaySettings(tPlayer.Room, tPlayer.Id, -1);
                        break;
                    // Receive match settings
                    case 19:
                        if (!myClient.Declared) { kickPlayer = true; break; }
                        tPlayer = gServer.Players[myClient.PlayerId];
                        // Stage settings are accepted from the leader in either Lobby or
                        // MatchIntermission.
                        if (tPlayer.Room == null || (tPlayer.Room.State != RoomState.Lobby && tPlayer.Room.State != RoomState.MatchIntermission) || tPlayer.Id != tPlayer.Room.Leader)
                        {
                            kickPlayer = true;
                            break;
                        }
                        // Strings are read with ReadStr3 and a 32 argument. The lengths of the
                        // Settings arrays decide how many item, louie and music fields follow.
                        tPlayer.Room.Settings.stage = buffer.ReadStr3(32);
                        tPlayer.Room.Settings.stageRoom = buffer.Reads32();
                        for (int i = 0; i < tPlayer.Room.Settings.item.Length; ++i)
                        {
                            tPlayer.Room.Settings.item[i] = buffer.Readu8();
                        }
                        tPlayer.Room.Settings.louieMin = buffer.Readu8();
                        tPlayer.Room.Settings.louieMax = buffer.Readu8();
                        for (int i = 0; i < tPlayer.Room.Settings.louie.Length; ++i)
                        {
                            tPlayer.Room.Settings.louie[i] = buffer.Reads8();
                        }
                        for (int i = 0; i < tPlayer.Room.Settings.music.Length; ++i)
                        {
                            tPlayer.Room.Settings.music[i] = buffer.ReadStr3(32);
                        }
                        // Ready flags are reset because the stage changed. The ready message then
                        // matches the room's current phase: SendReady in Lobby,
                        // SendIntermissionReady otherwise.
                        tPlayer.Room.ResetReady();
                        RoomMessages.SendStageSettings(tPlayer.Room, tPlayer.Id, -1);
                        if (tPlayer.Room.State == RoomState.Lobby)
                            tPlayer.Room.SendReady();
                        else
                            tPlayer.Room.SendIntermissionReady();
                        break;
                    // Receive match handicaps
                    case 20:
                        if (!myClient.Declared) { kickPlayer = true; break; }
                        tPlayer = gServer.Players[myClient.PlayerId];
                        // Handicaps are accepted from the leader in any state except InGame.
                        if (tPlayer.Room == null || tPlayer.Room.State == RoomState.InGame || tPlayer.Id != tPlayer.Room.Leader)
                        {
                            kickPlayer = true;
                            break;
                        }
                        // The echo starts with sub-header 20 and the entry count. Each entry then
                        // takes 13 bytes: index, team, louie, heart, bomb, fire, speed and six
                        // item bytes. The two probability arrays follow.
                        ByteBuffer packetForOthers = gServer.CreateBuffer();
                        packetForOthers.Writeu8(20);
                        byte handicapNum = buffer.Readu8();
                        packetForOthers.Writeu8(handicapNum);
                        // Reused for every entry; all six bytes are overwritten before each use.
                        byte[] itemId = new byte[6];
                        for (int i = 0; i < handicapNum; ++i)
                        {
                            byte index = buffer.Readu8();
                            sbyte team = buffer.Reads8();
                            sbyte louie = buffer.Reads8();
                            // Heart is clamped to 0..9, and bomb, fire and speed to -9..9. For
                            // example, heart -2 becomes 0, bomb 15 becomes 9 and speed -12 becomes
                            // -9. Team and louie pass through unchanged.
                            sbyte heart = Math.Max(Math.Min(buffer.Reads8(), (sbyte)9), (sbyte)0);
                            sbyte bomb = Math.Max(Math.Min(buffer.Reads8(), (sbyte)9), (sbyte)-9);
                            sbyte fire = Math.Max(Math.Min(buffer.Reads8(), (sbyte)9), (sbyte)-9);
                            sbyte speed = Math.Max(Math.Min(buffer.Reads8(), (sbyte)9), (sbyte)-9);
                            // The echo carries the clamped values, so other members receive what
                            // is stored.
                            packetForOthers.Writeu8(index);
                            packetForOthers.Writes8(team);
                            packetForOthers.Writes8(louie);
                            packetForOthers.Writes8(heart);
                            packetForOthers.Writes8(bomb);
                            packetForOthers.Writes8(fire);
                            packetForOthers.Writes8(speed);
                            for (int j = 0; j < itemId.Length; ++j)
                            {
                                itemId[j] = buffer.Readu8();
                                packetForOthers.Writeu8(itemId[j]);
                            }
                            // Entries for an index outside Players, or for an empty slot, are
                            // still forwarded but not stored.
                            if (index < tPlayer.Room.Players.Length && tPlayer.Room.Players[index] != null)
                            {
                                tPlayer.Room.Players[index].Team = team;
                                tPlayer.Room.Players[index].HandicapLouie = louie;
                                tPlayer.Room.Players[index].HandicapHeart = heart;
                                tPlayer.Room.Players[index].HandicapBomb = bomb;
                                tPlayer.Room.Players[index].HandicapFire = fire;
                                tPlayer.Room.Players[index].HandicapSpeed = speed;
                                for (int j = 0; j < itemId.Length; ++j)
                                {
                                    tPlayer.Room.Players[index].HandicapItem[j] = itemId[j];
                                    if (itemId[j] > 0)
                                    {
                                        Log.Info($"Sent handicap item {itemId[j]}");
                                    }
                                }
                            }
                        }
                        // Both probability arrays are read and echoed, one byte per element; their
                        // lengths come from Settings.
                        for (int i = 0; i < tPlayer.Room.Settings.ranHandicapProbability.Length; ++i)
                        {
                            tPlayer.Room.Settings.ranHandicapProbability[i] = buffer.Readu8();
                            packetForOthers.Writeu8(tPlayer.Room.Settings.ranHandicapProbability[i]);
                        }
                        for (int i = 0; i < tPlayer.Room.Settings.ranLouieProbability.Length; ++i)
                        {
                            tPlayer.Room.Settings.ranLouieProbability[i] = buffer.Readu8();
                            packetForOthers.Writeu8(tPlayer.Room.Settings.ranLouieProbability[i]);
                        }
                        // Ready flags are reset, then the echo goes to SendToRoomEx together with
                        // the leader's id.
                        tPlayer.Room.ResetReady();
                        gServer.SendToRoomEx(packetForOthers, tPlayer.Room, tPlayer.Id);
                        break;
                    // Kick Player
                    case 21:
                        if (!myClient.Declared) { kickPlayer = true; break; }
                        tPlayer = gServer.Players[myClient.PlayerId];
                        if (tPlayer.Room == null || tPlayer.Id != tPlayer.Room.Leader)
                        {
                            kickPlayer = true;
                            break;
                        }
                        int kickId = buffer.Reads32();
                        // An id that is not a member is ignored, and parsing continues.
                        if (!tPlayer.Room.Members.ContainsKey(kickId))
                            break;
                        tPlayer.Room.RemoveMember(kickId, true);
                        break;
                    // Request Rematch or End
                    case 22:
                        if (!myClient.Declared) { kickPlayer = true; break; }
                        tPlayer = gServer.Players[myClient.PlayerId];
                        // Intermission readiness is accepted only in MatchIntermission.
                        if (tPlayer.Room == null || tPlayer.Room.State != RoomState.MatchIntermission)
                        {
                            kickPlayer = true;
                            break;
                        }
                        byte readyIndex = buffer.Readu8();
                        byte state = buffer.Readu8();
                        // Same index-to-character match as the lobby ready record; any nonzero
                        // state byte counts as ready.
                        currentPlayer = tPlayer.Room.MatchPlayer(tPlayer.Id, readyIndex);
                        if (currentPlayer == null)
                        {
                            kickPlayer = true;
                            break;
                        }
                        if (state > 0)
                            currentPlayer.IntermissionReady = true;
                        else
                            currentPlayer.IntermissionReady = false;
                        tPlayer.Room.SendIntermissionReady();
                        // This record always ends the message.
                        kickPlayer = true;
                        break;
                    // Lobby and start timer
                    case 23:
                        if (!myClient.Declared) { kickPlayer = true; break; }
                        tPlayer = gServer.Players[myClient.PlayerId];
                        if (tPlayer.Room == null || tPlayer.Id != tPlayer.Room.Leader)
                        {
                            kickPlayer = true;
                            break;
                        }
                        // Reads the leader's first character's IntermissionWinner. A negative
                        // value restarts play with GameStart; any other value returns the room to
                        // Lobby.
                        if (tPlayer.Room.MatchPlayer(tPlayer.Id, 0).IntermissionWinner < 0)
                        {
                            tPlayer.Room.GameStart();
                        }
                        else
                        {
                            tPlayer.Room.SwitchState(RoomState.Lobby);
                        }
                        // Both branches end the message.
                        kickPlayer = true;
                        break;
                    // Escape to lobby
                    case 24:
                        if (!myClient.Declared) { kickPlayer = true; break; }
                        tPlayer = gServer.Players[myClient.PlayerId];
                        // Escape needs the leader, and a room that is not already in Lobby.
                        if (tPlayer.Room == null || tPlayer.Id != tPlayer.Room.Leader || tPlayer.Room.State == RoomState.Lobby)
                        {
                            kickPlayer = true;
                            break;
                        }
                        // Four fixed signed bytes must follow in this order. The ||
                        // short-circuits, so reading stops at the first mismatch and only the
                        // bytes up to it are consumed.
                        if (buffer.Reads8() != -1 || buffer.Reads8() != 8 || buffer.Reads8() != 122 || buffer.Reads8() != 8)
                        {
                            kickPlayer = true;
                            break;

                        }
                        // During a game, only the flags are set. In any other state, the return to
                        // lobby is sent and the state is switched at once.
                        if (tPlayer.Room.State == RoomState.InGame)
                        {
                            tPlayer.Room.ReturnToLobby = true;
                            tPlayer.Room.UpdateMe = true;
                        }
                        else
                        {
                            RoomMessages.SendReturnToLobby(tPlayer.Room);
                            tPlayer.Room.SwitchState(RoomState.Lobby);
                        }
                        break;
                    // Lock Room
                    case 25:
                        if (!myClient.Declared) { kickPlayer = true; break; }
                        tPlayer = gServer.Players[myClient.PlayerId];
                        if (tPlayer.Room == null || tPlayer.Id != tPlayer.Room.Leader)
                        {
                            kickPlayer = true;
                            break;
                        }
                        byte lockState = buffer.Readu8();
                        // A value from 1 to 64 locks the room. Zero unlocks it and calls
                        // AllowInNewPlayers. Above 64 unlocks it without that call. For example,
                        // 10 locks and 200 unlocks without admitting anyone. Every branch ends
                        // with SendRoomLockInfo.
                        if (lockState > 64)
                        {
                            tPlayer.Room.Locked = false;
                            RoomMessages.SendRoomLockInfo(tPlayer.Room);
                        }
                        else if (lockState > 0)
                        {
                            tPlayer.Room.Locked = true;
                            RoomMessages.SendRoomLockInfo(tPlayer.Room);
                        }
                        else
                        {
                            tPlayer.Room.Locked = false;
                            tPlayer.Room.AllowInNewPlayers();
                            RoomMessages.SendRoomLockInfo(tPlayer.Room);
                        }
                        break;
                    // Queue number request
                    case 26:
                        if (!myClient.Declared) { kickPlayer = true; break; }
                        tPlayer = gServer.Players[myClient.PlayerId];
                        // Only a player outside a room can ask for their queue position.
                        if (tPlayer.Room != null)
                        {
                            kickPlayer = true;
                            break;
                        }
                        int queriedRoomId = buffer.Reads32();
                        // If the room exists, it must be the one the player is queued for. This
                        // also rejects a player whose JoinQueue is null.
                        if (gServer.Rooms.ContainsKey(queriedRoomId) && gServer.Rooms[queriedRoomId] != tPlayer.JoinQueue)
                        {
                            kickPlayer = true;
                            break;
                        }
                        // A missing room gets 1A with -2, -2.
                        if (!gServer.Rooms.ContainsKey(queriedRoomId))
                        {
                            myClient.SendQueue.Enqueue(BufferGen.ByteTwoS16(gServer, 0x1a, -2, -2));
                            kickPlayer = true;
                            break;
                        }
                        int trueQueuePos = -1;
                        int trueQueuePlayers = -1;
                        // The position and the total are computed under JoinQueueLock, so the
                        // queue cannot change while they are read.
                        lock (Room.JoinQueueLock)
                        {
                            trueQueuePlayers = 0;
                            trueQueuePos = -1;
                            for (int i = 0; i < gServer.Rooms[queriedRoomId].JoinQueue.Count; i++)
                            {
                                if (gServer.Rooms[queriedRoomId].JoinQueue[i] == tPlayer.Id)
                                {
                                    trueQueuePos = i;
                                    break;
                                }
                            }
                            // Together, the two loops add up the Character.Count of every queued
                            // player, those before the asker and those from the asker's position
                            // onward.
                            if (trueQueuePos >= 0)
                            {
                                for (int i = 0; i < trueQueuePos; i++)
                                {
                                    trueQueuePlayers += gServer.Players[gServer.Rooms[queriedRoomId].JoinQueue[i]].Character.Count;
                                }
                                for (int i = trueQueuePos; i < gServer.Rooms[queriedRoomId].JoinQueue.Count; i++)
                                {
                                    trueQueuePlayers += gServer.Players[gServer.Rooms[queriedRoomId].JoinQueue[i]].Character.Count;
                                }
                            }
                        }
                        // A player not found in the queue gets no reply.
                        if (trueQueuePos < 0)
                            break;
                        // The position is sent 1-based, so index 2 becomes 3. The second value is
                        // the character total; for example, players with 2, 1 and 3 characters
                        // give 6.
                        trueQueuePos += 1;
                        myClient.SendQueue.Enqueue(BufferGen.ByteTwoS16(gServer, 0x1a, (short)trueQueuePos, (short)trueQueuePlayers));
                        break;
                    // All client ready
                    case 27:
                        if (!myClient.Declared) { kickPlayer = true; break; }
                        tPlayer = gServer.Players[myClient.PlayerId];
                        if (tPlayer.Room == null || tPlayer.Room.State != RoomState.InGame)
                        {
                            kickPlayer = true;
                            break;
                        }
                        // Sends a 1B byte through SendToRoomEx with the sender's id.
                        gServer.SendToRoomEx(BufferGen.Byte(gServer, 0x1b), tPlayer.Room, tPlayer.Id);
                        break;
                    // Start game request
                    case 28:
                        if (!myClient.Declared) { kickPlayer = true; break; }
                        tPlayer = gServer.Players[myClient.PlayerId];
                        if (tPlayer.Room == null || tPlayer.Id != tPlayer.Room.Leader || (tPlayer.Room.State != RoomState.Lobby && tPlayer.Room.State != RoomState.MatchIntermission))
                        {
                            kickPlayer = true;
                            break;
                        }
                        // The byte after the sub-header is read inline and sent after 1C through
                        // SendToRoomEx with the sender's id.
                        gServer.SendToRoomEx(BufferGen.TwoBytes(gServer, 0x1c, buffer.Readu8()), tPlayer.Room, tPlayer.Id);
                        break;
                    // Busy status
                    case 29:
                        if (!myClient.Declared) { kickPlayer = true; break; }
                        tPlayer = gServer.Players[myClient.PlayerId];
                        if (tPlayer.Room == null)
                        {
                            kickPlayer = true;
                            break;
                        }
                        // The busy byte is passed to the room as received.
                        RoomMessages.SendBusyStatus(tPlayer.Room, tPlayer.Id, buffer.Readu8());
                        break;
                    // Game Leader passing
                    case 31:
                        if (!myClient.Declared) { kickPlayer = true; break; }
                        tPlayer = gServer.Players[myClient.PlayerId];
                        if (tPlayer.Room == null || tPlayer.Id != tPlayer.Room.Leader)
                        {
                            kickPlayer = true;
                            break;
                        }
                        int newLeaderId = buffer.Reads32();
                        // An id that is not a member is ignored, and parsing continues.
                        if (!tPlayer.Room.Members.ContainsKey(newLeaderId))
                            break;
                        // Leader and Superleader are both set to the new id, and the change is
                        // sent to the room through SendToRoom.
                        tPlayer.Room.Leader = newLeaderId;
                        tPlayer.Room.Superleader = newLeaderId;
                        gServer.SendToRoom(BufferGen.ByteAndS32(gServer, 0x1f, newLeaderId), tPlayer.Room);
                        break;
                    // Illegal glitch report
                    case 32:
                        if (!myClient.Declared) { kickPlayer = true; break; }
                        tPlayer = gServer.Players[myClient.PlayerId];
                        if (tPlayer.Room == null)
                        {
                            kickPlayer = true;
                            break;
                        }
                        // Same four fixed signed bytes as the escape record, with the same
                        // short-circuit reading.
                        if (buffer.Reads8() != -1 || buffer.Reads8() != 8 || buffer.Reads8() != 122 || buffer.Reads8() != 8)
                        {
                            kickPlayer = true;
                            break;
                        }
                        // The infraction count is read as a single byte.
                        int infractionNum = buffer.Readu8();
                        if (infractionNum > 512)
                        {
                            kickPlayer = true;
                            break;
                        }
                        if (tPlayer.Room.State != RoomState.InGame)
                            break;
                        for (int i = 0; i < infractionNum; i++)
                        {
                            int infractingPlayer = buffer.Readu8();
                            int reportingPlayer = buffer.Readu8();
                            int category = buffer.Readu8();
                            // Each entry is three bytes: infracting player, reporting player and
                            // category. A category outside 1..5 breaks out of the for loop, and
                            // kickPlayer then ends the message.
                            if (category < 1 || category > 5)
                            {
                                kickPlayer = true;
                                break;
                            }
                            tPlayer.Room.IllegalReport(tPlayer.Id, infractingPlayer, reportingPlayer, category);
                        }
                        break;
                    // Close Room
                    case 253:
                        if (!myClient.Declared) { kickPlayer = true; break; }
                        tPlayer = gServer.Players[myClient.PlayerId];
                        if (tPlayer.Room == null || tPlayer.Id != tPlayer.Room.Leader)
                        {
                            kickPlayer = true;
                            break;
                        }
                        // Only the leader can close the room.
                        tPlayer.Room.Close();
                        break;
                    // Heartbeat
                    case 0x7f:
                    // Heartbeat bytes 7F and FF carry no fields, but as nonzero sub-headers they
                    // still reset InactivityTicks above.
                    case 0xff:
                        break;
                    // Weird ass message
                    default:
                        // An unknown sub-header stops parsing, since its fields cannot be skipped,
                        // and triggers the raw dump below.
                        kickPlayer = true;
                        weirdMessage = true;
                        break;
                }
            }
            if (weirdMessage)
            {
                // The dump lists every byte from offset 0 to endPosition in decimal, separated by
                // commas, whatever offset parsing had reached.
                string breakdown = $"Weird packet from client {myClient.Id}: ";
                buffer.SetPeek(0);
                while (buffer.GetPeek() < endPosition)
                {
                    byte messageByte = buffer.Readu8();
                    breakdown += $"{messageByte},";
                }
                Log.Warn(breakdown);
            }
            // MessageBuffer is reset after every message, including stopped and unknown ones,
            // before TcpPacketRead writes the next message into it.
            buffer.Reset();
        }
    }
}

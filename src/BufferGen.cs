/*
 * Builds outgoing ByteBuffers for the server: small fixed-shape messages made of a tag byte plus a
 * few numbers, and chunked lists of players and rooms. Every buffer comes from server.CreateBuffer
 * and is filled with ByteBuffer write calls in the exact order the receiver reads them, so
 * reordering any write changes the wire format. The list builders sort their items by name and
 * split them into chunks of a size the caller gives. They return one buffer per chunk, and each
 * buffer carries its chunk number, the total chunk count and its own item count so the receiver
 * can rebuild the list.
 */
using System;
using System.Collections.Generic;
 
namespace Server
{
    public static class BufferGen
    {
        // Returns a ByteBuffer consisting of the given byte content followed by the given int content.
        public static ByteBuffer ByteAndS32(Server server, byte m, int s)
        {
            ByteBuffer newBuffer = server.CreateBuffer();

            newBuffer.Writeu8(m);
            newBuffer.Writes32(s);

            return newBuffer;
        }

        // Returns a ByteBuffer consisting of the given byte content.
        public static ByteBuffer Byte(Server server, byte content)
        {
            ByteBuffer newBuffer = server.CreateBuffer();

            newBuffer.Writeu8(content);

            return newBuffer;
        }

        // Returns a ByteBuffer consisting of the two given byte contents.
        public static ByteBuffer TwoBytes(Server server, byte a, byte b)
        {
            ByteBuffer newBuffer = server.CreateBuffer();

            newBuffer.Writeu8(a);
            newBuffer.Writeu8(b);

            return newBuffer;
        }

        /// <summary>
        /// Writes the byte, then the two 16-bit values, in that order.
        /// </summary>
        public static ByteBuffer ByteTwoS16(Server server, byte m, short a, short b)
        {
            ByteBuffer newBuffer = server.CreateBuffer();

            newBuffer.Writeu8(m);
            newBuffer.Writes16(a);
            newBuffer.Writes16(b);

            return newBuffer;
        }

        /// <summary>
        /// Lists the players whose Room is the given room, sorted by nickname, as message 3 chunks
        /// of at most PlayersPerChunk entries.
        /// </summary>
        public static List<ByteBuffer> PlayersUpdate(Server server, int PlayersPerChunk, Room room)
        {
            List<ByteBuffer> result = new List<ByteBuffer>();
            List<Player> sortedPlayers = new List<Player>();

            foreach (Player player in server.Players.Values)
            {
                if (player.Room == room)
                {
                    sortedPlayers.Add(player);
                }
            }

            sortedPlayers.Sort(delegate (Player a, Player b)
            {
                return a.Nickname.CompareTo(b.Nickname);
            });

            // Rounds up so a partial last chunk still gets a buffer: 7 players at 3 per chunk
            // gives Ceiling(7/3) = 3 chunks. With no matching players this is 0 and an empty list
            // is returned, unlike RoomsUpdate.
            byte TotalNumChunks = (byte)Math.Ceiling((double)sortedPlayers.Count / PlayersPerChunk);

            if (TotalNumChunks >= 256)
            {
                Log.Warn("The number of players not in a room divided by players per chunk exceeds 255");
            }

            // Index of the first player in the current chunk; it advances by PlayersPerChunk after
            // each chunk.
            int chunkStart = 0;
            for (byte currentChunkNum = 0; currentChunkNum < TotalNumChunks; currentChunkNum++)
            {
                ByteBuffer newBuffer = server.CreateBuffer();

                // Chunk header: tag 3, then the total chunk count written twice (the second time
                // through Writes8PlusSafety), then the chunk size, then this chunk's number.
                newBuffer.Writeu8(3);
                newBuffer.Writeu8(TotalNumChunks);
                newBuffer.Writes8PlusSafety((sbyte)TotalNumChunks);
                newBuffer.Writeu8((byte)PlayersPerChunk);
                newBuffer.Writeu8(currentChunkNum);

                // The last chunk may be short: with 7 players at 3 per chunk, the third chunk
                // starts at 6 and 6 + 3 > 7, so its count is 7 - 6 = 1.
                if (chunkStart + PlayersPerChunk > sortedPlayers.Count)
                {
                    newBuffer.Writeu8((byte)(sortedPlayers.Count - chunkStart));
                }
                else
                {
                    newBuffer.Writeu8((byte)PlayersPerChunk);
                }

                // Each entry is the player's 32-bit Id followed by the nickname; Math.Min stops
                // the loop at the end of the list for a short last chunk.
                for (int k = chunkStart; k < Math.Min(sortedPlayers.Count, chunkStart + PlayersPerChunk); k++)
                {
                    newBuffer.Writes32(sortedPlayers[k].Id);
                    newBuffer.WriteStr2(sortedPlayers[k].Nickname);
                }
                result.Add(newBuffer);
                chunkStart += PlayersPerChunk;
            }

            return result;
        }

        /// <summary>
        /// Lists every room on the server, sorted by name, as message 4 chunks of at most
        /// RoomsPerChunk entries.
        /// </summary>
        public static List<ByteBuffer> RoomsUpdate(Server server, int RoomsPerChunk)
        {
            List<ByteBuffer> result = new List<ByteBuffer>();
            List<Room> sortedRooms = new List<Room>(server.Rooms.Values);

            sortedRooms.Sort(delegate (Room a, Room b)
            {
                return a.Name.CompareTo(b.Name);
            });

            // Math.Max forces at least one chunk, so with no rooms the receiver still gets one
            // buffer whose item count is 0.
            byte TotalNumChunks = (byte)Math.Max(1.0, Math.Ceiling((double)sortedRooms.Count / RoomsPerChunk));
            if (TotalNumChunks >= 256)
            {
                Log.Warn("The number of rooms divided by rooms per chunk exceeds 255");
            }

            int chunkStart = 0;
            for (byte currentChunkNum = 0; currentChunkNum < TotalNumChunks; currentChunkNum++)
            {
                ByteBuffer newBuffer = server.CreateBuffer();

                newBuffer.Writeu8(4);
                newBuffer.Writeu8(TotalNumChunks);
                newBuffer.Writeu8((byte)RoomsPerChunk);
                newBuffer.Writeu8(currentChunkNum);

                // Same short-last-chunk rule as PlayersUpdate: 5 rooms at 2 per chunk give counts
                // of 2, 2 and 1.
                if (chunkStart + RoomsPerChunk > sortedRooms.Count)
                {
                    newBuffer.Writeu8((byte)(sortedRooms.Count - chunkStart));
                }
                else
                {
                    newBuffer.Writeu8((byte)RoomsPerChunk);
                }

                for (int j = chunkStart; j < Math.Min(sortedRooms.Count, chunkStart + RoomsPerChunk); j++)
                {
                    // Entry layout: Id, name, creator, joinable flag, type, ruleset, password
                    // flag, current player count and maximum player count.
                    newBuffer.Writes32(sortedRooms[j].Id);
                    newBuffer.WriteStr2(sortedRooms[j].Name);
                    newBuffer.WriteStr2(sortedRooms[j].Creator);

                    // Writes 0 only for a room in the Lobby state and not Locked; any other state,
                    // or a locked room, writes 1.
                    if (sortedRooms[j].State == RoomState.Lobby && !sortedRooms[j].Locked)
                    {
                        newBuffer.Writeu8(0);
                    }
                    else
                    {
                        newBuffer.Writeu8(1);
                    }

                    newBuffer.Writeu8((byte)sortedRooms[j].Type);
                    newBuffer.Writeu8(sortedRooms[j].Settings.ruleset);

                    // Writes 1 whenever Password is anything other than the empty string, null
                    // included.
                    if (sortedRooms[j].Password == "")
                    {
                        newBuffer.Writeu8(0);
                    }
                    else
                    {
                        newBuffer.Writeu8(1);
                    }

                    // Both counts are cast to byte, so they arrive unchanged only if they fit in 0
                    // to 255.
                    newBuffer.Writeu8((byte)sortedRooms[j].GamePlayerNum);
                    newBuffer.Writeu8((byte)sortedRooms[j].MaxPlayers);
                }
                result.Add(newBuffer);
                chunkStart += RoomsPerChunk;
            }

            return result;
        }

        /// <summary>
        /// Message 5, carrying only the new room's Id.
        /// </summary>
        public static ByteBuffer RoomCreationSuccess(Server server, Player player, Room room)
        {
            ByteBuffer newBuffer = server.CreateBuffer();

            newBuffer.Writeu8(5);
            newBuffer.Writes32(room.Id);

            return newBuffer;
        }

        /// <summary>
        /// Message 7, followed by four fixed 32-bit values.
        /// </summary>
        public static ByteBuffer RoomLeaveSuccess(Server server)
        {
            ByteBuffer newBuffer = server.CreateBuffer();

            newBuffer.Writeu8(7);

            newBuffer.Writes32(34);
            newBuffer.Writes32(636);
            newBuffer.Writes32(67);
            newBuffer.Writes32(67);

            return newBuffer;
        }
    }
}

/*
 * Holds one synchronization message: grid positions of players and tile updates grouped by row. A
 * TileRowMessage holds rows, each TileRow holds tiles with an x position under one y, and every
 * list is created in its constructor, so none is null.
 */
using System.Collections.Generic;

namespace Server
{
	//This contains the path that is decoded by the server for sending a synchronization ticket to the player.
	public class RoomSyncPack
	{
		public List<PlayerPosition> playerPos;
		public List<TileRowMessage> tile;
		
		public RoomSyncPack()
		{
			playerPos = new List<PlayerPosition>();
			tile = new List<TileRowMessage>();
		}
		
		public class PlayerPosition
		{
			public byte player;
			public byte gx;
			public byte gy;
		}
		public class Tile
		{
			public byte x;
			public short kind0;
			public short kind1;
			public sbyte dir0;
			public sbyte dir1;
			public float param0;
			public float param1;
		}
		
		public class TileRow
		{
			public byte y;
			public List<Tile> tile;
			
			public TileRow()
			{
				tile = new List<Tile>();
			}
		}
		
		public class TileRowMessage
		{
			public List<TileRow> list;
			
			public TileRowMessage()
			{
				list = new List<TileRow>();
			}
		}
	}
}

/*
 * Holds per-room state for each member. PlayerUpdate carries one tick of render data for a player,
 * queued in that member's Update queue for the other players. RoomPlayer keeps one member's
 * readiness flags, score, team, illegal-activity record and handicaps, linked to a Player through
 * Id. Handicaps can be copied from another member with InheritHandicap.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Server
{
	//This structure represents the per-tick update information of a player.

	public class PlayerUpdate
	{
		public float sprite;			//f32 or f b
		public float frame;				//f32 or f b
		public float x;					//f32 or f b
		public float y;					//f32 or f b
		public float z;					//f32 or f b
		public byte dir;				//u8
		public byte flash;				//u8
		/// <summary>
		/// Created in the constructor, so it is never null even when no values follow.
		/// </summary>
		public List<short> special;		//u16(n)
		
		public PlayerUpdate()
		{
			special = new List<short>();
		}
	}
	
	//This represents one individual Member of a Room. The Room contains a Dictionary of these
	//that are synchronized to it via Id.
	
	public class RoomPlayer
	{
		public int Id;										//Id of the player this member is syncing with.
		public string Character;							//The chosen character by this player.
		public bool Ready;									//Flag for if this player is ready to start.
		public bool GameReady;								//Flag used to sync game start.
		public bool IntermissionReady;						//Flag used to sync rematch.
		public int IntermissionWinner;						//The winning player in battle mode.
		/// <summary>
		/// ConcurrentQueue lets updates be enqueued and dequeued on separate threads without extra
		/// locking.
		/// </summary>
		public ConcurrentQueue<PlayerUpdate> Update;		//The datastream of messages that updates other players with instructions to render this player.
		public int UpdateSpeed;								//The update rate of this player within the room.
		public int Wins;									//Wins in the room, for tracking the victor.
		/// <summary>
		/// Twelve counters, all starting at zero.
		/// </summary>
		public int[] IllegalActivity;						//Stores a history of any illegal activity detected by the server for a player.
		public int IllegalCooldown;							//A countdown timer for how often an instance of illegal activity is registered.
		public int SentReports;								//Instances of illegal activity reports that have been sent.
		public sbyte Team;									//The team of this player.
		public bool MidgameDisconnect = false;				//Flag used to determine Last Man Standing.
		public sbyte HandicapLouie = 0;						//Louie handicap - Prevents/Encourages Louie spawns (Value 1/-1).
		public sbyte HandicapBomb = 0;						//Bomb Up handicap - Limits max Bombs that can be used per player.
		public sbyte HandicapFire = 0;						//Fire Up handicap - Limits max Fire range that bombs can be used per player.
		public sbyte HandicapSpeed = 0;						//Speed Up handicap - Limits max rate at which players can move.
		public sbyte HandicapHeart = 0;						//Heart handicap - Limits the max amount of times a player can lose a life.
		/// <summary>
		/// Six per-item flags, each starting at zero.
		/// </summary>
		public byte[] HandicapItem = new byte[6];			//Item handicap - Prevents/Encourages individual item spawns (Value 1/0).
		public short StateSyncSheet = 0;					//The sync header for the player's state IG.
		
		/// <summary>
		/// IntermissionReady and IntermissionWinner are not set here and start as false and 0;
		/// UpdateSpeed starts at 1.
		/// </summary>
		public RoomPlayer(int id, string character)
		{
			Id = id;
			Character = character;
			HandicapLouie = 0;
			HandicapBomb = 0;
			HandicapFire = 0;
			HandicapSpeed = 0;
			HandicapHeart = 0;
			for(int i = 0; i < HandicapItem.Length; i++) HandicapItem[i] = 0;
			Ready = false;
			GameReady = false;
			Update = new ConcurrentQueue<PlayerUpdate>();
			UpdateSpeed = 1;
			Team = 0;
			Wins = 0;
			MidgameDisconnect = false;
			IllegalActivity = new int[12];
			IllegalCooldown = 0;
			SentReports = 0;
		}
		
		//Copies all handicap settings from another member.
		public void InheritHandicap(RoomPlayer theOtherGuy)
		{
			// Values are copied one by one, so the two HandicapItem arrays stay separate; Team,
			// Character and the ready flags are not copied.
			HandicapLouie = theOtherGuy.HandicapLouie;
			HandicapHeart = theOtherGuy.HandicapHeart;
			HandicapBomb = theOtherGuy.HandicapBomb;
			HandicapFire = theOtherGuy.HandicapFire;
			HandicapSpeed = theOtherGuy.HandicapSpeed;
			for(int i = 0; i < HandicapItem.Length; i++) HandicapItem[i] = theOtherGuy.HandicapItem[i];
		}
	}
}

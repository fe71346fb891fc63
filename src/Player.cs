/*
 * Represents a declared player, linked to the socket it arrived on. Ids come from a static counter
 * that wraps to zero, and the lobby color is drawn at random. Kill marks the player dead and takes
 * it out of any join queue and room. Kick only sets socket flags, and the client's ClientHandle
 * thread does the actual disconnect.
 */
using System;
using System.Collections.Generic;

namespace Server
{
	public class Player
	{
		public int Id;						//A unique identifier number.
		/// <summary>
		/// Static and shared by every player; it is the source of Id values.
		/// </summary>
		public static int NextId = 0;		//The next unique identifier number in the order.
		
		public string Nickname;				//The nickname of the player in the lobby.
		public bool Dead;					//A player that was purged via Kill().
		public byte ColorRed;				//The lobby color of the player - Red.
		public byte ColorGreen;				//The lobby color of the player - Green.
		public byte ColorBlue;				//The lobby color of the player - Blue.
		public sbyte Winner;				//Used to determine a victor at the game's end. Not rematched.

		public TcpClientSocket Socket;		//The reference to the socket that holds this player.
		public List<string> Character;		//A list of available characters that the player has unlocked.
		public Room Room;					//The reference to the room this player is in, null if none.
		public Room JoinQueue;				//The reference to the room this player is queued to join.
		
		public Player(TcpClientSocket _socket, string _nick)
		{
			Id = NextId; NextId++;
			if(NextId == Int32.MaxValue) Log.Warn("Reached the maximum player Id - resetting to zero with next assigned player instance");
			// Example: an Id of 2147483646 pushes NextId to Int32.MaxValue, which logs a warning
			// and resets NextId to 0, so the next player gets Id 0.
			NextId = NextId == Int32.MaxValue ? 0 : NextId;
			Nickname = _nick;
			Socket = _socket;
			Character = new List<string>();
			Dead = false;
			Room = null;
			JoinQueue = null;
			Random rand = new Random();
			// rand.Next() % 64 ranges from 0 to 63, so each channel ranges from 160 to 223 and the
			// color is always light.
			ColorRed = (byte)(160 + rand.Next() % 64);
			ColorGreen = (byte)(160 + rand.Next() % 64);
			ColorBlue = (byte)(160 + rand.Next() % 64);
			Log.Info(String.Format("Player {0} with nickname '{1}' assigned to client {2}", Id, _nick, _socket.Id));
		}
		
		public string CharList()
		{
			// Joins the names with ", ": ["a", "b"] gives "a, b", and an empty list gives "".
			String charList = "";
			for(int i = 0; i < Character.Count; i++)
			{
				if(i < Character.Count - 1) charList += Character[i] + ", ";
				else charList += Character[i];
			}
			return charList;
		}
		
		public void Kill()
		{
			Dead = true;
			try
			{
				// Join-queue removal sits in a try whose exceptions are ignored, so leaving the
				// room below still runs.
				if(JoinQueue != null)
				{
					lock(Room.JoinQueueLock) 
					{
						JoinQueue.JoinQueue.Remove(Id);
					}
				}
			}
			catch(Exception) {/*Pretend it didn't happen*/}
			if(Room != null) Room.RemoveMember(Id, false);
		}

		public void Kick(bool manualBoot = false)
		{
			// ManualBoot makes ClientHandle send the 0xFC notice, and clearing Connected ends its
			// loop at the next tick.
			Socket.ManualBoot = manualBoot;
			Socket.Connected = false;
		}
	}
}

/*
 * Holds the gameplay settings for a room's match in fixed-size arrays allocated with the object,
 * so the indexes stay valid without checks.
 */
namespace Server
{
	public class RoomGameSettings
	{
		//This hosts the settings for gameplay in GameMaker.
		public byte standardWide;
		public byte teamMatch;
		public byte ruleset;
		public float[] gameplaySetting = new float[50];
		public string stage = "";
		public int stageRoom;
		public string[] music = new string[4];
		public byte[] item = new byte[256]; //Holds probabilities for the game to instantiate any one item.
		public byte louieMin, louieMax;
		public sbyte[] louie = new sbyte[32];
		public byte[] ranHandicapProbability = new byte[256];
		public byte[] ranLouieProbability = new byte[32];
		
		public RoomGameSettings()
		{
			// Every music slot starts as "", so no entry is null.
			for(int i = 0; i < music.Length; i++)
			{
				music[i] = "";
			}
		}
	}
}

/*
 * Holds the state of one accepted connection: the stream, read, message and write buffers, an
 * outgoing queue and the flags that decide when and how its ClientHandle thread ends. The listener
 * thread, TcpPackets and the console all set these flags. TcpClientClose takes the client out of
 * the listener's ClientList first, then unbinds its socket id, empties the queue, closes the
 * stream and handle, and removes the linked player if one was declared.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Server{
	public class TcpClientSocket
	{
		public string Id;					//An assigned random identifier for this client.
		public Server Server;               //The server instance that owns this client.
		public TcpClient ClientHandle;		//The TcpClient object handle used for comms.
		public NetworkStream DataStream;	//The stream of byte data to write/read.
		
		//Interface and Packet IO objects.
		public ByteBuffer ReadBuffer;		//Incoming data.
		/// <summary>
		/// Four times the read size, so it can hold more than one read's worth of incoming data.
		/// </summary>
		public ByteBuffer MessageBuffer;	//Processing incoming data.
		public ByteBuffer WriteBuffer;		//Outgoing data.
		/// <summary>
		/// Emptied without sending when the client is closed.
		/// </summary>
		public ConcurrentQueue<ByteBuffer> SendQueue; //The queue for outgoing packets.
		public IPEndPoint AddressInfo;		//The client's address information.
		public byte HeaderId;				//The header in a packet to determine it's origin.

		public bool Connected = true;		//A flag for the state of connection to ClientHandle.
		public byte TerminatorMarks;		//The 0x7F bytes read in a row; four end a message.
		public byte TerminatorZeros;		//The zeros read after two or more 0x7F; eight end a message.
		public int TimeoutTicks;			//For measuring inactivity time.
		public int ExTimeoutTicks = 0;		//For preventing bad client thread exit if we can catch it in time.
		/// <summary>
		/// Static, so one threshold applies to every client; ClientHandle skips TcpClientClose once
		/// ExTimeoutTicks reaches it.
		/// </summary>
		public static int RequiredExTimeoutTicks = 5;
											//Repeats of intent before we should concede ClientHandle thread should close.
		public int InactivityTicks;			//Count of ticks to kick client due to inactivity.
		public bool InactivityBoot;			//Flag for notifying client of inactivity being the cause of kick.
		public bool ManualBoot;				//Flag for notifying client of manual removal by command.
		/// <summary>
		/// PlayerId is meaningful only while this is set; TcpClientClose removes the player only in
		/// that case.
		/// </summary>
		public bool Declared;			//Flag of if client has declared a nickname or not for instancing a player.
		public int PlayerId;				//The associated player instance with this client.
		
		public long SocketId = -1;			//The ID for this socket for Socket System data recording.
		
		//======================================
		//		TcpClientClose()
		//======================================
		
		//Ceases to poll a given thread.
		public void TcpClientClose()
		{	
			// Removal from ClientList comes first, so TcpListenerClose and the MaxClients count
			// stop seeing this client before it is taken apart.
			TcpClientSocket Escapee;
			
			//First: Take steps to prevent the client from being used.
			while(!Server.Listener.ClientList.TryRemove(SocketId, out Escapee));
			
			//Now that its out of the pool, any operations below effectively just help
			//the garbage disposal by making sure all moving parts on this are shut down
			//ahead of time before it gets disposed.
			Log.Info(String.Format("Client {0} disconnected: {1}", Id, SocketId.ToString()));
			// Releases the id that the constructor took from BindSocket.
			SocketSystem.UnbindSocket(SocketId);
			while(SendQueue.Count > 0)
			{
				ByteBuffer Payload;
				SendQueue.TryDequeue(out Payload);
			}
			// The stream is disposed before the TcpClient is closed, so no further reads or writes
			// reach the socket.
			DataStream.Dispose();
			ClientHandle.Close();
			if(Declared)
			{
				Server.RemovePlayer(PlayerId);
			}
		}
		
		/// <summary>
		/// Sends the single byte 0xFD and clears Connected; the ClientHandle loop then ends and
		/// runs the normal teardown.
		/// </summary>
		public void BrokenMessage()
		{
			Log.Info(String.Format("Client {0} is has sent an incorrectly structured message and will be disconnected", Id));
			WriteBuffer.SetPeek(0);
			WriteBuffer.Writeu8(0xFD);
			WriteBuffer.SendTcp(DataStream);
			Connected = false;
		}

		//======================================
		//		TcpClientSocket()
		//======================================
		
		//A constructor for the TcpClientSocket class.
		public TcpClientSocket(Server server, int myBufferReadSize, int myBufferWriteSize, int myAlignment, byte myPacketHeader)
		{
			Server = server;
			
			Random rand = new Random();
			Id = "";
			for(int i = 0; i < 8; i++)
			{
				// Each character is 97 plus a value from 0 to 25, so the Id is eight letters from
				// 'a' to 'z'. For example, rand.Next() of 27 gives 1, which is 'b'.
				Id += "" + (Char)(97 + (rand.Next() % 26));
			}
			ReadBuffer = new ByteBuffer(myBufferReadSize, myAlignment);				//Instantiate the ByteBuffer objects.
			MessageBuffer = new ByteBuffer(myBufferReadSize * 4, myAlignment);
			WriteBuffer = new ByteBuffer(myBufferWriteSize, myAlignment);
			// This id is also the key under which TcpAccept stores the client in ClientList.
			SocketId = SocketSystem.BindSocket();					//Register the client with the Socket System.
			Log.Info(String.Format("Client {0} connected: {1}", Id, SocketId.ToString()));
			HeaderId = myPacketHeader;								//Set up the expected packet header.
			SendQueue = new ConcurrentQueue<ByteBuffer>();
		}
	}
}

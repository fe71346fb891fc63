/*
 * Accepts TCP connections and runs one polling thread per client. The constructor binds a socket
 * id, starts the listener and queues TcpAccept on the thread pool. TcpAccept checks for pending
 * connections every 5 ms, wraps each one in a TcpClientSocket, stores it in ClientList under its
 * SocketId and queues ClientHandle for it. ClientHandle does a fixed handshake, then loops: it
 * reads input into TcpPackets and flushes output until the client's Connected flag is cleared,
 * then sends any kick notice and tears the client down. Status and each client's Connected flag
 * are shared across threads and are the only signals that stop these loops.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Server{
	//======================================
	//		TcpListenerSocket
	//======================================
	
	//A socket used to conduct TCP listening, used by the Server to accept new TCP connections.
	public class TcpListenerSocket
	{
		//Base variables.
		public Server Server;					//The server instance that owns this listener.
		public TcpListener ServerHandle;		//The listener handle for this socket.
		/// <summary>
		/// Keyed by each client's own SocketId, filled by TcpAccept and emptied by TcpClientClose;
		/// several threads touch it, so it is a concurrent dictionary.
		/// </summary>
		public ConcurrentDictionary<long, TcpClientSocket> ClientList; 
												//The list of TCP connections used by this listener.
		public IPEndPoint AddressInfo;			//The address info that the listener is bound to.
		
		//Interface variables.
		public int BufferReadSize;				//Max buffer size for data received from a client.
		public int BufferWriteSize;				//Max buffer size for data sent to a client.
		public int BufferAlignment;				//Alignment divisibility for buffer objects.
		public bool Status;						//The current status of the listener.
		/// <summary>
		/// Narrowed from the int passed to the constructor; ClientHandle sends it as a lone byte
		/// when it sees the connection drop.
		/// </summary>
		public byte PacketHeader;				//The packet header for each acceptable message.
		/// <summary>
		/// Compared with ClientList.Count after the new client has already been added, so the count
		/// includes the client being checked.
		/// </summary>
		public int MaxClients;

		//======================================
		//		TcpListenerClose()
		//======================================

		//Closes all connections kept by the listener (also used by TcpListenerSocket to stop accepting).
		public void TcpListenerClose()
		{
			// SocketId stays -1 until BindSocket has returned and is -1 again once closed, so a
			// listener that was never bound or is already closed does nothing here.
			if(SocketId < 0) return;
			// The id is released before Status is cleared, so when the TcpAccept loop sees Status
			// cleared and runs this again, it finds the listener already closed.
			SocketSystem.UnbindSocket(SocketId);
			SocketId = -1;
			// Stopping the listener and clearing Status ends the TcpAccept loop at its next check.
			ServerHandle.Stop();
			Status = false;
			// Closing each stream and handle and clearing Connected makes every ClientHandle loop
			// leave at its next tick and run its teardown.
			foreach(KeyValuePair<long, TcpClientSocket> client in ClientList)
			{
				client.Value.ClientHandle.GetStream().Close();
				client.Value.ClientHandle.Close();
				client.Value.Connected = false;
			}
		}
		
		public long SocketId = -1;				//The ID number to represent this socket object.

		//======================================
		//		TcpListenerSocket()
		//======================================

		//A constructor for the TcpListenerSocket class.
		public TcpListenerSocket(Server server, string myIPAddress, int myPort, int myMaxClients, int myBufferRSize, int myBufferWSize, int myBufferAlign, int myHeader)
		{
			Server = server;
			// A failure at any step, such as IPAddress.Parse rejecting the address text or the
			// port being taken, is thrown on to the caller.
			SocketId = SocketSystem.BindSocket();
			Status = true;
			MaxClients = myMaxClients;
			PacketHeader = (byte)myHeader;							//All handler objects.
			AddressInfo = new IPEndPoint(IPAddress.Parse(myIPAddress), myPort);
			BufferReadSize = myBufferRSize;							//All boundaries and settings.
			BufferWriteSize = myBufferWSize;
			BufferAlignment = myBufferAlign;
			// The TcpListener is built from the port alone and listens on every local address;
			// AddressInfo only records the parsed address.
			ServerHandle = new TcpListener(myPort);					//Instances.
			ClientList = new ConcurrentDictionary<long, TcpClientSocket>();
			ServerHandle.Start();									//Begin hosting.
			// Accepting runs on a pool thread, so the constructor returns as soon as the
			// listener has started.
			ThreadPool.QueueUserWorkItem(																	//Spawn a new thread to accept new connections..
			(object myThread) => 
			{ 
				TcpAccept(); 
			});
		}
		
		public void TcpAccept()
		{
			while(Status)
			{
				// Pending is polled every 5 ms instead of blocking in AcceptTcpClient, so the loop
				// can notice that Status has been cleared.
				Thread.Sleep(5);
				
				//Add new clients instances to the client list and fork new ClientHandle threads.
				TcpClientSocket NewClient = null;
				try
				{
					if(ServerHandle.Pending())
					{
						Log.Info("A client has been accepted.");
						NewClient = new TcpClientSocket(Server, BufferReadSize, BufferWriteSize, BufferAlignment, PacketHeader);
						NewClient.ClientHandle = ServerHandle.AcceptTcpClient();
						// A zero-second linger makes Close reset the connection at once and drop
						// unsent data; NoDelay sends small packets without Nagle batching.
						NewClient.ClientHandle.LingerState = new LingerOption(true, 0);
						NewClient.ClientHandle.NoDelay = true;
						NewClient.DataStream = NewClient.ClientHandle.GetStream();
						while(!ClientList.TryAdd(NewClient.SocketId, NewClient));
						// The client is registered before its thread starts, so the MaxClients
						// check in ClientHandle already counts it.
						ThreadPool.QueueUserWorkItem((object myThread) => { ClientHandle(NewClient); });
					}
				}
				catch(Exception e)
				{
					// A failure with one peer drops that peer alone and releases its id. Any other
					// failure, such as Pending on a stopped listener, ends the loop, and
					// TcpListenerClose then shuts down the listener and every client.
					if(NewClient != null)
					{
						Log.Warn("Failed to accept a client: " + e.Message);
						SocketSystem.UnbindSocket(NewClient.SocketId);
						NewClient.ClientHandle?.Close();
					}
					else
					{
						Status = false;
					}
				}
			}
			TcpListenerClose();
		}

		private void ClientHandleCallback(Object state)
		{
			if(!(state is TcpClientSocket)) return;
			int AvailableBytes;
			TcpClientSocket MyClient = (TcpClientSocket)state;
			if(MyClient.ClientHandle.Connected)
			{
				if(MyClient.DataStream.DataAvailable)
				{
					while(MyClient.DataStream.DataAvailable)
					{
						MyClient.ReadBuffer.Reset();
						MyClient.WriteBuffer.Reset();
						AvailableBytes = Math.Min(MyClient.ClientHandle.Available, MyClient.ReadBuffer.Buffer.Length);
						AvailableBytes = MyClient.DataStream.Read(MyClient.ReadBuffer.Buffer, 0, AvailableBytes);
						TcpPackets.TcpPacketRead(MyClient, this, AvailableBytes);
						TcpPackets.TcpPacketSend(MyClient, this);
					}
				}
				else
				{
					TcpPackets.TcpPacketSend(MyClient, this);
				}
			}
		}

		//======================================
		//		ClientHandle()
		//======================================

		//The thread responsible for communication for a given TcpClientSocket.
		public void ClientHandle(TcpClientSocket myClient)
		{
			int AvailableBytes = 0;
			// Milliseconds to sleep between ticks: Low 6, Medium 12, High 25, and 25 if
			// LatencyMode matches none of them.
			int handlingInterval = 25;
			//Determine the latency mode that this client handler will thread into:
			switch(myClient.Server.LatencyMode)
			{
				case LMode.Low: handlingInterval = 6; break;
				case LMode.Medium: handlingInterval = 12; break;
				case LMode.High: handlingInterval = 25; break;
			}
			
			Log.Info("Begun a client thread.");
			// Example: with MaxClients 64, the 64th client gives Count 64 and is served, while the
			// 65th gives Count 65 and takes the refusal branch.
			if(ClientList.Count <= MaxClients)
			{
				//The client thread loop, using a connection example process:
				try
				{
					//First:
					//We queue the first expected packet to the client: "GM:Studio-Connect".
					myClient.WriteBuffer.Reset();
					// Handshake order: send the connect string raw, wait for any reply, then send
					// three raw u32 values. The packet loop starts only after that.
					myClient.WriteBuffer.SetPeek(0);
					myClient.WriteBuffer.WriteStr("GM:Studio-Connect");
					myClient.WriteBuffer.SendTcpRaw(myClient.DataStream);
					
					//We now wait for the client's response to get flushed back - presumably the same message:
					while(!myClient.DataStream.DataAvailable && myClient.Connected)
					{
						// Polls every 25 ms until the client's reply arrives, or until Connected is
						// cleared, as the timeout control does for a client that stays silent; the
						// reply is read into ReadBuffer and its content is not checked.
						Thread.Sleep(25);
					}
					myClient.ReadBuffer.Reset();
					AvailableBytes = Math.Min(myClient.ClientHandle.Available, myClient.ReadBuffer.Buffer.Length);
					// Reads only the bytes already received, capped at the buffer length; with none,
					// when the wait ended without a reply, nothing is read, as an empty read would block.
					if(AvailableBytes > 0) myClient.DataStream.Read(myClient.ReadBuffer.Buffer, 0, AvailableBytes);
					
					//The interface now sends a series of necessary magic constants as expected by the client.
					myClient.WriteBuffer.Reset();
					myClient.WriteBuffer.SetPeek(0);
					// The three values are written in this fixed order as raw u32s, with no packet
					// header.
					myClient.WriteBuffer.Writeu32(0xDEAFBEAD);
					myClient.WriteBuffer.Writeu32(0xF00DBEEB);
					myClient.WriteBuffer.Writeu32(12);
					myClient.WriteBuffer.SendTcpRaw(myClient.DataStream);
					
					// Ends once Connected is cleared here, by Player.Kick, by the console kick
					// command, by BrokenMessage or by TcpListenerClose.
					while(myClient.Connected)
					{
						Thread.Sleep(handlingInterval);
						// When the handle reports a drop, a single PacketHeader byte is tried,
						// then Connected copies the handle's state, so the loop ends if the
						// connection is really gone.
						if(!myClient.ClientHandle.Connected) //We're here because ClientHandle disconnected or lost connection to it's Endpoint.
						{
							Log.Info(String.Format("Client {0}'s ClientHandle claims disconnection.", myClient.Id));
							myClient.WriteBuffer.SetPeek(0);
							myClient.WriteBuffer.Writeu8(PacketHeader);
							myClient.WriteBuffer.SendTcp(myClient.DataStream);
							myClient.Connected = myClient.ClientHandle.Connected;
						}
						if(myClient.DataStream.DataAvailable) 
						{
							myClient.WriteBuffer.Reset();
							while(myClient.DataStream.DataAvailable)
							{
								myClient.ReadBuffer.Reset();
								// Example: 300 bytes waiting and a 131072-byte buffer give
								// AvailableBytes 300; only the bytes read are taken as the valid
								// length, and any that arrive meanwhile wait for the next read.
								AvailableBytes = myClient.ClientHandle.Available < myClient.ReadBuffer.Buffer.Length ? myClient.ClientHandle.Available : myClient.ReadBuffer.Buffer.Length;
								AvailableBytes = myClient.DataStream.Read(myClient.ReadBuffer.Buffer, 0, AvailableBytes);
								TcpPackets.TcpPacketRead(myClient, this, AvailableBytes);
							}
							// All waiting input is parsed before one send pass, so replies
							// produced by several reads go out together.
							TcpPackets.TcpPacketSend(myClient, this);
						}
						else
						{
							// The send pass runs on every tick even without input, so queued
							// output still leaves on quiet ticks.
							TcpPackets.TcpPacketSend(myClient, this);
						}
					
					}
				}
				catch(Exception e)
				{
					// An exception only clears Connected; control then falls through to the same
					// notice and teardown path as a normal disconnect.
					Log.Warn(string.Format("Client {0} has thrown an exception: {1}", myClient.Id, e.ToString()));
					myClient.Connected = false;
				}
			}
			else
			{
				try
				{
					//Too many players - let us kick you.
					//Send connect message:
					myClient.WriteBuffer.Reset();
					// A refused client still gets the full handshake, so it is in a state to read the
					// 0xF8, 0 refusal that follows.
					myClient.WriteBuffer.SetPeek(0);
					myClient.WriteBuffer.WriteStr("GM:Studio-Connect");
					myClient.WriteBuffer.SendTcpRaw(myClient.DataStream);
				
					while(!myClient.DataStream.DataAvailable && myClient.Connected)
					{
						Thread.Sleep(25);
					}
					myClient.ReadBuffer.Reset();
					AvailableBytes = Math.Min(myClient.ClientHandle.Available, myClient.ReadBuffer.Buffer.Length);
					if(AvailableBytes > 0) myClient.DataStream.Read(myClient.ReadBuffer.Buffer, 0, AvailableBytes);
				
					myClient.WriteBuffer.Reset();
					myClient.WriteBuffer.SetPeek(0);
					myClient.WriteBuffer.Writeu32(0xDEAFBEAD);
					myClient.WriteBuffer.Writeu32(0xF00DBEEB);
					myClient.WriteBuffer.Writeu32(12);
					myClient.WriteBuffer.SendTcpRaw(myClient.DataStream);
				
					myClient.WriteBuffer.SetPeek(0);
					myClient.WriteBuffer.Writeu8(0xF8);
					myClient.WriteBuffer.Writeu8(0);
					myClient.WriteBuffer.SendTcp(myClient.DataStream);
					// The 500 ms pause gives the notice time to leave before the zero-linger close
					// discards unsent data.
					Thread.Sleep(500);
				}
				catch(Exception e)
				{
					// A connection that drops during the refusal only ends it; the teardown below
					// still runs.
					Log.Warn(string.Format("Client {0} could not be refused: {1}", myClient.Id, e.Message));
				}
			}
			
			// A notice that cannot be sent on a dropped connection is skipped, and the teardown
			// below still runs.
			try
			{
				//Since this is not automated or Connect-related, send the inactivity notification to the player:
				if(myClient.InactivityBoot)
				{
					// The inactivity notice (0xF8, 2) takes precedence over the manual-kick notice
					// when both flags are set.
					myClient.WriteBuffer.SetPeek(0);
					myClient.WriteBuffer.Writeu8(0xF8);
					myClient.WriteBuffer.Writeu8(2);
					myClient.WriteBuffer.SendTcp(myClient.DataStream);
					Thread.Sleep(500);
				}
				else if(myClient.ManualBoot)
				{
					myClient.WriteBuffer.SetPeek(0);
					// A manual kick is announced by the single byte 0xFC.
					myClient.WriteBuffer.Writeu8(0xFC);
					myClient.WriteBuffer.SendTcp(myClient.DataStream);
					Thread.Sleep(500);
				}
			}
			catch(Exception e)
			{
				Log.Warn(string.Format("Client {0} could not be sent its notice: {1}", myClient.Id, e.Message));
			}
			
			
			// TcpDisconnect always runs. TcpClientClose runs only while ExTimeoutTicks is below
			// RequiredExTimeoutTicks, 5, so with 5 or more this thread leaves the socket open.
			TcpPackets.TcpDisconnect(myClient);
			if(myClient.ExTimeoutTicks < TcpClientSocket.RequiredExTimeoutTicks)
			{
				myClient.TcpClientClose();
			}
			
			Log.Info("Ended a client thread.");
		}
	}
}

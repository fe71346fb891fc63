/*
 * Starts the server and runs the operator console. Settings begin at built-in defaults and are
 * overridden by valid entries in PBServerConfig.ini, which are clamped to fixed ranges. The final
 * values are always written back to the file. After the Server is built, a null Listener ends the
 * program; otherwise console lines are read until a quit command, then the server is closed and
 * the running time is logged. Commands are matched first as exact words, then by prefix, and a
 * line matching neither is reported as unknown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Reflection;
using IniParser;
using IniParser.Model;

namespace Server
{
	class Program
	{
		static void Main(string[] args)
		{
			Log.Info2("Power Bomberman Server " + Assembly.GetExecutingAssembly().GetName().Version.ToString());
			Log.Info("2022 BRAVILIN");
			Log.Blank();

			//Configuration options... see .ini file.
			//The default values.
			string sName = "PB Server";
			string sIpAddress = "127.0.0.1";
			int sPort = 64640;
			int sMaxClients = 64;
			int sMaxRooms = 32;
			LMode sLatencyMode = LMode.Low;

			//Twiddle variables.
			int sReadBuffer = 128 * 1024;
			// Sizes passed to Server: 131072 bytes for the client read buffers and 8192 bytes for
			// the write buffers.
			int sWriteBuffer = 8 * 1024;
			
			//We read any settings from the config file, otherwise we write a new default config file.
			FileIniDataParser parser = new FileIniDataParser();
			IniData data = new IniData();
			
			// Every key is optional; a missing or unparsable value keeps its default.
			if(File.Exists("PBServerConfig.ini"))
			{
				data = parser.ReadFile("PBServerConfig.ini");
				string str = data["server"]["name"];
				if(str != null && !string.IsNullOrWhiteSpace(str))
				{
					// A blank or whitespace-only name is ignored, and a longer name is cut to its
					// first 23 characters.
					sName = str.Substring(0, Math.Min(23, str.Length));
				}
				
				str = data["server"]["port"];
				if(str != null && Int32.TryParse(str, out int v))
				{
					// Example: 70000 becomes 65535 and 80 becomes 128.
					sPort = Math.Max(128, Math.Min(65535, v));
				}
				
				str = data["server"]["maxClients"];
				if(str != null && Int32.TryParse(str, out int c))
				{
					// The client limit is clamped to 2 through 512, and the room limit below to 1
					// through 256.
					sMaxClients = Math.Max(2, Math.Min(512, c));
				}

				str = data["server"]["maxRooms"];
				if(str != null && Int32.TryParse(str, out int r))
				{
					sMaxRooms = Math.Max(1, Math.Min(256, r));
				}
				
				str = data["server"]["latencyMode"];
				if(str != null)
				{
					// Case-insensitive, with words, initials or 1/2/3 accepted; any other text
					// keeps the previous mode.
					switch(str.ToUpper())
					{
						case "LOW": sLatencyMode = LMode.Low; break;
						case "MEDIUM": sLatencyMode = LMode.Medium; break;
						case "HIGH": sLatencyMode = LMode.High; break;
						case "L": sLatencyMode = LMode.Low; break;
						case "M": sLatencyMode = LMode.Medium; break;
						case "H": sLatencyMode = LMode.High; break;
						case "1": sLatencyMode = LMode.Low; break;
						case "2": sLatencyMode = LMode.Medium; break;
						case "3": sLatencyMode = LMode.High; break;
					}
				}
			}
			else
			{
				Log.Warn("No PBServerConfig.ini detected. Creating a new one with default settings.");
			}
			
			// Writing back always happens, so the first run creates the file and later runs store
			// the clamped values.
			data["server"]["name"] = sName;
			data["server"]["port"] = sPort.ToString();
			data["server"]["maxClients"] = sMaxClients.ToString();
			data["server"]["maxRooms"] = sMaxRooms.ToString();
			switch(sLatencyMode)
			{
				case LMode.Low: data["server"]["latencyMode"] = "low"; break;
				case LMode.Medium: data["server"]["latencyMode"] = "medium"; break;
				case LMode.High: data["server"]["latencyMode"] = "high"; break;
				default: data["server"]["latencyMode"] = "medium"; break;
			}
			
			parser.WriteFile("PBServerConfig.ini", data);

			
			Console.OutputEncoding = Encoding.UTF8;
			Log.Info2("Loaded parameters:");
			Log.Info(String.Format("- Server Name: {0}", sName));
			Log.Info(String.Format("- Listener Port: {0}", sPort));
			Log.Info(String.Format("- Max number of Clients: {0}", sMaxClients));
			Log.Info(String.Format("- Max number of Rooms: {0}", sMaxRooms));
			switch(sLatencyMode)
			{
				case LMode.Low: Log.Info("- Latency Mode: Low"); break;
				case LMode.Medium: Log.Info("- Latency Mode: Medium"); break;
				case LMode.High: Log.Info("- Latency Mode: High"); break;
			}
			Log.Blank();

			ClockTimer.RecordRunTime();
			Log.Info3("Operation started");
			Server server = new Server(sName, sIpAddress, sPort, sMaxClients, sMaxRooms, sLatencyMode, sReadBuffer, sWriteBuffer);
			Log.Blank();
			Log.Info2("Supported versions:");
			foreach(string v in server.SupportedVersions) Log.Info(string.Format("- {0}", v));
			Log.Blank();
			// Without a listener there is nothing to serve, so the program closes the server and
			// exits before the command loop.
			if(server.Listener == null)
			{
				server.Close();
				ClockTimer.StopRunTime();
				Log.Info3("Operation finished");
				Log.Info(String.Format("Running time: {0}", ClockTimer.GetRunTime()));
				return;
			}
			
			Log.Info3("Waiting for user commands.");
			
			bool running = true;
			while(running)
			{
				bool checkExit = false;
				String userInput = Console.ReadLine();
				// Standard input closed or at its end shuts the server down as quit does.
				if(userInput == null) break;
				CmdSystem.AddLog(userInput);
				// Exact commands set checkExit, which keeps the prefix checks below from reporting
				// them as unknown.
				switch(userInput)
				{
					case "show": server.DebugDisplay(); checkExit = true; break;
					case "show rooms": server.DebugRoomDisplay(); checkExit = true; break;
					case "kick": Log.CommandReact("The 'kick' command is supposed to be followed by the nickname of the player you want to kick."); checkExit = true; break;
					case "say": Log.CommandReact("The 'say' command is supposed to be followed by the message you want to send to all the connected clients."); checkExit = true; break;
					case "sayroom": Log.CommandReact("The 'sayroom' command is supposed to be followed by the room number and the message you want to send to the clients inside that room."); checkExit = true; break;
					case "?": case "log": case "tcpstop": case "udpstop": case "tcpcount": case "tcpstatus": case "udpstatus": case "clearlog": case "clearconsole":
					{
						// The program runs no UDP socket, so the UDP words find none to act on.
						CmdSystem.RunCmd(userInput, server.Listener, null);
						checkExit = true;
						break;
					}
					case "help":
					{
						Log.CommandReact("Available commands:");
						Log.CommandReact("show - shows the current state of the server (connected clients and created rooms)");
						Log.CommandReact("say *something* - sends a message to all clients connected to the server");
						Log.CommandReact("sayroom *roomnumber* *something* - sends a message only to the clients inside a specific room");
						Log.CommandReact("kick *nickname* - kicks a player with the given nickname");
						Log.CommandReact("welcome *message* - sets a welcome message that is sent to all the clients when they connect.");
						Log.CommandReact("dumpscdata *filename* - saves the character/stage usage data gathered during the session to a file");
						Log.CommandReact("clearscdata - clears the character/stage usage data gathered during the session");
						Log.CommandReact("quit - shuts the server down");
						Log.CommandReact("? - lists the socket commands (log, tcpstop, tcpcount, tcpstatus, udpstop, udpstatus, clearlog, clearconsole)");
						checkExit = true;
						break;
					}
					case "clearscdata":
					{
						DataLog.Reset();
						checkExit = true;
						break;
					}
					case "quit": case "exit": case "shut down": case "shutdown":
					{
						running = false;
						checkExit = true;
						break;
					}
					case "":
					{
						Log.CommandReact("Use 'help' command to see available commands or 'quit' to shut down.");
						checkExit = true;
						break;
					}
				}
				// Prefix commands are checked after the switch. A bare "say" never reaches here,
				// because the prefix includes the space.
				if(userInput.StartsWith("say "))
				{
					string chatMessage = userInput.Remove(0, 4);
					// Messages longer than 96 characters are refused; console messages are sent
					// with a null sender.
					if(chatMessage.Length > 96)
					{
						Log.CommandReact("Your message is too long.");
					}
					else
					{
						server.ChatMessage(null, chatMessage);
					}
				}
				else if(userInput.StartsWith("welcome "))
				{
					string welcomeMessage = userInput.Remove(0, 8);
					if(welcomeMessage.Length > 96)
					{
						Log.CommandReact("Your message is too long.");
					}
					else
					{
						server.WelcomeMessage = welcomeMessage;
						Log.CommandReact(String.Format("Changed the welcome message to '{0}'.", server.WelcomeMessage));
					}
				}
				else if(userInput.StartsWith("dumpscdata "))
				{
					// Everything after "dumpscdata " is used as the file name.
					DataLog.DumpData(userInput.Remove(0, 11));
				}
				else if(userInput.StartsWith("sayroom "))
				{
					// Example: "sayroom 3 hello" leaves "room 3 hello". The first run of digits
					// gives num "3", and restart is 6, the index of the first non-digit after it (the
					// length of the text when the number ends it, which leaves no message).
					string s = userInput.Remove(0, 4);
					string num = String.Empty;
					bool readingNum = false;
					int restart = s.Length;
					for(int i = 0; i < s.Length; i++)
					{
						if(Char.IsDigit(s[i]))
						{
							if(!readingNum) readingNum = true;
							num += s[i];
						}
						else if(readingNum) { restart = i; break;}
					}
					int roomID = Int32.MaxValue;
					if(!Int32.TryParse(num, out roomID))
					{
						Log.CommandReact("Could not parse the target room number.");
					}
					else if(!server.Rooms.ContainsKey(roomID) || server.Rooms[roomID].State == RoomState.Dead)
					{
						// A room that is still in the dictionary but in the Dead state counts as
						// missing.
						Log.CommandReact(String.Format("Room {0} does not exist.", roomID));
					}
					else
					{
						// Continuing the example, removing 6 characters leaves " hello", with its
						// leading space, as the message.
						s = s.Remove(0, restart);
						if(s.Length > 96)
						{
							Log.CommandReact("Your message is too long.");
						}
						else
						{
							server.RoomChatMessage(server.Rooms[roomID], s);
						}
					}
				}
				else if(userInput.StartsWith("kick "))
				{
					// Only the first player whose nickname matches exactly is kicked, using the
					// same two flags that Player.Kick(true) sets.
					string targetNick = userInput.Remove(0, 5);
					bool found = false;
					foreach(Player ply in server.Players.Values)
					{
						if(ply.Nickname == targetNick)
						{
							ply.Socket.ManualBoot = true;
							ply.Socket.Connected = false;
							found = true;
							break;
						}
					}
					if(found)
					{
						Log.CommandReact(String.Format("Kicked the player {0}.", targetNick));
					}
					else
					{
						Log.CommandReact(String.Format("Failed to kick the player {0}. It's possible the player is no longer connected.", targetNick));
					}
				}
				else if(!checkExit)
				{
					// Reached only when the line was neither an exact command nor a known prefix.
					Log.CommandReact("Unknown command. Use 'help' command to see available commands or 'quit' to shut down.");
				}
			}
			// Errors from closing are ignored, and the one-second pause gives the listener threads
			// time to finish.
			try{ server.Close(); } catch(Exception) { /*Eat it.*/ }
			ClockTimer.StopRunTime();
			
			//Give the listener a moment to close before finishing.
			System.Threading.Thread.Sleep(1000);
			Log.Info3("Operation finished");
			Log.Info(String.Format("Running time: {0}", ClockTimer.GetRunTime()));
		}
	}
}

/*
 * Keeps a short in-memory log of timestamped messages and interprets operator commands typed at
 * the console. Timestamps are milliseconds read from ClockTimer.RunTime, so they stay at 0 until
 * that stopwatch has been started. RunCmd only reads and flips flags on the TCP and UDP server
 * objects passed in; it does not open or close sockets itself.
 */
using System;
using System.Collections.Generic;

namespace Server
{
    public static class CmdSystem
    {
        public static List<string> CmdLog = new List<string>();

        /// <summary>
        /// After each add, the oldest entry is dropped once the count reaches 100, so the log holds
        /// at most 99 entries after every call.
        /// </summary>
        public static void AddLog(string myLog)
        {
            var time = ClockTimer.RunTime.ElapsedMilliseconds;

            CmdLog.Add("Time(" + time + ") :: " + myLog);
            if (CmdLog.Count >= 100)
                CmdLog.RemoveAt(0);
        }

        public static void RunCmd(string myCmd, TcpListenerSocket myTcpServer, UdpServerSocket myUdpServer)
        {
            var time = ClockTimer.GetRunTime();
            // Matching is case-insensitive through ToLower, and an unrecognized command falls
            // through the switch with no output.
            switch(myCmd.ToLower())
            {
                case "help":
                case "?":
                    Console.WriteLine("Commands: help, ?, log, tcpstop, udpstop, tcpcount, tcpstatus, udpstatus, clearlog, clearconsole.");
                    break;
                case "log":
                    Console.WriteLine("--- Server Log ---");
                    foreach (var myLog in CmdLog)
                        Console.WriteLine(myLog);
                    Console.WriteLine("------------------");
                    break;
                case "tcpstop":
                    // Stopping only sets Status to false, and only when the server exists and is
                    // running, so repeating the command prints nothing.
                    if (myTcpServer != null && myTcpServer.Status == true)
                    {
                        myTcpServer.Status = false;
                        Console.WriteLine("Time(" + time + ") :: TCP Server Stopped");
                    }
                    break;
                case "udpstop":
                    if (myUdpServer != null && myUdpServer.Status == true)
                    {
                        myUdpServer.Status = false;
                        Console.WriteLine("Time(" + time + ") :: UDP Server Stopped");
                    }
                    break;
                case "tcpcount":
                    if (myTcpServer != null && myTcpServer.Status == true)
                        Console.WriteLine("Time(" + time + ") :: Client Count(" + myTcpServer.ClientList.Count + ")");
                    break;
                case "tcpstatus":
                    // Status lines are printed only while Status is true.
                    if (myTcpServer != null && myTcpServer.Status == true)
                        Console.WriteLine("Time(" + time + ") :: TCP Status(" + myTcpServer.Status + ")");
                    break;
                case "udpstatus":
                    if (myUdpServer != null && myUdpServer.Status == true)
                        Console.WriteLine("Time(" + time + ") :: UDP Status(" + myUdpServer.Status + ")");
                    break;
                case "clearlog":
                    CmdLog.Clear();
                    Console.WriteLine("Time(" + time + ") :: Log Cleared");
                    break;
                case "clearconsole":
                    Console.Clear();
                    Console.WriteLine("Time(" + time + ") :: Console Cleared");
                    break;

            }
        }

    }
}

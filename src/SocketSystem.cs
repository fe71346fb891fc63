/*
 * Hands out numeric connection ids and prefers the smallest previously freed id over a new one
 * from the counter. Unbinding a non-negative id returns it to the sorted free list; for example,
 * freeing 5 and then 2 makes the next two binds return 2 and then 5. The accept thread binds
 * while client threads unbind, so both take the list's lock; unguarded, two clients closing at
 * once could leave an id in the list twice and hand it to two clients.
 */
using System;
using System.Collections.Generic;

namespace Server
{
    public static class SocketSystem
    {
        public static List<long> SocketList = new List<long>();
        public static uint SocketAssigner = 0;

        public static long BindSocket()
        {
            long newSocketId = -1;

            lock (SocketList)
            {
                if (SocketList.Count == 0)
                {
                    newSocketId = SocketAssigner;
                    SocketAssigner++;
                } else
                {
                    newSocketId = SocketList[0];
                    SocketList.RemoveAt(0);
                }
            }
            return newSocketId;
        }

        public static void UnbindSocket(long mySocketId)
        {
            if (mySocketId >= 0)
            {
                lock (SocketList)
                {
                    SocketList.Add(mySocketId);
                    SocketList.Sort();
                }
            }
        }
    }
}

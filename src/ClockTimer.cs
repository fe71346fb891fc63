/*
 * Holds one process-wide Stopwatch that measures server run time in milliseconds; RecordRunTime
 * starts it, StopRunTime pauses it and GetRunTime reads it.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace Server
{
    public static class ClockTimer
    {
        public static Stopwatch RunTime = new Stopwatch();

        public static List<int> ProcCaps;

        public static void RecordRunTime() { RunTime.Start(); }

        public static long GetRunTime()
        {
            return RunTime.ElapsedMilliseconds;
        }

        public static void StopRunTime() { RunTime.Stop(); }
    }
}

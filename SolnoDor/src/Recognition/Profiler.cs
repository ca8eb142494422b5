/*
 * Measures elapsed milliseconds with a static stack of TickCount start values, so nested start and
 * end pairs match last-in-first-out.
 */
using System;
using System.Collections.Generic;

namespace SolnoDor.Recognition
{
    public class Profiler
    {
        private static Stack<Int64> times = new Stack<Int64>();

        public static void start()
        {
            times.Push(Environment.TickCount);
        }

        /// <summary>
        /// Returns -1 when no start is pending instead of an elapsed time.
        /// </summary>
        public static Int64 end()
        {
            if (times.Count > 0)
            {
                return Environment.TickCount - times.Pop();
            }
            else
            {
                return -1;
            }
        }
    }
}

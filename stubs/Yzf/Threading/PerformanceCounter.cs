// Stand-in for Yzf.Threading.PerformanceCounter of the vendor's Yzf.Threading library (not served by any registry):
// four stopwatches per thread; SetN marks the start, GetN returns the milliseconds since that mark.
using System.Diagnostics;

namespace Yzf.Threading
{
    public static class PerformanceCounter
    {
        [System.ThreadStatic]
        private static long[] s_marks;

        public static void Set()
        {
            Mark(0);
        }

        public static int Get()
        {
            return Elapsed(0);
        }

        public static void Set1()
        {
            Mark(1);
        }

        public static int Get1()
        {
            return Elapsed(1);
        }

        public static void Set2()
        {
            Mark(2);
        }

        public static int Get2()
        {
            return Elapsed(2);
        }

        public static void Set3()
        {
            Mark(3);
        }

        public static int Get3()
        {
            return Elapsed(3);
        }

        private static void Mark(int slot)
        {
            if (s_marks == null)
            {
                s_marks = new long[4];
            }
            s_marks[slot] = Stopwatch.GetTimestamp();
        }

        // 未调用过 SetN 的线程没有起点，耗时为 0
        private static int Elapsed(int slot)
        {
            if (s_marks == null || s_marks[slot] == 0)
            {
                return 0;
            }
            return (int)((Stopwatch.GetTimestamp() - s_marks[slot]) * 1000 / Stopwatch.Frequency);
        }
    }
}

/*
 * Windows-only P/Invoke bindings for the high-resolution performance counter and for byte-size
 * formatting, plus wrappers that return the counter and frequency directly. The frequency is read
 * once, when the class is first initialized, and is kept in a public static field. Callers convert
 * a counter difference to seconds by dividing it by that field.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace NorvaVio.Server.Tools
{
    public static class InteropTools
    {
        #region Imports

        [DllImport("kernel32.dll")]
        public static extern bool QueryPerformanceCounter(out long performanceCount);
        [DllImport("kernel32.dll")]
        static extern bool QueryPerformanceFrequency(out long frequency);
        [DllImport("Shlwapi.dll", CharSet = CharSet.Auto)]
        public static extern void StrFormatByteSize(long fileSize,
                                                    [MarshalAs(UnmanagedType.LPTStr)] StringBuilder buffer,
                                                    int bufferSize);
        #endregion

        #region High Perf Timer

        public static long QueryPerformanceCounter()
        {
            long counter;
            // The native call's bool result is not checked; the value comes only through the out
            // parameter.
            QueryPerformanceCounter(out counter);
            return counter;
        }
        static long QueryPerformanceFrequency()
        {
            long frequency;
            QueryPerformanceFrequency(out frequency);
            return frequency;
        }
        /// <summary>
        /// Counts per second; for example, a difference of 5,000,000 counts at a frequency of
        /// 10,000,000 is 0.5 seconds.
        /// </summary>
        public static long performanceCounterFrequency = QueryPerformanceFrequency();
        #endregion
    }
}

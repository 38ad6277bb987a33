using System.Diagnostics;
using Mono.Unix.Native;

namespace Hashing
{
    /// <summary>
    /// Platform test and clocks for the socket helpers and the site log writer.
    /// </summary>
    internal static class Platform
    {
        private static readonly bool isLinux = DetectLinux();

        private static bool DetectLinux()
        {
            Utsname name;
            return Syscall.uname(out name) == 0 && name.sysname == "Linux";
        }

        /// <summary>
        /// True on Linux; false on the BSDs and macOS, which take the alternate socket flags.
        /// </summary>
        public static bool IsLinux()
        {
            return isLinux;
        }

        /// <summary>
        /// A monotonic clock in milliseconds.
        /// </summary>
        public static long MonotonicMilliseconds()
        {
            return Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
        }

        /// <summary>
        /// The same clock in seconds.
        /// </summary>
        public static long MonotonicSeconds()
        {
            return MonotonicMilliseconds() / 1000;
        }
    }
}

using System.Diagnostics;
using Mono.Unix.Native;

namespace Hashing
{
    /// <summary>
    /// Platform test and clocks for the socket helpers and the site log writer.
    /// </summary>
    internal static class C
    {
        private static readonly bool isLinux = IsLinux();

        private static bool IsLinux()
        {
            Utsname name;
            return Syscall.uname(out name) == 0 && name.sysname == "Linux";
        }

        /// <summary>
        /// True on Linux; false on the BSDs and macOS, which take the alternate socket flags.
        /// </summary>
        public static bool E()
        {
            return isLinux;
        }

        /// <summary>
        /// A monotonic clock in milliseconds.
        /// </summary>
        public static long I()
        {
            return Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
        }

        /// <summary>
        /// The same clock in seconds.
        /// </summary>
        public static long i()
        {
            return I() / 1000;
        }
    }
}

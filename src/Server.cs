/*
 * Holds fixed server settings as compile-time constants: buffer sizes, a temporary directory, and
 * Unix paths for the run directory, sockets and process id file, along with a byte-sized flag set,
 * a two-value channel type and an id-with-enabled record.
 */
using System;

namespace Hashing
{
    class Server
    {
        public const string ServerName = "Jexus";
        public const string Version = "5.8.2.16"; // Version

        #region constants

        public const string TempDirectory = "/tmp/jws-asp-temp";
        public const int SmallBufferSize = 128;
        public const int LargeBufferSize = 1024 * 5;
        /// <summary>
        /// Evaluates to 2112 bytes, which sits between the 128-byte small buffer and the 5120-byte
        /// large one.
        /// </summary>
        public const int MediumBufferSize = 512 + 1600;
        public const string HttpVersion = "HTTP/1.1";
        public const string RunDirectory = "/var/run/jexus/";
        public const string MessageSocketPath = "/var/run/jexus/jwsmsg_socket";
        public const string PhpServerPath = RunDirectory + "phpsvr";
        public const string LogSocketPath = "/var/run/jexus/jwslog_socket";
        public const string PidFilePath = "/var/run/jexus/jws.pid";

        #endregion

        /// <summary>
        /// Each member is a distinct bit, so values can be combined with bitwise OR.
        /// </summary>
        [Flags]
        public enum OptionFlags : byte
        {
            None = 0,
            Bit0 = 1,
            Bit1 = 2,
            Bit2 = 4,
            Bit7 = 128,
            Bit6 = 64
        }

        public enum Channel : byte
        {
            Primary = 1,
            Secondary = 2
        }

        public struct Descriptor
        {
            public int Id;
            public bool IsEnabled;
        }
    }
}

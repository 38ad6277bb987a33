/*
 * Runs the built Program.exe under mono as a child process and checks it from outside. One test
 * sends it datagram log records over its Unix socket, stops it with a signal and then reads the
 * files it wrote under logs/. The other runs a lone copy in an empty temporary folder and expects
 * a startup error and a nonzero exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Unix;
using Mono.Unix.Native;
using Xunit;

namespace Hashing
{
    public class LogServerTests
    {
        private static Process StartServer(string exe)
        {
            var info = new ProcessStartInfo("mono", exe) { UseShellExecute = false, RedirectStandardOutput = true };
            return Process.Start(info);
        }

        /// <summary>
        /// Builds one record: byte 0 is the type, byte 1 the site length, bytes 2 and 3 the text
        /// length high byte first, then the site and text bytes. For site "default" and a 110-byte
        /// text this gives 7, 0, 110 and 121 bytes in all. The casts keep only the low 8 bits, so a
        /// site over 255 bytes or a text over 65535 bytes does not fit.
        /// </summary>
        private static byte[] Record(byte type, string site, string text)
        {
            byte[] s = Encoding.UTF8.GetBytes(site), t = Encoding.UTF8.GetBytes(text);
            var r = new byte[4 + s.Length + t.Length];
            r[0] = type; r[1] = (byte)s.Length; r[2] = (byte)(t.Length >> 8); r[3] = (byte)t.Length;
            Buffer.BlockCopy(s, 0, r, 4, s.Length);
            Buffer.BlockCopy(t, 0, r, 4 + s.Length, t.Length);
            return r;
        }

        [Theory]
        [InlineData(Signum.SIGTERM)]
        [InlineData(Signum.SIGINT)]
        public void ServerWritesServerAndSiteLogsAndStopsOnSignal(Signum signal)
        {
            string dir = AppPaths.GetBaseDirectory();
            File.Delete(dir + "logs/jws.log");
            File.Delete(dir + "logs/default");
            using (Process server = StartServer(dir + "Program.exe"))
            {
                string output = "";
                // ReadLine blocks until the server prints, so this waits for four startup lines,
                // the last ending in "OK.".
                for (int i = 0; i < 4; i++) output += server.StandardOutput.ReadLine() + "\n";
                Assert.EndsWith("OK.\n", output);
                using (var client = new Socket(AddressFamily.Unix, SocketType.Dgram, ProtocolType.Unspecified))
                {
                    var endPoint = new UnixEndPoint(Server.LogSocketPath);
                    // Type 1 with an empty site is expected in logs/jws.log, and type 2 in a file
                    // under logs/ named after the site. An unlisted site such as "unknown" gets no
                    // file.
                    client.SendTo(Record(1, "", "server started"), endPoint);
                    for (int i = 0; i < 50; i++)
                        client.SendTo(Record(2, "default", "request " + i + new string('x', 100) + "\n"), endPoint);
                    client.SendTo(Record(2, "unknown", "dropped\n"), endPoint);
                }
                Thread.Sleep(1500); // signals start being heard a second after "OK."
                Syscall.kill(server.Id, signal);
                Assert.True(server.WaitForExit(10000));
                Assert.Equal(0, server.ExitCode);
            }
            Assert.False(File.Exists(Server.LogSocketPath));
            Assert.Matches(@"^\d\d-\d\d \d\d:\d\d:\d\d: server started\n$", File.ReadAllText(dir + "logs/jws.log"));
            string siteLog = File.ReadAllText(dir + "logs/default");
            // The test sent 50 records of 110 bytes, 5500 in all, so more than 4096 bytes must
            // have reached the file.
            Assert.True(siteLog.Length > 4096);
            Assert.StartsWith("request 0x", siteLog);
            Assert.EndsWith("request 49" + new string('x', 100) + "\n", siteLog);
            Assert.False(File.Exists(dir + "logs/unknown"));
        }

        [Fact]
        public void ServerWithoutConfigFileReportsErrorAndFails()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(dir);
            File.Copy(AppPaths.GetBaseDirectory() + "Program.exe", dir + "Program.exe");
            using (Process server = StartServer(dir + "Program.exe"))
            {
                // The output is read to the end before WaitForExit so a full pipe cannot stall the
                // child. No jws.conf sits beside this copy, so startup should fail.
                string output = server.StandardOutput.ReadToEnd();
                Assert.True(server.WaitForExit(10000));
                Assert.Contains("Log Server Error", output);
                Assert.NotEqual(0, server.ExitCode);
            }
            Directory.Delete(dir, true);
        }
    }
}

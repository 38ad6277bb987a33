/*
 * Exercises the raw-descriptor socket wrappers over real loopback TCP connections and a socket
 * pair. The tests cover connecting and failing to connect, waiting for readiness, and peeking.
 * They send single buffers, paired buffers and a header plus a file, with offsets and counts
 * advanced in place. They also detect a closed peer and set socket options and read them back.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Mono.Unix.Native;
using Xunit;

namespace Hashing
{
    public class SocketTests
    {
        /// <summary>A loopback TCP connection: the client from ConnectTcpSocket, the server side accepted.</summary>
        private static unsafe int[] Connect()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The last argument is a timeout. The listener's backlog completes the TCP handshake,
            // so this returns before Accept is called.
            int client = UnixSocketApis.ConnectTcpSocket("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, 2000);
            // Null address and length pointers leave the peer address unreported. Stopping the
            // listener afterwards closes only the listening socket, not the accepted one.
            int server = UnixSocketApis.Accept(listener.Server.Handle.ToInt32(), (void*)null, (int*)null);
            listener.Stop();
            return new[] { client, server };
        }

        private static string Receive(int socket, int count)
        {
            byte[] buffer = new byte[count];
            int errorCode = 0, received = 0;
            // A receive may return fewer bytes than asked, so the loop reads into the rest of the
            // buffer until count bytes have arrived.
            while (received < count)
                received += UnixSocketApis.ReceiveBytes(socket, buffer, received, count - received, ref errorCode);
            return Encoding.ASCII.GetString(buffer);
        }

        [Fact]
        public void ConnectReachesListenerAndFailsOtherwise()
        {
            int[] pair = Connect();
            // Descriptors 0 to 2 belong to the standard streams, so a real connection gets 3 or
            // above.
            Assert.True(pair[0] >= 3);
            Assert.True(UnixSocketApis.VerifyConnected(pair[0]));
            UnixSocketApis.Close(pair[0]);
            UnixSocketApis.Close(pair[1]);

            // Taking a free port and releasing it leaves nothing listening there, so both the
            // numeric and the named host must give -1.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Assert.Equal(-1, UnixSocketApis.ConnectTcpSocket("127.0.0.1", port, 2000));
            Assert.Equal(-1, UnixSocketApis.ConnectTcpSocket("localhost", port, 2000));
        }

        [Fact]
        public void DataPathSendsPeeksReceivesAndDetectsClosedPeers()
        {
            int[] pair = Connect();
            int client = pair[0], server = pair[1];
            // With nothing sent, the 20 ms wait returns 0; a ready socket gives 1.
            Assert.Equal(0, UnixSocketApis.WaitReadable(server, 20));
            Assert.Equal(1, UnixSocketApis.WaitWritable(client, 1000));

            Assert.Equal(3, UnixSocketApis.SendBytes(client, Encoding.ASCII.GetBytes("abc"), 0, 3));
            Assert.Equal(1, UnixSocketApis.WaitReadable(server, 1000));
            int available = 0;
            // QueryInputBytes returns 0 as its status and puts the count of queued bytes in its
            // ref argument.
            Assert.Equal(0, UnixSocketApis.QueryInputBytes(server, ref available));
            Assert.Equal(3, available);
            byte[] peeked = new byte[3];
            // Peeking leaves the bytes queued, so the Receive below still gets "abc".
            Assert.Equal(3, UnixSocketApis.TryPeek(server, peeked, 0, 3));
            Assert.Equal("abc", Encoding.ASCII.GetString(peeked));
            Assert.Equal("abc", Receive(server, 3));

            byte[] first = Encoding.ASCII.GetBytes("xx12"), second = Encoding.ASCII.GetBytes("345");
            int firstOffset = 2, firstCount = 2, secondOffset = 0, secondCount = 3;
            // Sends "12" from offset 2 of the first buffer and all of "345". Each offset moves
            // forward by the bytes sent and each count drops to zero, giving 4, 0, 3, 0.
            Assert.Equal(5, UnixSocketApis.SendBuffers(client, first, ref firstOffset, ref firstCount, second, ref secondOffset, ref secondCount));
            Assert.Equal(new[] { 4, 0, 3, 0 }, new[] { firstOffset, firstCount, secondOffset, secondCount });
            Assert.Equal("12345", Receive(server, 5));

            string path = Path.GetTempFileName();
            File.WriteAllText(path, "file body");
            int file = Syscall.open(path, OpenFlags.O_RDONLY);
            byte[] header = Encoding.ASCII.GetBytes("header;");
            int headerOffset = 0, headerCount = header.Length;
            long offset = 0, count = 9;
            // A call may send only part, so it is repeated until the header and file counters
            // reach zero; 7 header bytes and 9 file bytes go out.
            while (headerCount > 0 || count > 0)
                Assert.True(UnixSocketApis.SendHeaderAndFile(client, header, ref headerOffset, ref headerCount, file, ref offset, ref count) >= 0);
            offset = 0;
            count = 9;
            // A null header with a zero count sends only the file, again from offset 0. With the
            // first round that makes 25 bytes in total.
            Assert.Equal(9, UnixSocketApis.SendHeaderAndFile(client, null, ref headerOffset, ref headerCount, file, ref offset, ref count));
            Assert.Equal(0, count);
            Syscall.close(file);
            File.Delete(path);
            Assert.Equal("header;file bodyfile body", Receive(server, 25));

            UnixSocketApis.Close(server);
            // The first send after the peer closed can still succeed. The sleep waits for the
            // peer's reset, which makes the next send fail with -1.
            UnixSocketApis.SendBytes(client, header, 0, 1);
            System.Threading.Thread.Sleep(100);
            Assert.Equal(-1, UnixSocketApis.SendBytes(client, header, 0, 1));
            Assert.False(UnixSocketApis.VerifyConnected(client));
            UnixSocketApis.Close(client);

            int one = 0, other = 0;
            Assert.True(UnixSocketApis.CreateSocketPair(ref one, ref other));
            UnixSocketApis.Close(other);
            int errorCode = 0;
            // With the other end closed, ReceiveBytes is expected to return -1 rather than 0.
            Assert.Equal(-1, UnixSocketApis.ReceiveBytes(one, new byte[1], 0, 1, ref errorCode));
            UnixSocketApis.Close(one);
        }

        [Fact]
        public void SocketOptionsRoundTrip()
        {
            int[] pair = Connect();
            int fd = pair[0];
            int size = 0;
            Assert.Equal(0, UnixSocketApis.SetSendBufferSize(fd, 65536));
            UnixSocketApis.GetSendBufferSize(fd, ref size);
            // The kernel may round a buffer size up, so only a lower bound is checked.
            Assert.True(size >= 65536);
            Assert.Equal(0, UnixSocketApis.SetReceiveBufferSize(fd, 65536));
            UnixSocketApis.GetReceiveBufferSize(fd, ref size);
            Assert.True(size >= 65536);

            long milliseconds = 0;
            Assert.Equal(0, UnixSocketApis.SetSendTimeout(fd, 2500));
            UnixSocketApis.GetSendTimeout(fd, ref milliseconds);
            // Timeouts are set and read back in milliseconds and must match exactly.
            Assert.Equal(2500, milliseconds);
            Assert.Equal(0, UnixSocketApis.SetReceiveTimeout(fd, 2500));
            UnixSocketApis.GetReceiveTimeout(fd, ref milliseconds);
            Assert.Equal(2500, milliseconds);

            bool enabled = false;
            Assert.Equal(0, UnixSocketApis.SetReuseAddress(fd, true));
            UnixSocketApis.GetReuseAddress(fd, ref enabled);
            Assert.True(enabled);
            enabled = false;
            Assert.Equal(0, UnixSocketApis.SetNoDelay(fd, true));
            UnixSocketApis.GetNoDelay(fd, ref enabled);
            Assert.True(enabled);
            enabled = false;
            Assert.Equal(0, UnixSocketApis.SetCork(fd, true));
            UnixSocketApis.GetCork(fd, ref enabled);
            Assert.True(enabled);

            var linger = new LingerOption(false, 0);
            Assert.Equal(0, UnixSocketApis.SetLinger(fd, true, 5));
            UnixSocketApis.GetLinger(fd, ref linger);
            Assert.True(linger.Enabled);
            Assert.Equal(5, linger.LingerTime);

            bool blocking = false;
            UnixSocketApis.SetNonBlocking(fd, true);
            UnixSocketApis.GetNonBlocking(fd, ref blocking);
            // The ref value reports true after non-blocking mode is enabled and false after it is
            // turned off.
            Assert.True(blocking);
            UnixSocketApis.SetNonBlocking(fd, false);
            UnixSocketApis.GetNonBlocking(fd, ref blocking);
            Assert.False(blocking);

            // SetKeepAliveTime returns the value in effect, at least the 30 asked for, and the
            // getter must report the same value.
            int kept = UnixSocketApis.SetKeepAliveTime(fd, 30);
            Assert.True(kept >= 30);
            Assert.Equal(kept, UnixSocketApis.GetKeepAliveTime(fd));
            UnixSocketApis.Close(pair[0]);
            UnixSocketApis.Close(pair[1]);
        }
    }
}

/*
 * Drives the OpenSSL server wrappers against the openssl command-line tool. Each case makes a
 * self-signed certificate and builds a server context. It then lets s_client connect to a loopback
 * listener and runs the handshake on the accepted descriptor. From there it either moves data and
 * a file over the session, or checks which certificate, protocol or error a context yields. Finish
 * follows only a successful Accept; it frees the session and descriptor, then ends the client to
 * collect what it printed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Mono.Unix.Native;
using Xunit;

namespace Hashing
{
    public class TlsTests
    {
        /// <summary>
        /// The folder is static, so every test in the class shares it. It is never deleted, so
        /// certificate files from all cases collect there.
        /// </summary>
        private static readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tls-" + Guid.NewGuid().ToString("N"))).FullName + "/";

        private static Process Run(string arguments)
        {
            // Standard input stays redirected so a test can type into s_client and end it by
            // closing the stream.
            var info = new ProcessStartInfo("openssl", arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            Process process = Process.Start(info);
            // a hung handshake ends when the client is killed
            Task.Delay(20000).ContinueWith(t => { try { process.Kill(); } catch { } });
            return process;
        }

        private static string[] MakeCertificate(string name)
        {
            string cert = dir + name + ".crt", key = dir + name + ".key";
            // Writes a 2048-bit RSA key without a passphrase and a certificate valid for one day
            // whose subject is CN=name. The call waits for the tool to exit, so both files exist
            // on return.
            Process req = Run("req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=" + name + " -keyout " + key + " -out " + cert);
            req.WaitForExit();
            return new[] { cert, key };
        }

        private static IntPtr CreateContext(string name, string protocols = "tlsv1.2")
        {
            string[] files = MakeCertificate(name);
            // The array holds the host names the context is created for; here it holds only the
            // certificate's own name.
            return OpenSslNative.CreateServerContext(files[0], files[1], protocols, new[] { name });
        }

        /// <summary>Starts s_client against a loopback listener and hands back the TLS session the server accepted, or zero.</summary>
        private static unsafe IntPtr Accept(IntPtr context, string clientOptions, out Process client, out int fd)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // s_client is started first because the accept below blocks until it connects.
            client = Run("s_client -connect 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + " " + clientOptions);
            fd = UnixSocketApis.Accept(listener.Server.Handle.ToInt32(), (void*)null, (int*)null);
            listener.Stop();
            IntPtr ssl = OpenSslNative.SslNew(context);
            OpenSslNative.SslSetFd(ssl, fd);
            // A return of 1 means the handshake completed. On any other result the session and
            // descriptor are freed here and zero is returned, so callers must not pass that result
            // to Finish.
            if (OpenSslNative.SslAccept(ssl) == 1) return ssl;
            OpenSslNative.CloseSession(ssl);
            UnixSocketApis.Close(fd);
            return IntPtr.Zero;
        }

        private static string Finish(IntPtr ssl, Process client, int fd)
        {
            OpenSslNative.CloseSession(ssl);
            UnixSocketApis.Close(fd);
            // Closing standard input makes s_client quit, so ReadToEnd can return everything it
            // printed.
            client.StandardInput.Close();
            string output = client.StandardOutput.ReadToEnd();
            client.WaitForExit();
            return output;
        }

        [Fact]
        public unsafe void ServerSessionReadsAndRepliesOverTls()
        {
            IntPtr context = CreateContext("main.test");
            Process client;
            int fd;
            IntPtr ssl = Accept(context, "-servername main.test", out client, out fd);
            Assert.NotEqual(IntPtr.Zero, ssl);
            Assert.True(OpenSslNative.IsHandshakeFinished(ssl));

            client.StandardInput.Write("hello\n");
            client.StandardInput.Flush();
            byte[] received = new byte[6];
            fixed (byte* p = received)
            {
                // Peek returns the six bytes without consuming them. The buffer is then cleared so
                // the later check proves TryReceive refilled it.
                Assert.Equal(6, UnixSocketApis.Peek(ssl, p, 6));
                Assert.Equal("hello\n", Encoding.ASCII.GetString(received));
                Array.Clear(received, 0, 6);
                Assert.Equal(6, UnixSocketApis.TryReceive(ssl, p, 0, 6));
            }
            Assert.Equal("hello\n", Encoding.ASCII.GetString(received));

            byte[] reply = Encoding.ASCII.GetBytes("reply\n");
            Assert.Equal(6, UnixSocketApis.SendBytes(ssl, reply, 0, reply.Length));
            File.WriteAllText(dir + "body.txt", "file body\n");
            int file = Syscall.open(dir + "body.txt", OpenFlags.O_RDONLY);
            byte[] header = Encoding.ASCII.GetBytes("header\n");
            int headerOffset = 0, headerCount = header.Length;
            long offset = 0, count = 10;
            // Here each call must send at least one byte, so a zero result fails the test, unlike
            // the plain socket test where zero is allowed.
            while (headerCount > 0 || count > 0)
                Assert.True(UnixSocketApis.SendHeaderAndFile(ssl, header, ref headerOffset, ref headerCount, file, ref offset, ref count) > 0);
            Syscall.close(file);

            // The client must see the reply, then the header, then the file body, in that order.
            Assert.Contains("reply\nheader\nfile body\n", Finish(ssl, client, fd));
        }

        [Fact]
        public void ContextsFollowHostNamesProtocolsAndErrors()
        {
            // each client gets the certificate of the name it asked for
            IntPtr first = CreateContext("first.test");
            // All three handshakes below run on the first context, yet each client must see the
            // certificate for the name it sent. The certificate is therefore chosen by that name
            // among the contexts created.
            CreateContext("second.test");
            // a context that keeps one of its names when the other is registered again
            string[] kept = MakeCertificate("kept.test");
            // This context covers two names. Registering "moved.test" again afterwards must leave
            // "kept.test" still served with this certificate.
            OpenSslNative.CreateServerContext(kept[0], kept[1], "tlsv1.2", new[] { "kept.test", "moved.test" });
            CreateContext("moved.test");
            foreach (string name in new[] { "first.test", "second.test", "kept.test" })
            {
                Process client;
                int fd;
                IntPtr ssl = Accept(first, "-servername " + name, out client, out fd);
                Assert.Contains("subject=CN = " + name + "\n", Finish(ssl, client, fd));
            }

            // the protocol list is applied
            Process c;
            int f;
            IntPtr session = Accept(CreateContext("tls12.test", "tlsv1.2"), "-tls1_2 -servername tls12.test", out c, out f);
            Assert.NotEqual(IntPtr.Zero, session);
            Finish(session, c, f);
            // The server allows only TLS 1.0 while the client insists on 1.2, so the handshake
            // fails. Accept then returns zero after closing its side, and the client is waited
            // for.
            Assert.Equal(IntPtr.Zero, Accept(CreateContext("tls10.test", "tlsv1"), "-tls1_2 -servername tls10.test", out c, out f));
            c.WaitForExit();
            // without a protocol list, TLS 1.2 is taken
            session = Accept(CreateContext("default.test", null), "-tls1_2 -servername default.test", out c, out f);
            Assert.NotEqual(IntPtr.Zero, session);
            Finish(session, c, f);

            // a host registered again gets a context that still completes a handshake
            CreateContext("twice.test");
            session = Accept(CreateContext("twice.test"), "-servername twice.test", out c, out f);
            Assert.NotEqual(IntPtr.Zero, session);
            Finish(session, c, f);

            string[] files = MakeCertificate("errors.test");
            // An unknown cipher list in the optional fifth argument and a missing certificate file
            // must both throw.
            Assert.ThrowsAny<Exception>(() => OpenSslNative.CreateServerContext(files[0], files[1], "tlsv1.2", new[] { "errors.test" }, "NO-SUCH-CIPHER"));
            Assert.ThrowsAny<Exception>(() => OpenSslNative.CreateServerContext(dir + "missing.crt", files[1], "tlsv1.2", new[] { "errors.test" }));
        }
    }
}

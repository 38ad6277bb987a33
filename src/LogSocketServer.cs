/*
 * Receives log datagrams on a Unix domain socket at Server.LogSocketPath and routes each to either
 * the server log or a per-site RotatingLogWriter. The constructor removes a leftover socket file
 * and resolves the log directory from jws.conf. It also creates one writer for each file in
 * SiteConfigDir, keyed by that file name. StartListening binds the socket and starts ReceiveLoop
 * on a background thread. Stop sets the stop flag, closes the socket, aborts the thread if it is
 * still alive, disposes the writers and deletes the socket file. Each datagram begins with a
 * 4-byte header: a type byte, a site-name length, and a big-endian 16-bit payload length.
 */
using System;
using System.Threading;
using System.Text;
using System.IO;
using Mono.Unix;
using Mono.Unix.Native;

namespace Hashing {
    internal sealed class LogSocketServer {
        private int socketFd; // socket
        private readonly LogFile serverLog;
        private Thread serverThread; // server thread
        private bool stopRequested; // stop sign
        /// <summary>
        /// Created lazily; CompareExchange keeps whichever instance was stored first if two callers
        /// race, and the other new object is discarded.
        /// </summary>
        private static LogSocketServer instance;

        public static LogSocketServer GetInstance() {
            if (instance == null) {
                System.Threading.Interlocked.CompareExchange<LogSocketServer>(ref instance, new LogSocketServer(), null);
            }
            return instance;
        }

        public static LogSocketServer Instance {
            get { return GetInstance(); }
        }

        [System.Runtime.InteropServices.DllImport("libc", EntryPoint="unlink", SetLastError=true)]
        private static extern int Unlink([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] System.String path);

        /// <summary>
        /// An absolute path ending in a separator; it is the prefix for jws.log and for every site
        /// log file.
        /// </summary>
        private readonly String logDir = "";
        /// <summary>
        /// Filled only in the constructor and read on the receive thread; a datagram's site name
        /// must equal a config file name to be written.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, RotatingLogWriter> siteWriters = new System.Collections.Generic.Dictionary<string, RotatingLogWriter>();
    
        private LogSocketServer()
        {
            // make sure socket deleted
            if (File.Exists(Server.LogSocketPath)) {
                try {
                    // Both removal calls sit in one try; any exception is swallowed so
                    // construction continues.
                    Unlink(Server.LogSocketPath);
                    File.Delete(Server.LogSocketPath);
                } catch {}
            }

            String conf = AppPaths.GetBaseDirectory() + "jws.conf";
            logDir = ConfigFileReader.ReadValue(conf, "SiteLogDir");
            if (String.IsNullOrEmpty(logDir))
                logDir = AppPaths.GetBaseDirectory() + "logs/";
            // Only a leading '/' counts as absolute: SiteLogDir "mylogs" becomes the base
            // directory plus "mylogs", and is then normalised and given a trailing separator.
            if (!( logDir[0]=='/' ))
                logDir = AppPaths.GetBaseDirectory() + logDir;
            logDir = Path.GetFullPath(logDir);
            if (!logDir.EndsWith(""+Path.DirectorySeparatorChar))
                logDir+=Path.DirectorySeparatorChar;
            LogFile logFile = new LogFile();
            logFile.Path = logDir + "jws.log";
			serverLog = logFile;
            // auto add all configuration
            String dir = ConfigFileReader.ReadValue(conf, "SiteConfigDir");
            if (!String.IsNullOrEmpty(dir)) {
                LoadSiteConfigs(dir);
            }
        }

        ~LogSocketServer()
        {
            Stop();
        }
    
        public void StartListening()
        {
            // create server socket
            socketFd = UnixSocketApis.BindUnixSocket(Server.LogSocketPath);
            // A zero descriptor is treated as failure; RunLogServer catches the exception and
            // exits with -1.
            if (socketFd == 0) throw new Exception("Create socket error.");
            // ACCESSPERMS sets permission bits 0777 on the socket file, so processes under any
            // user can send to it.
            Syscall.chmod(Server.LogSocketPath, FilePermissions.S_IFSOCK | FilePermissions.ACCESSPERMS);
            if (serverThread != null) { // created already
                try {
					serverThread.Abort();
					return;
				} catch {}
			}

            // A background thread does not keep the process alive on its own.
            serverThread = new Thread(ReceiveLoop)
            {
                IsBackground = true,
                Priority = ThreadPriority.AboveNormal
            };
            serverThread.Start();
        }

        public bool IsRunning
        {
            get
            {
                // IsRunning is false once the thread is missing, stopped or asked to stop, or once
                // stopRequested is set; the host's wait loop polls it.
                if (serverThread == null || (serverThread.ThreadState & System.Threading.ThreadState.Stopped) == System.Threading.ThreadState.Stopped || 
                    (serverThread.ThreadState & System.Threading.ThreadState.StopRequested) == System.Threading.ThreadState.StopRequested)
                    return false;
            
			    return !stopRequested;
            }
        }

        public void Stop()
        {
            stopRequested = true;
            // Shutting down and closing the socket first makes pending receives fail, so the loop
            // can notice stopRequested and exit.
            if (socketFd != 0) {
                try { UnixSocketApis.Shutdown(socketFd,UnixSocketApis.ShutdownReadWrite); UnixSocketApis.Close(socketFd); }
                catch {}
                socketFd = 0;
            }
            if (serverThread != null) {
                try {
                    // The short sleep lets the loop end by itself before an abort is tried; Join
                    // then waits at most 500 ms.
                    Thread.Sleep(50);
                    if ((serverThread.ThreadState & System.Threading.ThreadState.Stopped) != System.Threading.ThreadState.Stopped) {
                        serverThread.Abort();
                        serverThread.Join(500);
                    }
                }
                catch (System.Threading.ThreadAbortException) {
                    // If the abort lands on the calling thread, ResetAbort cancels it, and Stop
                    // returns without disposing writers or removing the socket file.
                    System.Threading.Thread.ResetAbort();
                    return;
                }
                catch {}
                serverThread = null;
            }
            // Writers are disposed but left in the dictionary.
            foreach (RotatingLogWriter hf in siteWriters.Values) {
                try { hf.Dispose();} catch {}
            }
            // make sure socket deleted
            if (File.Exists(Server.LogSocketPath)) {
                try {
                    Unlink(Server.LogSocketPath);
                    File.Delete(Server.LogSocketPath);
                } catch {}
            }
        }

        private void ReceiveLoop() {
            // server prepare buffer
            byte[] bf = new byte[65536];
            byte[] peer = new byte[UnixSocketApis.SockAddrUnLength()];
            while ( !stopRequested) {
                int count;
                // wait for clients
                try {
                    int size;
                    unsafe
                    {
                        fixed (byte *p=bf,pp=peer) {
                            int zero=0;
                            // With the don't-wait flag, any result shorter than the 4-byte header
                            // is skipped and the loop polls again; negative returns fall under
                            // this too.
                            size = UnixSocketApis.RecvFrom(socketFd,p,bf.Length,UnixSocketApis.MsgDontWait,pp,ref zero);
                        }
                    }
                    if (size < 4) {
                        continue;
                    }
                }
                catch (Exception) {
                    if (stopRequested) return;
                    continue;
                }
                // Bytes 2 and 3 form the big-endian payload length, so 0x01 then 0x2C gives 300.
                count = (bf[2] << 8) + bf[3];
                // Type 0x01 carries server-log text at offset 4, and type 0x02 carries site data
                // with bf[1] as the name length; any other type is dropped.
                if (bf[0] == 0x01) {
                    WriteServerLog(bf, count);
                }
                else if (bf[0] == 0x02) {
                    WriteSiteLog(bf[1],count,bf);
                }
            }
        }

        private void WriteSiteLog(int site_length, int data_length, byte[] data) {
            if (site_length < 1 || data_length < 1) return;
            // The name starts at offset 4 and the payload follows it. For example, a site length
            // of 8 and a payload of 300 need 312 bytes, and the payload is written from offset 12.
            if (site_length + data_length + 4 > data.Length) return;
            string site = System.Text.Encoding.Default.GetString(data, 4, site_length);
            RotatingLogWriter writer;
            // Names with no matching writer are silently dropped.
            if (!siteWriters.TryGetValue(site, out writer)) return;
            writer.Write(data, site_length + 4, data_length, false);
        }

        private void WriteServerLog(byte[] data, int length) {
            // Rejects an empty payload or one that would run past the buffer after the 4-byte
            // header.
            if (length < 1 || length + 4 > data.Length) return;
            if (serverLog == null) return;
            serverLog.Log(Encoding.Default.GetString(data, 4, length));
        }

        /// <summary>
        /// Lets in-process callers write to the same jws.log that type-1 datagrams reach.
        /// </summary>
        public void WriteLog(String data) {
            if (serverLog == null) return;
            serverLog.Log(data);
        }

        private void LoadSiteConfigs(String fldr) {
            // A relative folder is resolved against the base directory, the same way SiteLogDir
            // is.
            if (!fldr.StartsWith("/")) fldr = AppPaths.GetBaseDirectory() + fldr;
            fldr = Path.GetFullPath(fldr);
            String[] fns = Directory.GetFiles(fldr);
            foreach (string filename in fns) {
                string fn = Path.GetFileName(filename);
                if (fn == null) {
                    continue;
                }
                // Skips names that begin with '.' or '~'.
                if (fn[0] == '.' || fn[0] == '~') {
                    continue;
                }
				RotatingLogWriter writer = new RotatingLogWriter( logDir + fn);
                // The file name serves both as the dictionary key and as the log file name, so a
                // config named "site1" logs to logDir plus "site1".
                siteWriters[fn] = writer;
            }
        }
    }
}

/*
 * Wraps libc socket, file and poll calls through P/Invoke and Mono.Unix for TCP and Unix-domain
 * sockets, and adds parallel send and receive paths that go through an OpenSSL session handle. The
 * static constructor fixes the flag and option numbers that the wrappers pass to the kernel: Linux
 * values first, a second set when Platform.IsLinux() is false, then per-key overrides read from
 * os.def in the base directory. It also probes the sockaddr_un layout by binding a temporary
 * socket. Most send helpers use non-blocking flags and turn transient errno values into 0 so the
 * caller can retry, and other failures into -1, advancing the offset and count pairs passed by ref
 * by what actually left. File sending uses a sendfile delegate chosen at startup, and on 32-bit
 * processes it falls back to read-and-send copying for large offsets.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using Mono.Unix.Native;

namespace Hashing
{
  [SuppressUnmanagedCodeSecurity]
  internal sealed partial class UnixSocketApis
  {
    /// <summary>
    /// The const values are the same on every platform. The static readonly fields below are set
    /// only in the static constructor, where they can differ by platform or come from os.def.
    /// </summary>
    public const ushort PfUnix = 1;
    public const ushort AfUnix = 1;
    public const ushort AfInet = 2;
    public const ushort AfSnaFamily = 23;
    public const int SockBufferUnit = 4;
    public const int ShutdownReadWrite = 2;
    public const int EAgain = 11;
    public const int FcntlGetFlags = 3;
    public const int FcntlGetFd = 1;
    /// <summary>
    /// SockStream and SockDgram are fixed in the static constructor and can be replaced by
    /// SOCK_STREAM or SOCK_DGRAM lines in os.def.
    /// </summary>
    public static readonly ushort SockStream;
    public static readonly ushort SockDgram;
    public const ushort AfUnspec = 0;
    public const ushort IpprotoTcp = 6;
    public const ushort IpprotoUdp = 17;
    public static readonly int TcpNoDelay;
    public static readonly int TcpCork;
    public static readonly int MsgOob;
    public static readonly int MsgPeek;
    public static readonly int MsgWaitAll;
    /// <summary>
    /// SetNonBlocking and GetNonBlocking test and change this file-status bit. It is 2048 on Linux
    /// and 4 otherwise, unless os.def supplies another ushort.
    /// </summary>
    public static readonly ushort ONonBlock;
    public static readonly int SoSndBuf;
    public static readonly int SoRcvBuf;
    public static readonly int SoReuseAddr;
    public static readonly int SoSndTimeo;
    public static readonly int SoRcvTimeo;
    public static readonly int SoLinger;
    public static readonly int SoError;
    /// <summary>
    /// This is the level argument passed with every SO_* option below. Because it is a ushort, the
    /// non-Linux value ushort.MaxValue is 65535.
    /// </summary>
    public static readonly ushort SolSocket;
    public static readonly int MsgDontWait;
    /// <summary>
    /// The value is 0 when DetectSunPathLayout could bind a 110-byte address, and 1 when it could
    /// not. SockAddrUnLength and BuildSunPath use it to choose the address size and the byte that
    /// holds the family.
    /// </summary>
    public static readonly int SunPathLayout;
    /// <summary>
    /// The static constructor picks this once: SendFileLinux by default, or SendFileBsd when
    /// Platform.IsLinux() is false. SendFileWithOffset calls it for everything except the 32-bit
    /// large-offset case.
    /// </summary>
    private static readonly UnixSocketApis.FileSender SendFileImplementation;
    /// <summary>
    /// The static constructor resets this optional sink to null.
    /// </summary>
    public static Action<string> LogHandler;

    /// <summary>
    /// Every import sets SetLastError = true, so after a failed call the caller can read the errno
    /// value through Stdlib.GetLastError or Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("libc", EntryPoint = "socket", SetLastError = true)]
    public static extern int Socket(int domain, int type, int protocol);

    [DllImport("libc", EntryPoint = "connect", SetLastError = true)]
    public static extern int Connect(int socket, byte[] address, uint addressLength);

    [DllImport("libc", EntryPoint = "bind", SetLastError = true)]
    public static extern int Bind(int socket, byte[] address, uint addressLength);

    [DllImport("libc", EntryPoint = "listen", SetLastError = true)]
    public static extern int Listen(int socket, int backlog);

    /// <summary>
    /// Both Accept overloads bind to the same libc entry point. This one takes an untyped address
    /// buffer, and the next one takes a SockAddrIn pointer.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("libc", EntryPoint = "accept", SetLastError = true)]
    public static extern unsafe int Accept(int socket, void* address, int* addressLength);

    [DllImport("libc", EntryPoint = "accept", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int Accept(int socket, UnixSocketApis.SockAddrIn* address, int* addressLength);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("libc", EntryPoint = "getsockopt", SetLastError = true)]
    public static extern unsafe int GetSockOpt(int socket, int level, int optionName, void* optionValue, int* optionLength);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("libc", EntryPoint = "setsockopt", SetLastError = true)]
    public static extern unsafe int SetSockOpt(int socket, int level, int optionName, void* optionValue, int optionLength);

    [DllImport("libc", EntryPoint = "recvmsg", SetLastError = true)]
    public static extern unsafe int RecvMsg(int socket, UnixSocketApis.MsgHdr* message, int flags);

    [DllImport("libc", EntryPoint = "sendmsg", SetLastError = true)]
    public static extern unsafe int SendMsg(int socket, UnixSocketApis.MsgHdr* message, int flags);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("libc", EntryPoint = "writev", SetLastError = true)]
    public static extern unsafe int WriteV(int socket, void* vectors, int vectorCount);

    [DllImport("libc", EntryPoint = "getpeername", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int GetPeerName(int socket, IntPtr address, ref int addressLength);

    [DllImport("libc", EntryPoint = "getsockname", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int GetSockName(int socket, IntPtr address, ref int addressLength);

    [DllImport("libc", EntryPoint = "recv", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int Recv(int socket, byte* buffer, IntPtr length, int flags);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("libc", EntryPoint = "send", SetLastError = true)]
    public static extern unsafe int Send(int socket, byte* buffer, IntPtr length, int flags);

    /// <summary>
    /// This overload has the Linux argument order, output descriptor first. The kernel moves offset
    /// forward through the ref by the number of bytes it sent.
    /// </summary>
    [DllImport("libc", EntryPoint = "sendfile", SetLastError = true)]
    private static extern int NativeSendFile(int outFd, int inFd, ref long offset, IntPtr count);

    /// <summary>
    /// This overload has the BSD argument order, file descriptor first. The byte count comes back
    /// through sentBytes rather than through the offset.
    /// </summary>
    [DllImport("libc", EntryPoint = "sendfile", SetLastError = true)]
    private static extern unsafe int NativeSendFile(
      int fileFd,
      int socket,
      long offset,
      IntPtr count,
      void* headersAndTrailers,
      long* sentBytes,
      int flags);

    [DllImport("libc", EntryPoint = "sendto", SetLastError = true)]
    public static extern unsafe int SendTo(
      int socket,
      byte* buffer,
      int length,
      int flags,
      byte* address,
      int addressLength);

    [DllImport("libc", EntryPoint = "recvfrom", SetLastError = true)]
    public static extern unsafe int RecvFrom(
      int socket,
      byte* buffer,
      int length,
      int flags,
      byte* address,
      ref int addressLength);

    [DllImport("libc", EntryPoint = "shutdown", SetLastError = true)]
    public static extern int Shutdown(int socket, int how);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("libc", EntryPoint = "close", SetLastError = true)]
    public static extern int Close(int fd);

    [DllImport("libc", EntryPoint = "ioctl", SetLastError = true)]
    public static extern unsafe int Ioctl(int fd, int request, void* argument);

    [DllImport("libc", EntryPoint = "open", SetLastError = true)]
    public static extern int Open(string path, int flags, int mode);

    [DllImport("libc", EntryPoint = "read", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe IntPtr Read(int fd, void* buffer, IntPtr count);

    [DllImport("libc", EntryPoint = "write", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe IntPtr Write(int fd, void* buffer, IntPtr count);

    /// <summary>
    /// On success libc writes the two connected descriptors into sockets[0] and sockets[1].
    /// </summary>
    [DllImport("libc", EntryPoint = "socketpair", SetLastError = true)]
    public static extern int SocketPair(
      int domain,
      int type,
      int protocol,
      [MarshalAs(UnmanagedType.LPArray)] int[] sockets);

    [DllImport("libc", EntryPoint = "poll", SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int Poll(Pollfd* fds, int count, int timeout);

    /// <summary>
    /// This runs once before the class is first used, and the order of its steps matters. The Linux
    /// defaults come first, then the layout probe (which needs SockDgram from the line above), then
    /// the non-Linux overrides, and last the os.def overrides. Because the probe runs before os.def
    /// is read, a SOCK_DGRAM override in os.def has no effect on the probe.
    /// </summary>
    static UnixSocketApis()
    {
      UnixSocketApis.SockStream = 1;
      UnixSocketApis.SockDgram = 2;
      UnixSocketApis.TcpNoDelay = 1;
      UnixSocketApis.TcpCork = 3;
      UnixSocketApis.MsgOob = 1;
      UnixSocketApis.MsgPeek = 2;
      UnixSocketApis.MsgWaitAll = 256;
      UnixSocketApis.ONonBlock = 2048;
      UnixSocketApis.SoSndBuf = 4097;
      UnixSocketApis.SoRcvBuf = 4098;
      UnixSocketApis.SoReuseAddr = 4;
      UnixSocketApis.SoSndTimeo = 4101;
      UnixSocketApis.SoRcvTimeo = 4102;
      UnixSocketApis.SoLinger = 128;
      UnixSocketApis.SoError = 4;
      UnixSocketApis.SolSocket = 1;
      UnixSocketApis.MsgDontWait = 16384;
      // This is the default sender. It is replaced below when Platform.IsLinux() is false.
      UnixSocketApis.SendFileImplementation = new UnixSocketApis.FileSender(UnixSocketApis.SendFileLinux);
      UnixSocketApis.LogHandler = null;
      // This step must follow the SockDgram assignment, because the probe creates a datagram
      // socket with that type.
      UnixSocketApis.SunPathLayout = UnixSocketApis.DetectSunPathLayout();
      // When Platform.IsLinux() is false, the alternate flag values and the BSD-style sendfile
      // replace the defaults set above. The os.def file below can still override both sets.
      if (!Platform.IsLinux())
      {
        UnixSocketApis.MsgDontWait = 131072;
        UnixSocketApis.ONonBlock = 4;
        UnixSocketApis.SolSocket = ushort.MaxValue;
        UnixSocketApis.SoSndBuf = 4097;
        UnixSocketApis.SoRcvBuf = 4098;
        UnixSocketApis.SoReuseAddr = 4;
        UnixSocketApis.SoSndTimeo = 4101;
        UnixSocketApis.SoRcvTimeo = 4102;
        UnixSocketApis.SoLinger = 128;
        UnixSocketApis.SendFileImplementation = new UnixSocketApis.FileSender(UnixSocketApis.SendFileBsd);
      }
      // os.def is optional. Each non-empty line has the form KEY:VALUE, for example "SO_SNDBUF:
      // 4097" sets SoSndBuf to 4097. Keys are matched case-sensitively, and unknown keys are
      // ignored.
      string path = AppPaths.GetBaseDirectory() + "os.def";
      if (File.Exists(path))
      {
        using (FileStream fileStream = File.Open(path, FileMode.Open, FileAccess.Read))
        {
          using (StreamReader streamReader = new StreamReader(fileStream))
          {
            for (string str1 = streamReader.ReadLine(); str1 != null; str1 = streamReader.ReadLine())
            {
              if (!string.IsNullOrEmpty(str1))
              {
                // Empty parts are dropped, so ":5" yields one part and "A::5" yields two parts. A
                // line such as "A:1:2" yields three parts and is skipped by the length check
                // below.
                string[] strArray = str1.Split(new char[1]
                {
                  ':'
                }, StringSplitOptions.RemoveEmptyEntries);
                // Only lines that split into exactly a key and a value are used; every other line
                // moves on to the next one.
                if (strArray.Length == 2)
                {
                  string key = strArray[0].Trim();
                  string str2 = strArray[1].Trim();
                  if (!string.IsNullOrEmpty(key))
                  {
                    if (!string.IsNullOrEmpty(str2))
                    {
                      int result1 = 0;
                      ushort result2 = 0;
                      // If a value does not parse, the value set earlier is kept. SOCK_STREAM,
                      // SOCK_DGRAM, SOL_SOCKET and O_NONBLOCK parse as ushort, so a negative value
                      // or one above 65535 is ignored for them; the other keys parse as int.
                      switch (key)
                      {
                        case "SOCK_STREAM":
                          // TryParse reads the untrimmed part, but the default integer style still
                          // accepts leading and trailing spaces.
                          if (ushort.TryParse(strArray[1], out result2))
                          {
                            UnixSocketApis.SockStream = result2;
                            break;
                          }
                          break;
                        case "SOCK_DGRAM":
                          if (ushort.TryParse(strArray[1], out result2))
                          {
                            UnixSocketApis.SockDgram = result2;
                            break;
                          }
                          break;
                        case "SO_SNDBUF":
                          if (int.TryParse(strArray[1], out result1))
                          {
                            UnixSocketApis.SoSndBuf = result1;
                            break;
                          }
                          break;
                        case "SO_RCVBUF":
                          if (int.TryParse(strArray[1], out result1))
                          {
                            UnixSocketApis.SoRcvBuf = result1;
                            break;
                          }
                          break;
                        case "SO_SNDTIMEO":
                          if (int.TryParse(strArray[1], out result1))
                          {
                            UnixSocketApis.SoSndTimeo = result1;
                            break;
                          }
                          break;
                        case "SO_RCVTIMEO":
                          if (int.TryParse(strArray[1], out result1))
                          {
                            UnixSocketApis.SoRcvTimeo = result1;
                            break;
                          }
                          break;
                        case "SO_LINGER":
                          if (int.TryParse(strArray[1], out result1))
                          {
                            UnixSocketApis.SoLinger = result1;
                            break;
                          }
                          break;
                        case "SO_REUSEADDR":
                          if (int.TryParse(strArray[1], out result1))
                          {
                            UnixSocketApis.SoReuseAddr = result1;
                            break;
                          }
                          break;
                        case "SO_ERROR":
                          if (int.TryParse(strArray[1], out result1))
                          {
                            UnixSocketApis.SoError = result1;
                            break;
                          }
                          break;
                        case "TCP_NODELAY":
                          if (int.TryParse(strArray[1], out result1))
                          {
                            UnixSocketApis.TcpNoDelay = result1;
                            break;
                          }
                          break;
                        case "TCP_CORK":
                          if (int.TryParse(strArray[1], out result1))
                          {
                            UnixSocketApis.TcpCork = result1;
                            break;
                          }
                          break;
                        case "MSG_OOB":
                          if (int.TryParse(strArray[1], out result1))
                          {
                            UnixSocketApis.MsgOob = result1;
                            break;
                          }
                          break;
                        case "MSG_PEEK":
                          if (int.TryParse(strArray[1], out result1))
                          {
                            UnixSocketApis.MsgPeek = result1;
                            break;
                          }
                          break;
                        case "MSG_WAITALL":
                          if (int.TryParse(strArray[1], out result1))
                          {
                            UnixSocketApis.MsgWaitAll = result1;
                            break;
                          }
                          break;
                        case "SOL_SOCKET":
                          if (ushort.TryParse(strArray[1], out result2))
                          {
                            UnixSocketApis.SolSocket = result2;
                            break;
                          }
                          break;
                        case "O_NONBLOCK":
                          if (ushort.TryParse(strArray[1], out result2))
                          {
                            UnixSocketApis.ONonBlock = result2;
                            break;
                          }
                          break;
                      }
                    }
                  }
                  else
                    continue;
                }
                else
                  continue;
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// This probe binds a datagram Unix socket to a random path under /tmp, using a 110-byte
    /// address with AfUnix written as a native short in the first two bytes. It returns 0 when bind
    /// accepts that address and 1 when it does not. The socket is closed either way, and any error
    /// while deleting the path file is swallowed.
    /// </summary>
    private static unsafe int DetectSunPathLayout()
    {
      // The "N" format gives 32 hex digits, so the path is 37 ASCII bytes and fits easily.
      string str = "/tmp/" + Guid.NewGuid().ToString("N");
      byte[] bytes = Encoding.ASCII.GetBytes(str);
      int fd = UnixSocketApis.Socket(UnixSocketApis.PfUnix, UnixSocketApis.SockDgram, 0);
      // The new array is zero-filled, so the copied path ends with a NUL byte without any extra
      // step.
      byte[] name = new byte[110];
      fixed (byte* numPtr = name)
        *(short*) numPtr = (short) UnixSocketApis.AfUnix;
      Buffer.BlockCopy(bytes, 0, name, 2, bytes.Length);
      int num = UnixSocketApis.Bind(fd, name, 110U);
      UnixSocketApis.Close(fd);
      try
      {
        File.Delete(str);
      }
      catch
      {
      }
      return num == 0 ? 0 : 1;
    }

    /// <summary>
    /// The bytes are reversed no matter what byte order the host uses.
    /// </summary>
    public static uint HostToNetwork(uint value) => UnixSocketApis.SwapUInt32(value);

    /// <summary>
    /// Example: 0x01020304 becomes 0x04030201. Each of the four bytes moves to the mirrored
    /// position through shifts and masks.
    /// </summary>
    public static uint SwapUInt32(uint value) => value >> 24 | value >> 8 & 65280U | (value & 65280U) << 8 | (value & byte.MaxValue) << 24;

    public static ushort HostToNetwork(ushort value) => UnixSocketApis.SwapUInt16(value);

    /// <summary>
    /// Example: port 8080 is 0x1F90. Shifting it right by 8 gives 0x1F, and moving the low byte up
    /// gives 0x9000, so the sum is 0x901F.
    /// </summary>
    public static ushort SwapUInt16(ushort value) => (ushort) ((value >> 8) + ((value & byte.MaxValue) << 8));

    /// <summary>
    /// The platform picks the ioctl request number, and the kernel writes the count into the local
    /// int. available gets whatever value the local ends up with (0 if nothing was written), and
    /// the ioctl result is returned unchanged.
    /// </summary>
    public static unsafe int QueryInputBytes(int socket, ref int available)
    {
      int optlen = 0;
      int num = UnixSocketApis.Ioctl(socket, Platform.IsLinux() ? 21531 : 1074030207, &optlen);
      available = optlen;
      return num;
    }

    /// <summary>
    /// The caller must pass at least 8 bytes laid out as SockAddrIn. The port is read at byte 2 and
    /// the address at byte 4. rawAddress keeps the bytes as they were read, while port and address
    /// are returned byte-swapped. The method always returns true.
    /// </summary>
    public static unsafe bool ParseSockAddrIn(byte[] sockAddr, ref uint rawAddress, ref uint address, ref ushort port)
    {
      fixed (byte* numPtr = sockAddr)
      {
        port = *(ushort*) (numPtr + 2);
        port = UnixSocketApis.SwapUInt16(port);
        rawAddress = *(uint*) (numPtr + 4);
        address = UnixSocketApis.HostToNetwork(rawAddress);
        return true;
      }
    }

    /// <summary>
    /// The 16 bytes match SockAddrIn: 2 for the family, 2 for the port, 4 for the address and 8 for
    /// padding.
    /// </summary>
    public static int SockAddrInLength() => 16;

    /// <summary>
    /// The 16-byte AF_INET address for host:port, laid out as SockAddrIn, or null when host is not
    /// an IPv4 address.
    /// </summary>
    public static unsafe byte[] BuildSockAddrIn(string host, ushort port)
    {
      IPAddress ipAddress;
      // The AddressFamily check also rejects IPv6 literals. Without it, SockAddrIn's constructor
      // would accept them and read only the first four address bytes.
      if (!IPAddress.TryParse(host, out ipAddress) || ipAddress.AddressFamily != AddressFamily.InterNetwork)
        return null;
      byte[] sockAddr = new byte[UnixSocketApis.SockAddrInLength()];
      fixed (byte* numPtr = sockAddr)
        *(UnixSocketApis.SockAddrIn*) numPtr = new UnixSocketApis.SockAddrIn(host, port);
      return sockAddr;
    }

    /// <summary>
    /// The size is 110 bytes for layout 0 and 106 bytes otherwise; BuildSunPath and callers that
    /// size buffers use it.
    /// </summary>
    public static int SockAddrUnLength() => UnixSocketApis.SunPathLayout != 0 ? 106 : 110;

    /// <summary>
    /// The result has a 2-byte family header followed by the ASCII path, ending in a NUL byte. With
    /// layout 0 the path area is 108 bytes, so paths of up to 107 bytes fit; with the other layout
    /// the limit is 103 bytes. Encoding.ASCII turns non-ASCII characters into '?'.
    /// </summary>
    public static byte[] BuildSunPath(string path)
    {
      int num = UnixSocketApis.SockAddrUnLength() - 2;
      byte[] bytes = Encoding.ASCII.GetBytes(path);
      if (bytes.Length >= num)
        throw new Exception("socket path too long.");
      byte[] address = new byte[2 + num];
      // For layout 0 the family goes in byte 0, and for the other layout it goes in byte 1.
      if (UnixSocketApis.SunPathLayout == 0)
      {
        address[0] = (byte) UnixSocketApis.AfUnix;
        address[1] = 0;
      }
      else
      {
        address[0] = 0;
        address[1] = (byte) UnixSocketApis.AfUnix;
      }
      Buffer.BlockCopy(bytes, 0, address, 2, bytes.Length);
      // Setting the last byte to 0 keeps a terminator in place even when the path fills every byte
      // before it.
      address[address.Length - 1] = 0;
      return address;
    }

    /// <summary>
    /// The method creates a datagram Unix socket and binds it to path. If bind fails, the
    /// descriptor is closed before the exception is thrown. A file that already exists at path
    /// makes bind fail.
    /// </summary>
    public static int BindUnixSocket(string path)
    {
      byte[] name = UnixSocketApis.BuildSunPath(path);
      int fd = UnixSocketApis.Socket(UnixSocketApis.PfUnix, UnixSocketApis.SockDgram, 0);
      // Any result below 3, including -1, is treated as a failed socket call.
      if (fd < 3)
        throw new SocketException();
      if (UnixSocketApis.Bind(fd, name, (uint) name.Length) != 0)
      {
        UnixSocketApis.Close(fd);
        throw new Exception("Error: UnixSocketApis: Bind failure. Path: " + path);
      }
      return fd;
    }

    /// <summary>
    /// Opens a TCP (AF_INET, stream) connection to host:port. It returns the
    /// descriptor left in non-blocking mode, or -1 after closing it. The timeout is in milliseconds
    /// and is shared across up to three poll attempts.
    /// </summary>
    public static unsafe int ConnectTcpSocket(string host, int port, int timeout)
    {
      byte[] sockaddr = UnixSocketApis.BuildSockAddrIn(host, (ushort) port);
      if (sockaddr == null)
        return -1;
      int fd1 = 0;
      int result = 0;
      Errno errno = 0;
      // A descriptor below 3 counts as failure here too, and nothing has to be closed in that
      // case.
      if ((fd1 = UnixSocketApis.Socket(UnixSocketApis.AfInet, UnixSocketApis.SockStream, 0)) < 3)
        return -1;
      // Passing false for the parameter named blocking sets ONonBlock. That makes connect return
      // at once, usually with EINPROGRESS, so the timeout can be enforced with poll.
      if (UnixSocketApis.SetNonBlocking(fd1, false) < 0)
      {
        UnixSocketApis.Close(fd1);
        return -1;
      }
      // The connect call is repeated for as long as it fails with EINTR or EAGAIN. Any other errno
      // ends the loop with that errno kept for the checks below.
      while ((result = UnixSocketApis.Connect(fd1, sockaddr, (uint) sockaddr.Length)) == -1)
      {
        errno = Stdlib.GetLastError();
        if (errno != Errno.EINTR && errno != Errno.EAGAIN)
          break;
      }
      // EISCONN means an earlier attempt in the loop had already finished connecting, so the
      // descriptor is ready to use.
      if (result == 0 || errno == Errno.EISCONN)
        return fd1;
      // EINPROGRESS and EALREADY mean the connection is still pending; any other errno fails at
      // once.
      if (errno != Errno.EINPROGRESS && errno != Errno.EALREADY)
      {
        UnixSocketApis.Close(fd1);
        return -1;
      }
      // Writability on the descriptor signals that the pending connect has finished, whether it
      // succeeded or failed.
      Pollfd[] numArray = new Pollfd[1];
      numArray[0].fd = fd1;
      numArray[0].events = PollEvents.POLLOUT;
      int attempts = 0;
      while (true)
      {
        ++attempts;
        long start = Platform.MonotonicMilliseconds();
        // A result of 0 means the wait timed out. A positive result means an event arrived. A
        // negative result falls through to the retry code below.
        result = Syscall.poll(numArray, timeout);
        if (result == 0)
        {
          UnixSocketApis.Close(fd1);
          return -1;
        }
        if (result > 0)
        {
          // POLLOUT alone does not mean success. SO_ERROR holds the outcome of the non-blocking
          // connect, and any nonzero value closes the socket and returns -1. If revents holds
          // events without POLLOUT, that is also a failure.
          if ((numArray[0].revents & PollEvents.POLLOUT) == PollEvents.POLLOUT)
          {
            int socketError = 0;
            int optlen = 4;
            UnixSocketApis.GetSockOpt(fd1, UnixSocketApis.SolSocket, UnixSocketApis.SoError, &socketError, &optlen);
            if (socketError != 0)
            {
              UnixSocketApis.Close(fd1);
              return -1;
            }
            return fd1;
          }
          UnixSocketApis.Close(fd1);
          return -1;
        }
        // The remaining budget shrinks by the time poll used, as measured by
        // Platform.MonotonicMilliseconds(). Retries stop when 10 ms or less remains, or after the
        // third attempt. For example, with 100 ms requested and a 95 ms interrupted poll, 5 ms
        // remain and the loop gives up.
        timeout -= (int) (Platform.MonotonicMilliseconds() - start);
        if (timeout <= 10 || attempts >= 3)
          break;
        errno = Stdlib.GetLastError();
        if (errno != Errno.EINTR && errno != Errno.EAGAIN)
          break;
        // Before waiting again, revents is cleared and the descriptor and events are set again, so
        // the next poll starts from a clean entry.
        Thread.Sleep(1);
        numArray[0].fd = fd1;
        numArray[0].events = PollEvents.POLLOUT;
        numArray[0].revents = 0;
      }
      UnixSocketApis.Close(fd1);
      return -1;
    }

    /// <summary>
    /// This creates a connected pair of Unix stream sockets. If socketpair fails, first and second
    /// keep their values and the method returns false.
    /// </summary>
    public static bool CreateSocketPair(ref int first, ref int second)
    {
      int[] numArray = new int[2];
      if (UnixSocketApis.SocketPair(UnixSocketApis.PfUnix, UnixSocketApis.SockStream, 0, numArray) != 0)
        return false;
      first = numArray[0];
      second = numArray[1];
      return true;
    }

    /// <summary>
    /// The address of the by-value parameter is passed as the option buffer. Its length comes from
    /// Marshal.SizeOf of a boxed int, which is 4. The raw setsockopt result is returned.
    /// </summary>
    public static unsafe int SetSendBufferSize(int socket, int size)
    {
      int optlen = Marshal.SizeOf((object) size);
      return UnixSocketApis.SetSockOpt(socket, UnixSocketApis.SolSocket, UnixSocketApis.SoSndBuf, &size, optlen);
    }

    /// <summary>
    /// size receives the local optval even when getsockopt fails, and in that case it stays 0.
    /// </summary>
    public static unsafe int GetSendBufferSize(int socket, ref int size)
    {
      int optval = 0;
      int optlen = Marshal.SizeOf((object) optval);
      int num = UnixSocketApis.GetSockOpt(socket, UnixSocketApis.SolSocket, UnixSocketApis.SoSndBuf, &optval, &optlen);
      size = optval;
      return num;
    }

    public static unsafe int SetReceiveBufferSize(int socket, int size)
    {
      int optlen = Marshal.SizeOf((object) size);
      return UnixSocketApis.SetSockOpt(socket, UnixSocketApis.SolSocket, UnixSocketApis.SoRcvBuf, &size, optlen);
    }

    public static unsafe int GetReceiveBufferSize(int socket, ref int size)
    {
      int optval = 0;
      int optlen = Marshal.SizeOf((object) optval);
      int num = UnixSocketApis.GetSockOpt(socket, UnixSocketApis.SolSocket, UnixSocketApis.SoRcvBuf, &optval, &optlen);
      size = optval;
      return num;
    }

    /// <summary>
    /// The milliseconds are split into a Timeval. For example, 2500 becomes 2 in tv_sec, leaving
    /// 500, which becomes 500000 in tv_usec. Values under 1000 go entirely into tv_usec.
    /// </summary>
    public static unsafe int SetSendTimeout(int socket, long milliseconds)
    {
      Timeval optval = new Timeval();
      long seconds = 0;
      if (milliseconds >= 1000L)
      {
        seconds = milliseconds / 1000L;
        milliseconds -= seconds * 1000L;
      }
      optval.tv_sec = seconds;
      optval.tv_usec = milliseconds * 1000L;
      return UnixSocketApis.SetSockOpt(socket, UnixSocketApis.SolSocket, UnixSocketApis.SoSndTimeo, &optval, Marshal.SizeOf((object) optval));
    }

    /// <summary>
    /// This does the reverse of SetSendTimeout: tv_sec 2 and tv_usec 500000 give 500 + 2000 = 2500
    /// ms. Microseconds under one millisecond are dropped.
    /// </summary>
    public static unsafe int GetSendTimeout(int socket, ref long milliseconds)
    {
      Timeval optval = new Timeval();
      optval.tv_sec = 0L;
      optval.tv_usec = 0L;
      int optlen = Marshal.SizeOf((object) optval);
      int result = UnixSocketApis.GetSockOpt(socket, UnixSocketApis.SolSocket, UnixSocketApis.SoSndTimeo, &optval, &optlen);
      milliseconds = (int) (optval.tv_usec / 1000L) + optval.tv_sec * 1000L;
      return result;
    }

    /// <summary>
    /// This is the same conversion as SetSendTimeout, applied to SoRcvTimeo.
    /// </summary>
    public static unsafe int SetReceiveTimeout(int socket, long milliseconds)
    {
      Timeval optval = new Timeval();
      long seconds = 0;
      if (milliseconds >= 1000L)
      {
        seconds = milliseconds / 1000L;
        milliseconds -= seconds * 1000L;
      }
      optval.tv_sec = seconds;
      optval.tv_usec = milliseconds * 1000L;
      int length = Marshal.SizeOf((object) optval);
      return UnixSocketApis.SetSockOpt(socket, UnixSocketApis.SolSocket, UnixSocketApis.SoRcvTimeo, &optval, length);
    }

    /// <summary>
    /// This is the same reverse conversion as GetSendTimeout, read from SoRcvTimeo.
    /// </summary>
    public static unsafe int GetReceiveTimeout(int socket, ref long milliseconds)
    {
      Timeval optval = new Timeval();
      optval.tv_sec = 0L;
      optval.tv_usec = 0L;
      int optlen = Marshal.SizeOf((object) optval);
      int result = UnixSocketApis.GetSockOpt(socket, UnixSocketApis.SolSocket, UnixSocketApis.SoRcvTimeo, &optval, &optlen);
      milliseconds = (int) (optval.tv_usec / 1000L) + optval.tv_sec * 1000L;
      return result;
    }

    /// <summary>
    /// The bool is passed as a 4-byte int, either 1 or 0, at socket level.
    /// </summary>
    public static unsafe int SetReuseAddress(int socket, bool enabled)
    {
      int num = 0;
      if (enabled)
        num = 1;
      return UnixSocketApis.SetSockOpt(socket, UnixSocketApis.SolSocket, UnixSocketApis.SoReuseAddr, &num, 4);
    }

    public static unsafe int GetReuseAddress(int socket, ref bool enabled)
    {
      int optval = 0;
      int optlen = 4;
      int result = UnixSocketApis.GetSockOpt(socket, UnixSocketApis.SolSocket, UnixSocketApis.SoReuseAddr, &optval, &optlen);
      enabled = optval != 0;
      return result;
    }

    /// <summary>
    /// Unlike the other options here, this one is set at the IpprotoTcp level rather than
    /// SolSocket.
    /// </summary>
    public static unsafe int SetNoDelay(int socket, bool enabled)
    {
      int num = 0;
      if (enabled)
        num = 1;
      return UnixSocketApis.SetSockOpt(socket, UnixSocketApis.IpprotoTcp, UnixSocketApis.TcpNoDelay, &num, 4);
    }

    public static unsafe int GetNoDelay(int socket, ref bool enabled)
    {
      int optval = 0;
      int length = Marshal.SizeOf((object) optval);
      int result = UnixSocketApis.GetSockOpt(socket, UnixSocketApis.IpprotoTcp, UnixSocketApis.TcpNoDelay, &optval, &length);
      enabled = optval != 0;
      return result;
    }

    /// <summary>
    /// LingerData packs the enabled flag first and the seconds second, as two 4-byte ints. The
    /// seconds apply only when the flag is 1.
    /// </summary>
    public static unsafe int SetLinger(int socket, bool enabled, int seconds)
    {
      UnixSocketApis.LingerData optval = new UnixSocketApis.LingerData();
      optval.LingerTime = seconds;
      optval.Enabled = enabled ? 1 : 0;
      int length = Marshal.SizeOf((object) optval);
      return UnixSocketApis.SetSockOpt(socket, UnixSocketApis.SolSocket, UnixSocketApis.SoLinger, &optval, length);
    }

    /// <summary>
    /// The 8-byte reply is read as two ints: the enabled flag at offset 0 and the seconds at offset
    /// 4. option must refer to an existing LingerOption, because its properties are assigned in
    /// place.
    /// </summary>
    public static unsafe int GetLinger(int socket, ref LingerOption option)
    {
      byte[] numArray = new byte[8];
      int length = numArray.Length;
      int enabled;
      int lingerTime;
      int num;
      fixed (byte* numPtr = numArray)
      {
        num = UnixSocketApis.GetSockOpt(socket, UnixSocketApis.SolSocket, UnixSocketApis.SoLinger, numPtr, &length);
        enabled = *(int*) numPtr;
        lingerTime = *(int*) (numPtr + 4);
      }
      option.LingerTime = lingerTime;
      option.Enabled = enabled != 0;
      return num;
    }

    /// <summary>
    /// Returns -1 without touching the socket when Platform.IsLinux() is false.
    /// </summary>
    public static unsafe int SetCork(int socket, bool enabled)
    {
      if (!Platform.IsLinux())
        return -1;
      int num = 0;
      if (enabled)
        num = 1;
      return UnixSocketApis.SetSockOpt(socket, UnixSocketApis.IpprotoTcp, UnixSocketApis.TcpCork, &num, IntPtr.Size);
    }

    /// <summary>
    /// Like SetCork, this returns -1 when Platform.IsLinux() is false and leaves enabled untouched.
    /// </summary>
    public static unsafe int GetCork(int socket, ref bool enabled)
    {
      if (!Platform.IsLinux())
        return -1;
      int optval = 0;
      int optlen = IntPtr.Size;
      int num = UnixSocketApis.GetSockOpt(socket, UnixSocketApis.IpprotoTcp, UnixSocketApis.TcpCork, &optval, &optlen);
      enabled = optval != 0;
      return num;
    }

    /// <summary>
    /// The method reads the current flags and then ORs in or clears only ONonBlock, so other flags
    /// are kept. Despite the method name, blocking = true clears the bit and false sets it. The
    /// return value is the result of the F_SETFL call.
    /// </summary>
    public static int SetNonBlocking(int socket, bool blocking)
    {
      int a = Syscall.fcntl(socket, FcntlCommand.F_GETFL, 0L);
      return !blocking ? Syscall.fcntl(socket, FcntlCommand.F_SETFL, a | UnixSocketApis.ONonBlock) : Syscall.fcntl(socket, FcntlCommand.F_SETFL, a & ~UnixSocketApis.ONonBlock);
    }

    /// <summary>
    /// blocking is true when the ONonBlock bit is clear. The raw flag word from F_GETFL is
    /// returned.
    /// </summary>
    public static int GetNonBlocking(int socket, ref bool blocking)
    {
      int num = Syscall.fcntl(socket, FcntlCommand.F_GETFL, 0L);
      blocking = (num & UnixSocketApis.ONonBlock) != UnixSocketApis.ONonBlock;
      return num;
    }

    /// <summary>
    /// On 32-bit processes (IntPtr.Size &lt; 8), an offset above 2147483646 goes through
    /// SendFileByCopy, which sends at most 32768 bytes per call. Every other call goes to the
    /// delegate chosen in the static constructor. offset advances by the bytes sent, but count is
    /// left for the caller to update.
    /// </summary>
    public static int SendFileWithOffset(int socket, int file, ref long offset, long count)
    {
      return IntPtr.Size < 8 && offset > 2147483646L ? UnixSocketApis.SendFileByCopy(socket, file, ref offset, count) : UnixSocketApis.SendFileImplementation(socket, file, ref offset, count);
    }

    /// <summary>
    /// Each call sends as much as one non-blocking pass allows and updates the ref arguments, so
    /// the caller repeats the call until headerCount and count reach 0. Once the header has been
    /// fully sent, headerCount is 0, so the next call takes the file-only branch. A -1 from the
    /// file step therefore never causes the header to be sent again.
    /// </summary>
    public static int SendHeaderAndFile(int socket, byte[] header, ref int headerOffset, ref int headerCount, int file, ref long offset, ref long count)
    {
      if (header == null || headerCount < 1)
      {
        int sent = UnixSocketApis.SendFileWithOffset(socket, file, ref offset, count);
        if (sent > 0)
          count = count - sent;
        return sent;
      }
      // Corking holds back the header so it can leave in the same segments as the start of the
      // file. On platforms where Platform.IsLinux() is false this call does nothing.
      UnixSocketApis.SetCork(socket, true);
      // This is a non-blocking send, so it may accept only part of the header, and it returns 0 on
      // a transient error.
      int headerSent = UnixSocketApis.SendBytes(socket, header, headerOffset, headerCount);
      if (headerSent > 0)
      {
        headerOffset = headerOffset + headerSent;
        headerCount = headerCount - headerSent;
      }
      // If the header failed, was deferred with 0, or went only partly, the socket is uncorked and
      // the header result is returned. The file is not touched, and the next call continues the
      // header from the updated headerOffset.
      if (headerSent < 1 || headerCount > 0)
      {
        UnixSocketApis.SetCork(socket, false);
        return headerSent;
      }
      int fileSent;
      if (IntPtr.Size < 8 && offset > 2147483646L)
      {
        UnixSocketApis.SetCork(socket, false);
        fileSent = UnixSocketApis.SendFileWithOffset(socket, file, ref offset, count);
      }
      else
      {
        fileSent = UnixSocketApis.SendFileWithOffset(socket, file, ref offset, count);
        UnixSocketApis.SetCork(socket, false);
      }
      if (fileSent < 0)
        return -1;
      // The return value adds header and file bytes together. For example, 200 header bytes and
      // 4096 file bytes return 4296, and count drops by 4096 only.
      count = count - fileSent;
      return headerSent + fileSent;
    }

    /// <summary>
    /// The buffer holds min(count, 32768) bytes. The file is positioned with lseek only when offset
    /// is above 0; for offset 0 the read starts at the current file position. A read returning 0
    /// bytes (end of file) or an error gives -1, so a count of 0 also returns -1.
    /// </summary>
    private static unsafe int SendFileByCopy(int socket, int file, ref long offset, long count)
    {
      byte[] buffer = new byte[count > 32768L ? 32768L : count];
      fixed (byte* numPtr = buffer)
      {
        if (offset > 0L)
          Syscall.lseek(file, offset, SeekFlags.SEEK_SET);
        long num1 = Syscall.read(file, numPtr, (ulong) buffer.Length);
        if (num1 < 1L)
          return -1;
        // The send is non-blocking and may be partial. offset advances by the bytes sent, not the
        // bytes read, so the unsent tail is read again on the next call. Example: 32768 bytes read
        // and 20000 sent advance offset by 20000 and return 20000.
        long num2 = UnixSocketApis.SendBytes(socket, numPtr, 0, (int) num1);
        if (num2 < 0L)
          return -1;
        offset = offset + num2;
        return (int) num2;
      }
    }

    /// <summary>
    /// This is the TLS form. Each call does a single step: it sends part of the remaining header,
    /// or, once headerCount is 0, one file chunk through ReadFileChunk. The caller loops until both
    /// counts reach 0.
    /// </summary>
    public static int SendHeaderAndFile(
      IntPtr ssl,
      byte[] header,
      ref int headerOffset,
      ref int headerCount,
      int file,
      ref long offset,
      ref long count)
    {
      if (headerCount > 0)
      {
        int num = UnixSocketApis.SendBytes(ssl, header, headerOffset, headerCount);
        if (num > 0)
        {
          headerOffset = headerOffset + num;
          headerCount = headerCount - num;
        }
        return num;
      }
      int num1 = UnixSocketApis.ReadFileChunk(ssl, file, ref offset, count);
      if (num1 < 0)
        return -1;
      count = count - num1;
      return num1;
    }

    /// <summary>
    /// This follows the same read-then-send steps as SendFileByCopy, but in chunks of at most 16384
    /// bytes written through OpenSslNative.WriteFully. offset advances only by what that call
    /// reports.
    /// </summary>
    public static unsafe int ReadFileChunk(IntPtr ssl, int file, ref long offset, long count)
    {
      byte[] buffer = new byte[Math.Min(16384L, count)];
      fixed (byte* numPtr = buffer)
      {
        if (offset > 0L)
          Syscall.lseek(file, offset, SeekFlags.SEEK_SET);
        long num1 = Syscall.read(file, numPtr, (ulong) buffer.Length);
        if (num1 < 1L)
          return -1;
        long num2 = UnixSocketApis.SendBytes(ssl, numPtr, 0, (int) num1);
        if (num2 < 0L)
          return -1;
        offset = offset + num2;
        return (int) num2;
      }
    }

    /// <summary>
    /// On 32-bit processes, count is capped so that it fits the IntPtr argument. A negative result
    /// is reported as 0 when errno is 0, EAGAIN or EINTR, so the caller retries; any other errno
    /// gives -1.
    /// </summary>
    private static int SendFileLinux(int socket, int file, ref long offset, long count)
    {
      if (IntPtr.Size < 8 && count > 2147483646L)
        count = 2147483646L;
      int num1 = UnixSocketApis.NativeSendFile(socket, file, ref offset, (IntPtr) count);
      if (num1 >= 0)
        return num1;
      Errno errno = Stdlib.GetLastError();
      return errno == 0 || errno == Errno.EAGAIN || errno == Errno.EINTR ? 0 : -1;
    }

    /// <summary>
    /// BSD sendfile reports progress through the sentBytes pointer even when the call itself fails,
    /// for example with EAGAIN. Any progress reported that way is added to offset and returned, and
    /// only a call with no progress is mapped to 0 or -1 by errno.
    /// </summary>
    private static unsafe int SendFileBsd(
      int socket,
      int file,
      ref long offset,
      long count)
    {
      long num = 0;
      // On 32-bit processes, count is capped at this value before the IntPtr cast.
      if (IntPtr.Size < 8 && count > 2147482623L)
        count = 2147482623L;
      long num1 = UnixSocketApis.NativeSendFile(file, socket, offset, (IntPtr) count, null, &num, 0);
      if (num1 >= 0L || num > 0L)
      {
        offset = offset + num;
        return (int) num;
      }
      Errno errno = Stdlib.GetLastError();
      return errno == 0 || errno == Errno.EAGAIN || errno == Errno.EINTR ? 0 : -1;
    }

    /// <summary>
    /// The first buffer is drained before anything is sent from the second, one send per call.
    /// Example: with 10 bytes in first and 4 of them sent, firstOffset rises by 4, firstCount
    /// becomes 6 and the call returns 4, while second stays untouched. The call returns 0 when both
    /// counts are 0 or less.
    /// </summary>
    public static int SendBuffers(
      IntPtr ssl,
      byte[] first,
      ref int firstOffset,
      ref int firstCount,
      byte[] second,
      ref int secondOffset,
      ref int secondCount)
    {
      if (firstCount > 0)
      {
        int num = UnixSocketApis.SendBytes(ssl, first, firstOffset, firstCount);
        if (num > 0)
        {
          firstOffset = firstOffset + num;
          firstCount = firstCount - num;
        }
        return num;
      }
      if (secondCount <= 0)
        return 0;
      int num1 = UnixSocketApis.SendBytes(ssl, second, secondOffset, secondCount);
      if (num1 > 0)
      {
        secondOffset = secondOffset + num1;
        secondCount = secondCount - num1;
      }
      return num1;
    }

    /// <summary>
    /// Pinning a null array gives a null pointer, and the pointer overload treats a null pointer as
    /// an empty buffer.
    /// </summary>
    public static unsafe int SendBuffers(
      int socket,
      byte[] first,
      ref int firstOffset,
      ref int firstCount,
      byte[] second,
      ref int secondOffset,
      ref int secondCount)
    {
      fixed (byte* firstPtr = first)
      {
        fixed (byte* secondPtr = second)
          return UnixSocketApis.SendBuffers(socket, firstPtr, ref firstOffset, ref firstCount, secondPtr, ref secondOffset, ref secondCount);
      }
    }

    /// <summary>
    /// Empty or null buffers are left out of the writev call, so 1 or 2 vectors are sent. If both
    /// are empty, the method returns -1; the TLS overload returns 0 in that case. Counts below 1
    /// are reset to 0 in the caller's variables.
    /// </summary>
    public static unsafe int SendBuffers(
      int socket,
      byte* first,
      ref int firstOffset,
      ref int firstCount,
      byte* second,
      ref int secondOffset,
      ref int secondCount)
    {
      int length = 2;
      if (second == null || secondCount < 1)
      {
        secondCount = 0;
        --length;
      }
      if (first == null || firstCount < 1)
      {
        firstCount = 0;
        --length;
      }
      if (length < 1)
        return -1;
      UnixSocketApis.IoVector[] vectors = new UnixSocketApis.IoVector[length];
      int index = 0;
      if (firstCount > 0)
      {
        vectors[index].Base = first + firstOffset;
        vectors[index].Length = (UIntPtr) (ulong) firstCount;
        ++index;
      }
      if (secondCount > 0)
      {
        vectors[index].Base = second + secondOffset;
        vectors[index].Length = (UIntPtr) (ulong) secondCount;
      }
      int written;
      fixed (UnixSocketApis.IoVector* numPtr = vectors)
        written = UnixSocketApis.WriteV(socket, numPtr, length);
      // writev returning 0 means nothing was written, and the offsets and counts stay as they
      // were.
      if (written == 0)
        return 0;
      if (written > 0)
      {
        // The written bytes fill first before second. Example: with counts 10 and 20, writing 15
        // bytes takes all 10 from first and 5 from second; writing 6 bytes takes 6 from first and
        // 0 from second.
        int firstSent = firstCount;
        int secondSent = written - firstSent;
        if (secondSent < 0)
        {
          firstSent = written;
          secondSent = 0;
        }
        firstOffset = firstOffset + firstSent;
        firstCount = firstCount - firstSent;
        secondOffset = secondOffset + secondSent;
        secondCount = secondCount - secondSent;
        return written;
      }
      Errno errno = Stdlib.GetLastError();
      // ENOENT counts as transient here, alongside 0, EAGAIN and EINTR, and all of them return 0.
      return errno == 0 || errno == Errno.EAGAIN || errno == Errno.ENOENT || errno == Errno.EINTR ? 0 : -1;
    }

    /// <summary>
    /// The pointer is moved forward by offset here, so the pointer overload receives offset 0.
    /// </summary>
    public static unsafe int SendBytes(int socket, byte[] buffer, int offset, int count)
    {
      fixed (byte* numPtr = buffer)
        return UnixSocketApis.SendBytes(socket, numPtr + offset, 0, count);
    }

    /// <summary>
    /// The send is non-blocking, so it may accept fewer than count bytes, and the caller loops on
    /// the returned count. A transient errno (0, ENOENT, EAGAIN or EINTR) becomes 0; any other
    /// errno becomes -1.
    /// </summary>
    public static unsafe int SendBytes(int socket, byte* buffer, int offset, int count)
    {
      byte* numPtr = buffer + offset;
      int num1 = UnixSocketApis.Send(socket, numPtr, (IntPtr) count, UnixSocketApis.MsgDontWait);
      if (num1 >= 0)
        return num1;
      Errno errno = Stdlib.GetLastError();
      return errno == 0 || errno == Errno.ENOENT || errno == Errno.EAGAIN || errno == Errno.EINTR ? 0 : -1;
    }

    /// <summary>
    /// A count below 1 returns 0 before anything is pinned. The pointer overload would return -1
    /// for the same input.
    /// </summary>
    public static unsafe int SendBytes(IntPtr ssl, byte[] buffer, int offset, int count)
    {
      if (count < 1)
        return 0;
      fixed (byte* numPtr = buffer)
        return UnixSocketApis.SendBytes(ssl, numPtr, offset, count);
    }

    public static unsafe int SendBytes(IntPtr ssl, byte* buffer, int offset, int count)
    {
      // Returns -1 without calling OpenSslNative.WriteFully when the session handle is zero, the
      // buffer is null or count is below 1.
      return ssl != IntPtr.Zero && buffer != null && count >= 1 ? OpenSslNative.WriteFully(ssl, buffer, offset, count) : -1;
    }

    public static unsafe int ReceiveBytes(int socket, byte[] buffer, int offset, int count, ref int errorCode)
    {
      fixed (byte* numPtr = buffer)
        return UnixSocketApis.ReceiveBytes(socket, numPtr, offset, count, ref errorCode);
    }

    /// <summary>
    /// Reads from the socket with a non-blocking recv. It returns the bytes read, or
    /// -1 in three cases: the peer closed (recv returned 0), more than 30 transient retries (about
    /// 1 ms sleep each), or a fatal error. errorCode is written only in the fatal case.
    /// </summary>
    public static unsafe int ReceiveBytes(int socket, byte* buffer, int offset, int count, ref int errorCode)
    {
      buffer += offset;
      int retries = 0;
      int result;
      while (true)
      {
        int received = UnixSocketApis.Recv(socket, buffer, (IntPtr) count, UnixSocketApis.MsgDontWait);
        if (received > 0)
        {
          result = received;
          break;
        }
        // recv returns 0 when the peer has shut down in order, and this is reported as -1. A count
        // of 0 takes this path as well.
        if (received == 0)
        {
          result = -1;
          break;
        }
        // The retry limit is checked before errno is read. With a socket that stays empty, recv
        // runs 32 times and the loop sleeps 31 times, about 31 ms, before returning -1.
        if (retries > 30)
        {
          result = -1;
          break;
        }
        Errno errno = Stdlib.GetLastError();
        if (errno == 0 || errno == Errno.EAGAIN || errno == Errno.ENOENT || errno == Errno.EINTR)
        {
          Thread.Sleep(1);
          ++retries;
        }
        else
        {
          errorCode = (int) errno;
          result = -1;
          break;
        }
      }
      return result;
    }

    /// <summary>
    /// The method returns -1 for a zero session handle or a count below 1. Otherwise it returns the
    /// result of OpenSslNative.ReadFully unchanged.
    /// </summary>
    public static unsafe int TryReceive(IntPtr ssl, byte* buffer, int offset, int count)
    {
      if (ssl == IntPtr.Zero)
        return -1;
      if (count < 1)
        return -1;
      return OpenSslNative.ReadFully(ssl, buffer, offset, count);
    }

    public static unsafe int TryReceive(IntPtr ssl, byte[] buffer, int offset, int count)
    {
      fixed (byte* numPtr = buffer)
        return UnixSocketApis.TryReceive(ssl, numPtr, offset, count);
    }

    /// <summary>
    /// Combining MsgPeek with MsgDontWait copies waiting data without removing it from the queue.
    /// EINTR and EAGAIN are retried with Thread.Sleep(0) as a yield, for at most 8 recv calls. Any
    /// other error, or an eighth failure, returns the negative recv result.
    /// </summary>
    public static unsafe int Peek(int socket, byte* buffer, int count)
    {
      int num1 = 0;
      int num2;
      while (true)
      {
        ++num1;
        num2 = UnixSocketApis.Recv(socket, buffer, (IntPtr) count, UnixSocketApis.MsgPeek | UnixSocketApis.MsgDontWait);
        if (num2 >= 0)
          return num2;
        int lastWin32Error = Marshal.GetLastWin32Error();
        if (!((lastWin32Error == (int) Errno.EINTR || lastWin32Error == (int) Errno.EAGAIN) && num1 < 8))
          break;
        Thread.Sleep(0);
      }
      return num2;
    }

    /// <summary>
    /// A descriptor of 0 returns -1. The offset is applied to the pinned pointer before Peek is
    /// called.
    /// </summary>
    public static unsafe int TryPeek(int socket, byte[] buffer, int offset, int count)
    {
      if (socket == 0)
        return -1;
      fixed (byte* numPtr = buffer)
        return UnixSocketApis.Peek(socket, numPtr + offset, count);
    }

    /// <summary>
    /// This uses the same 8-attempt retry on EINTR and EAGAIN as the socket Peek, but goes through
    /// OpenSslNative.SslPeek.
    /// </summary>
    public static unsafe int Peek(IntPtr ssl, byte* buffer, int count)
    {
      int num1 = 0;
      int num2;
      while (true)
      {
        ++num1;
        num2 = OpenSslNative.SslPeek(ssl, buffer, count);
        if (num2 >= 0)
          return num2;
        int lastWin32Error = Marshal.GetLastWin32Error();
        if (!((lastWin32Error == (int) Errno.EINTR || lastWin32Error == (int) Errno.EAGAIN) && num1 < 8))
          break;
        Thread.Sleep(0);
      }
      return num2;
    }

    /// <summary>
    /// A zero session handle returns -1 before the buffer is pinned.
    /// </summary>
    public static unsafe int TryPeek(IntPtr ssl, byte[] buffer, int offset, int count)
    {
      if (ssl == IntPtr.Zero)
        return -1;
      fixed (byte* numPtr = buffer)
        return UnixSocketApis.Peek(ssl, numPtr + offset, count);
    }

    /// <summary>
    /// The timeout is clamped to between 20 and 65535 ms. The method returns 1 when POLLIN is set,
    /// -1 for any other ready event such as hangup alone, and 0 when the wait times out. After
    /// EINTR or EAGAIN the elapsed time is subtracted and the wait repeats after a 1 ms sleep; for
    /// example, 100 ms with an interrupt after 97 ms leaves 3 ms, which is under 5, so the method
    /// returns 0. Any other errno gives -1.
    /// </summary>
    public static int WaitReadable(int socket, int timeout)
    {
      if (timeout < 20)
        timeout = 20;
      if (timeout > ushort.MaxValue)
        timeout = ushort.MaxValue;
      Pollfd[] pollfdArray = new Pollfd[1];
      pollfdArray[0].fd = socket;
      pollfdArray[0].events = PollEvents.POLLIN | PollEvents.POLLHUP;
      while (true)
      {
        long start = Platform.MonotonicMilliseconds();
        int num = Syscall.poll(pollfdArray, 1U, timeout);
        if (num > 0)
        {
          if ((pollfdArray[0].revents & PollEvents.POLLIN) == PollEvents.POLLIN)
            return 1;
          return -1;
        }
        if (num == 0)
          return 0;
        Errno lastError = Stdlib.GetLastError();
        if (lastError != 0 && lastError != Errno.EINTR && lastError != Errno.EAGAIN)
          break;
        int elapsed = (int) (Platform.MonotonicMilliseconds() - start);
        timeout -= elapsed;
        if (timeout < 5)
          return 0;
        Thread.Sleep(1);
      }
      return -1;
    }

    /// <summary>
    /// This works like WaitReadable but waits for POLLOUT. It has no upper clamp on the timeout,
    /// and it gives up when 5 ms or less remain rather than under 5.
    /// </summary>
    public static int WaitWritable(int socket, int timeout)
    {
      if (timeout < 20)
        timeout = 20;
      Pollfd[] pollfdArray = new Pollfd[1];
      pollfdArray[0].fd = socket;
      pollfdArray[0].events = PollEvents.POLLOUT | PollEvents.POLLHUP;
      while (true)
      {
        long start = Platform.MonotonicMilliseconds();
        int num = Syscall.poll(pollfdArray, 1U, timeout);
        if (num > 0)
        {
          if ((pollfdArray[0].revents & PollEvents.POLLOUT) == PollEvents.POLLOUT)
            return 1;
          return -1;
        }
        if (num == 0)
          return 0;
        Errno lastError = Stdlib.GetLastError();
        if (lastError != 0 && lastError != Errno.EINTR && lastError != Errno.EAGAIN)
          break;
        int elapsed = (int) (Platform.MonotonicMilliseconds() - start);
        timeout -= elapsed;
        if (timeout <= 5)
          return 0;
        Thread.Sleep(1);
      }
      return -1;
    }

    /// <summary>
    /// This matches the send paths: 0, EINTR, EAGAIN and ENOENT count as non-fatal.
    /// </summary>
    private static bool IsFatalError(Errno error)
    {
      return error != 0 && error != Errno.EINTR && error != Errno.EAGAIN && error != Errno.ENOENT;
    }

    /// <summary>
    /// The connection is checked two ways. First getpeername fails on an unconnected socket. Then a
    /// zero-length non-blocking send brings up an error the socket is holding. The method returns
    /// false only when a call fails with a fatal errno, so a transient errno still counts as
    /// connected.
    /// </summary>
    public static unsafe bool VerifyConnected(int socket)
    {
      byte[] numArray = new byte[16];
      int length = numArray.Length;
      fixed (byte* numPtr = numArray)
      {
        if (UnixSocketApis.GetPeerName(socket, (IntPtr) numPtr, ref length) != 0 && UnixSocketApis.IsFatalError(Stdlib.GetLastError()))
          return false;
        if (UnixSocketApis.Send(socket, numPtr, IntPtr.Zero, UnixSocketApis.MsgDontWait) != 0 && UnixSocketApis.IsFatalError(Stdlib.GetLastError()))
          return false;
      }
      return true;
    }

    public static unsafe int SetKeepAliveTime(int socket, int seconds)
    {
      // Returns 0 without touching the socket when Platform.IsLinux() is false.
      if (!Platform.IsLinux())
        return 0;
      int optval = 0;
      int optlen = 4;
      // If option 9 cannot be read at the IpprotoTcp level, the method returns 0 and the socket is
      // left unchanged.
      if (UnixSocketApis.GetSockOpt(socket, UnixSocketApis.IpprotoTcp, 9, &optval, &optlen) != 0)
        return 0;
      // The value is only ever raised. For example, with a current value of 7200 and a request of
      // 60, the method returns 7200 unchanged. With a current value of 30 and a request of 60, it
      // sets 60 and returns whatever is read back.
      if (optval >= seconds)
        return optval;
      optval = seconds;
      UnixSocketApis.SetSockOpt(socket, UnixSocketApis.IpprotoTcp, 9, &optval, 4);
      optval = 0;
      // The value is read back, so the return value shows what the kernel kept; it is 0 if this
      // read fails.
      UnixSocketApis.GetSockOpt(socket, UnixSocketApis.IpprotoTcp, 9, &optval, &optlen);
      return optval;
    }

    /// <summary>
    /// The method returns 0 when Platform.IsLinux() is false or when the read fails, so a 0 result
    /// cannot be told apart from those cases.
    /// </summary>
    public static unsafe int GetKeepAliveTime(int socket)
    {
      if (!Platform.IsLinux())
        return 0;
      int optval = 0;
      int optlen = 4;
      return UnixSocketApis.GetSockOpt(socket, UnixSocketApis.IpprotoTcp, 9, &optval, &optlen) != 0 ? 0 : optval;
    }

    /// <summary>
    /// SendFileLinux and SendFileBsd share this signature. offset advances by the bytes sent, the
    /// return value is that count, 0 means a transient stop, and -1 means a failure.
    /// </summary>
    private delegate int FileSender(int socket, int file, ref long offset, long count);

    /// <summary>
    /// The fields follow the sockaddr_in layout in 16 bytes. port is stored byte-swapped by
    /// HostToNetwork, and the string constructor stores the address bytes in the order
    /// IPAddress.GetAddressBytes returns them.
    /// </summary>
    internal struct SockAddrIn
    {
      private readonly short family;
      private readonly ushort port;
      private readonly uint address;
      private readonly long padding;

      /// <summary>
      /// Text that cannot be parsed throws ArgumentException. Only the first four bytes of
      /// GetAddressBytes are read into address.
      /// </summary>
      internal unsafe SockAddrIn(string host, ushort portNumber)
      {
        IPAddress ipAddress;
        if (!IPAddress.TryParse(host, out ipAddress))
          throw new ArgumentException(nameof (host));
        byte[] addressBytes = ipAddress.GetAddressBytes();
        this.padding = 0L;
        this.family = (short) UnixSocketApis.AfInet;
        fixed (byte* numPtr = addressBytes)
          this.address = *(uint*) numPtr;
        this.port = UnixSocketApis.HostToNetwork(portNumber);
      }

      /// <summary>
      /// Here both the numeric address and the port are byte-swapped. For example, 0x7F000001 is
      /// stored as 0x0100007F.
      /// </summary>
      internal SockAddrIn(uint hostAddress, ushort portNumber)
      {
        this.padding = 0L;
        this.family = (short) UnixSocketApis.AfInet;
        this.address = UnixSocketApis.HostToNetwork(hostAddress);
        this.port = UnixSocketApis.HostToNetwork(portNumber);
      }

      /// <summary>
      /// Port and Address undo the swaps made in the constructors, returning the values in the
      /// order they were given.
      /// </summary>
      internal ushort Port() => UnixSocketApis.SwapUInt16(this.port);

      internal uint Address() => UnixSocketApis.SwapUInt32(this.address);
    }

    /// <summary>
    /// The fields follow the message header used by RecvMsg and SendMsg. The pointer and UIntPtr
    /// fields change size with the process bitness.
    /// </summary>
    public unsafe struct MsgHdr
    {
      public void* Name;
      public uint NameLength;
      public UnixSocketApis.IoVector* Iov;
      public UIntPtr IovLength;
      public UnixSocketApis.ControlHeader* Control;
      public UIntPtr ControlLength;
      public int Flags;
    }

    /// <summary>
    /// Pack = 1 keeps this at 8 bytes, with the flag at offset 0 and the seconds at offset 4, which
    /// is the layout GetLinger reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct LingerData
    {
      public int Enabled;
      public int LingerTime;
    }

    /// <summary>
    /// This is one scatter/gather entry. SendBuffers fills Base with a pointer to the unsent bytes
    /// and Length with how many bytes remain.
    /// </summary>
    public unsafe struct IoVector
    {
      public void* Base;
      public UIntPtr Length;
    }

    /// <summary>
    /// MsgHdr.Control points to a header of this type. Length is pointer-sized, and the three int
    /// fields follow it.
    /// </summary>
    public struct ControlHeader
    {
      public UIntPtr Length;
      public int Level;
      public int Type;
      public int Reserved;
    }
  }
}

/*
 * P/Invoke bindings to libssl, libcrypto and libc, plus helpers that build and use server TLS
 * contexts. The static constructor initializes the library and, when it reports a lock count,
 * installs pthread mutexes with thread-id and locking callbacks. CreateServerContext loads a PEM
 * certificate and key into a new context, configures it and records it under each host name in a
 * shared map. During handshakes the servername callback switches each connection to the context
 * mapped to the name the client sent. ReadFully and WriteFully loop over SSL_read and SSL_write,
 * mapping error codes to a partial count or -1.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

namespace Hashing
{
  [ComVisible(false)]
  internal static class OpenSslNative
  {
    /// <summary>
    /// Passed as the file type to the certificate and key loaders; CreateServerContext uses Pem.
    /// </summary>
    public enum FileType
    {
      Pem = 1,
      Asn1 = 2,
      Other = 4,
    }

    /// <summary>
    /// Result type of SslWant, telling which kind of I/O a connection is waiting on.
    /// </summary>
    public enum SslWantState
    {
      Nothing = 1,
      Writing = 2,
      Reading = 3,
      X509Lookup = 4,
    }

    /// <summary>
    /// Returned from the servername callback: Ok after a matching context is set, NoAck when the
    /// connection keeps the context it started with.
    /// </summary>
    private enum ServerNameResult
    {
      Ok = 0,
      AlertWarning = 1,
      AlertFatal = 2,
      NoAck = 3,
    }

    /// <summary>
    /// Numbered as SSL_get_error returns them, so native ints are cast straight to these members.
    /// </summary>
    public enum SslError    //参考编码， <A>https://www.openssl.org/docs/manmaster/man3/SSL_get_error.html#RETURN-VALUES</A>
    {
      None = 0,             //   TLS/SSL I/O操作成功
      Ssl = 1,              //   TLS/SSL协议或面发生致命错误。通常是协议错误或连接意外关闭。
      WantRead = 2,
      WantWrite = 3,
      WantConnect = 7,
      WantAccept = 8,
      WantX509Lookup = 4,
      Syscall = 5,
      ZeroReturn = 6        //   TLS/SSL连接已经被关闭。
    }

    /// <summary>
    /// Public exponent used when OnTmpRsaCallback has to generate a key.
    /// </summary>
    private const int RsaF4 = 65537;
    /// <summary>
    /// Names are resolved by the runtime's native loader; RSA_generate_key is bound to libcrypto by
    /// name, while the ERR_ and CRYPTO_ functions are bound through libssl.
    /// </summary>
    private const string LibC = "libc";
    private const string LibSsl = "libssl";
    private const int VerifyNone = 0;
    private const int VerifyPeer = 1;
    private const int VerifyFailIfNoPeerCert = 2;
    private const int VerifyClientOnce = 4;

    /// <summary>
    /// Maps each host name to its SSL_CTX. One context may serve several names and is freed only
    /// when no name maps to it anymore. It is read by the servername callback during handshakes
    /// while CreateServerContext may be writing to it.
    /// </summary>
    private static ConcurrentDictionary<string, IntPtr> hostContexts = new ConcurrentDictionary<string, IntPtr>();
    /// <summary>
    /// Returned by OnTmpRsaCallback for the matching key length instead of generating a key.
    /// </summary>
    private static IntPtr rsa512Key = IntPtr.Zero;
    private static IntPtr rsa1024Key = IntPtr.Zero;
    private static IntPtr rsa2048Key = IntPtr.Zero;
    /// <summary>
    /// Context for the "*" name or, failing that, the first one registered; it follows when its own
    /// context is replaced.
    /// </summary>
    internal static IntPtr DefaultContext = IntPtr.Zero;
    /// <summary>
    /// One unmanaged pthread mutex per index reported by CRYPTO_num_locks, indexed by
    /// LockingCallback's type argument. It stays null if the count was below 1.
    /// </summary>
    private static IntPtr[] locks;
    //交给OpenSSL的回调，须一直引用，免被回收
    private static readonly Func<IntPtr, int, int, IntPtr> tmpRsaCallback = OnTmpRsaCallback;
    private static readonly Func<IntPtr, IntPtr, IntPtr, ServerNameResult> servernameCallback = OnSslServernameCallback;
    /// <summary>
    /// The thread id handed to the library is the calling thread's pthread handle.
    /// </summary>
    private static readonly Func<UIntPtr> idCallback = pthread_self;
    private static readonly Action<int, int, IntPtr, int> lockingCallback = LockingCallback;

    [DllImport(LibC, EntryPoint = "pthread_mutex_init", SetLastError = true)]
    private static extern int pthread_mutex_init(IntPtr mutex, IntPtr mutexAttributes);

    [DllImport(LibC, EntryPoint = "pthread_mutex_lock", SetLastError = true)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    private static extern int pthread_mutex_lock(IntPtr mutex);

    [DllImport(LibC, EntryPoint = "pthread_mutex_unlock", SetLastError = true)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    private static extern int pthread_mutex_unlock(IntPtr mutex);

    [DllImport(LibC, EntryPoint = "pthread_mutex_destroy", SetLastError = true)]
    private static extern int pthread_mutex_destroy(IntPtr mutex);

    [DllImport(LibSsl, EntryPoint = "SSL_CTX_set_cipher_list", SetLastError = true)]
    public static extern int SslCtxSetCipherList(IntPtr SSL_CTX, [MarshalAs(UnmanagedType.LPStr)] string cs);

    [DllImport(LibSsl, EntryPoint = "SSL_set_cipher_list", SetLastError = true)]
    public static extern int SslSetCipherList(IntPtr ssl, [MarshalAs(UnmanagedType.LPStr)] string cs);

    [DllImport(LibSsl, EntryPoint = "SSL_CTX_set_tmp_rsa_callback", SetLastError = true)]
    public static extern void SslCtxSetTmpRsaCallback(IntPtr SSL_CTX, [MarshalAs(UnmanagedType.FunctionPtr)] Func<IntPtr, int, int, IntPtr> func);

    [DllImport("libcrypto", EntryPoint = "RSA_generate_key", SetLastError = true)]
    public static extern unsafe IntPtr RsaGenerateKey(int bits, IntPtr num, void* progress, void* data);   // int bits, unsigned long num, void *progress, void *data

    [DllImport(LibSsl, EntryPoint = "SSL_library_init", SetLastError = true)]
    public static extern void SslLibraryInit();

    [DllImport(LibSsl, EntryPoint = "SSL_load_error_strings", SetLastError = true)]
    public static extern void SslLoadErrorStrings();

    [DllImport(LibSsl, EntryPoint = "TLSv1_server_method", SetLastError = true)]
    public static extern IntPtr Tlsv1ServerMethod();

    [DllImport(LibSsl, EntryPoint = "TLSv1_1_server_method", SetLastError = true)]
    public static extern IntPtr Tlsv11ServerMethod();

    [DllImport(LibSsl, EntryPoint = "TLSv1_2_server_method", SetLastError = true)]
    public static extern IntPtr Tlsv12ServerMethod();

    [DllImport(LibSsl, EntryPoint = "SSLv3_server_method", SetLastError = true)]
    public static extern IntPtr Sslv3ServerMethod();

    [DllImport(LibSsl, EntryPoint = "SSLv23_server_method", SetLastError = true)]
    public static extern IntPtr Sslv23ServerMethod();

    [DllImport(LibSsl, EntryPoint = "SSL_CTX_new", SetLastError = true)]
    public static extern IntPtr SslCtxNew(IntPtr method);

    [DllImport(LibSsl, EntryPoint = "SSL_CTX_free", SetLastError = true)]
    public static extern void SslCtxFree(IntPtr ctx);

    /// <summary>
    /// Each loader is bound twice to the same entry point: once with a raw C string pointer, once
    /// with a .NET string the marshaller converts to ANSI.
    /// </summary>
    [DllImport(LibSsl, EntryPoint = "SSL_CTX_use_certificate_file", SetLastError = true)]
    public static unsafe extern int SslCtxUseCertificateFile(IntPtr ctx, void* fileName, FileType type);

    [DllImport(LibSsl, EntryPoint = "SSL_CTX_use_certificate_file", SetLastError = true)]
    public static extern int SslCtxUseCertificateFile(IntPtr ctx, [MarshalAs(UnmanagedType.LPStr)] string fileName, FileType type);

    [DllImport(LibSsl, EntryPoint = "SSL_CTX_use_PrivateKey_file", SetLastError = true)]
    public static unsafe extern int SslCtxUsePrivateKeyFile(IntPtr ctx, void* fileName, FileType type);

    [DllImport(LibSsl, EntryPoint = "SSL_CTX_use_PrivateKey_file", SetLastError = true)]
    public static extern int SslCtxUsePrivateKeyFile(IntPtr ctx, [MarshalAs(UnmanagedType.LPStr)] string fileName, FileType type);

    [DllImport(LibSsl, EntryPoint = "SSL_CTX_load_verify_locations", SetLastError = true)]
    public static unsafe extern int SslCtxLoadVerifyLocations(IntPtr ctx, void* caFile, void* caPath);

    [DllImport(LibSsl, EntryPoint = "SSL_CTX_load_verify_locations", SetLastError = true)]
    public static extern int SslCtxLoadVerifyLocations(IntPtr ctx, [MarshalAs(UnmanagedType.LPStr)] string caFile, [MarshalAs(UnmanagedType.LPStr)] string caPath);

    [DllImport(LibSsl, EntryPoint = "SSL_CTX_set_verify_depth", SetLastError = true)]
    public static extern void SslCtxSetVerifyDepth(IntPtr ctx, int depth);

    [DllImport(LibSsl, EntryPoint = "SSL_CTX_set_verify", SetLastError = true)]
    public static extern void SslCtxSetVerify(IntPtr ctx, int mode, [MarshalAs(UnmanagedType.FunctionPtr)] Func<int, IntPtr, int> verify_callback);    // int mode, int (*callback) (int, X509_STORE_CTX *)

    [DllImport(LibSsl, EntryPoint = "SSL_CTX_check_private_key", SetLastError = true)]
    public static extern int SslCtxCheckPrivateKey(IntPtr ctx);

    /// <summary>
    /// The id is a byte buffer; the char* type only carries its address, and length counts bytes.
    /// </summary>
    [DllImport(LibSsl, EntryPoint = "SSL_CTX_set_session_id_context", SetLastError = true)]
    public static unsafe extern int SslCtxSetSessionIdContext(IntPtr ctx, char* id, int length);  // unsigned char *sid_ctx, unsigned int sid_ctx_len

    [DllImport(LibSsl, EntryPoint = "SSL_new", SetLastError = true)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern IntPtr SslNew(IntPtr ctx);

    [DllImport(LibSsl, EntryPoint = "SSL_set_fd", SetLastError = true)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern int SslSetFd(IntPtr ssl, int fd);

    [DllImport(LibSsl, EntryPoint = "SSL_get_fd", SetLastError = true)]
    public static extern int SslGetFd(IntPtr ssl);

    [DllImport(LibSsl, EntryPoint = "SSL_accept", SetLastError = true)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern int SslAccept(IntPtr ssl);

    [DllImport(LibSsl, EntryPoint = "SSL_connect", SetLastError = true)]
    public static extern int SslConnect(IntPtr ssl);

    [DllImport(LibSsl, EntryPoint = "SSL_shutdown", SetLastError = true)]
    public static extern int SslShutdown(IntPtr ssl);

    [DllImport(LibSsl, EntryPoint = "SSL_free", SetLastError = true)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern void SslFree(IntPtr ssl);

    [DllImport(LibSsl, EntryPoint = "SSL_peek", SetLastError = true)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static unsafe extern int SslPeek(IntPtr ssl, byte* buffer, int num);

    [DllImport(LibSsl, EntryPoint = "SSL_read", SetLastError = true)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static unsafe extern int SslRead(IntPtr ssl, byte* buffer, int num);

    [DllImport(LibSsl, EntryPoint = "SSL_write", SetLastError = true)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static unsafe extern int SslWrite(IntPtr ssl, byte* buffer, int num);

    [DllImport(LibSsl, EntryPoint = "SSL_want", SetLastError = true)]
    public static extern SslWantState SslWant(IntPtr ssl);

    [DllImport(LibSsl, EntryPoint = "SSL_get_error", SetLastError = true)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern SslError SslGetError(IntPtr ssl, int result);

    [DllImport(LibSsl, EntryPoint = "ERR_print_errors_fp", SetLastError = true)]
    public static extern void ErrPrintErrorsFp(int fp);

    [DllImport(LibSsl, EntryPoint = "ERR_get_error", SetLastError = true)]
    public static extern ulong ErrGetError();

    [DllImport(LibSsl, EntryPoint = "ERR_error_string", SetLastError = true)]
    public static unsafe extern void* ErrErrorString(ulong e, byte* buffer);

    [DllImport(LibSsl, EntryPoint = "ERR_error_string_n", SetLastError = true)]
    public static unsafe extern void ErrErrorStringN(ulong e, byte* buf, int len);

    [DllImport(LibSsl, EntryPoint = "CRYPTO_set_locking_callback", SetLastError = true)]
    private static extern void CRYPTO_set_locking_callback([MarshalAs(UnmanagedType.FunctionPtr)] Action<int, int, IntPtr, int> callbackFunction);

    [DllImport(LibSsl, EntryPoint = "CRYPTO_set_id_callback", SetLastError = true)]
    private static extern void CRYPTO_set_id_callback([MarshalAs(UnmanagedType.FunctionPtr)] Func<UIntPtr> callbackFunction);

    [DllImport(LibSsl, EntryPoint = "CRYPTO_num_locks", SetLastError = true)]
    private static extern int CRYPTO_num_locks();

    [DllImport(LibSsl, EntryPoint = "SSL_CTX_callback_ctrl", SetLastError = true)]
    private static extern int SSL_CTX_callback_ctrl(IntPtr ssl_ctx, int cmd, IntPtr fp);

    [DllImport(LibSsl, EntryPoint = "SSL_CTX_ctrl", SetLastError = true)]
    private static extern int SSL_CTX_ctrl(IntPtr ssl_ctx, int cmd, int larg, IntPtr parg);

    [DllImport(LibSsl, EntryPoint = "SSL_set_SSL_CTX", SetLastError = true)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    private static extern IntPtr SSL_set_SSL_CTX(IntPtr ssl, IntPtr ssl_ctx);  //返回新SSL_CTX

    [DllImport(LibSsl, EntryPoint = "SSL_get_SSL_CTX", SetLastError = true)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    private static extern IntPtr SSL_get_SSL_CTX(IntPtr ssl); //返回SSL_CTX

    [DllImport(LibSsl, EntryPoint = "SSL_get_servername", SetLastError = true)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    private static extern unsafe sbyte* SSL_get_servername(IntPtr ssl, int type);

    [DllImport(LibSsl, EntryPoint = "SSL_state", SetLastError = true)]
    private static extern int SSL_state(IntPtr ssl);

    [DllImport(LibSsl, EntryPoint = "SSL_get_version", SetLastError = true)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    private static extern IntPtr SSL_get_version(IntPtr ssl);

    [DllImport(LibC, EntryPoint = "pthread_self", SetLastError = true)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    private static extern UIntPtr pthread_self();


    /// <summary>
    /// Runs once before any member is used, so library setup and the locking callbacks are in place
    /// before any context exists.
    /// </summary>
    static OpenSslNative()
    {
      SslLibraryInit();
      SslLoadErrorStrings();
      InitializeCallbacks();
    }

    public static unsafe IntPtr CreateServerContext(string certFile, string keyFile, string protocols, string[] host, string cipherList = null)
    {
      // Missing paths or files throw before any native object is created.
      if (string.IsNullOrEmpty(certFile) || string.IsNullOrEmpty(keyFile)) throw new ArgumentNullException();
      if (!File.Exists(certFile) || !File.Exists(keyFile)) throw new Exception("Can't find certificate file or private key file.");

      // Uses the version-flexible server method; SetProtocols later narrows the allowed versions
      // with option bits.
      IntPtr sslcont = SslCtxNew(Sslv23ServerMethod());
      if (sslcont == IntPtr.Zero) throw new Exception("Create ssl ctx failure. error:" + GetErrorString(ErrGetError()));

      // Loads the certificate file as the CA list used to verify chains, with the depth limit of
      // 10 set next.
      int ret = SslCtxLoadVerifyLocations(sslcont, certFile, (string)null);

      SslCtxSetVerifyDepth(sslcont, 10);

      // The session id context is "JSS-" followed by "00000" when no hosts are given, or by the
      // hex hash code of the host array, cut to at most 30 bytes in a 31-byte block. "JSS-00000",
      // for example, is 9 bytes.
      IntPtr sessionId = Marshal.AllocHGlobal(31);
      byte[] bytes = Encoding.ASCII.GetBytes("JSS-" + ((host == null || host.Length < 1) ? "00000" : host.GetHashCode().ToString("x")));
      int len = bytes.Length < 30 ? bytes.Length : 30;
      Marshal.Copy(bytes, 0, sessionId, len);    //Marshal.Copy(源,开始位置,目标,长度)
      SslCtxSetSessionIdContext(sslcont, (char*)sessionId.ToPointer(), len);
      Marshal.FreeHGlobal(sessionId);   //OpenSSL已复制
      // Certificate, then key, then a check that they match. Any failure frees the new context
      // before throwing, so it never reaches hostContexts.
      ret = SslCtxUseCertificateFile(sslcont, certFile, FileType.Pem);

      if (ret != 1)
      {
        FreeContext(sslcont);
        throw new Exception("Use certificate failure.");
      }
      ret = SslCtxUsePrivateKeyFile(sslcont, keyFile, FileType.Pem);
      if (ret != 1) { FreeContext(sslcont); throw new Exception("Use privateKey failure."); }
      ret = SslCtxCheckPrivateKey(sslcont);
      if (ret != 1) { FreeContext(sslcont); throw new Exception("Check private key failure."); }


      // The static delegate fields are passed so the function pointers stay valid for as long as
      // the context lives.
      SslCtxSetTmpRsaCallback(sslcont, tmpRsaCallback);

      SetServernameCallback(sslcont, servernameCallback);

      // If the cipher list is refused, SetCipherList frees the context and throws.
      SetProtocols(sslcont, protocols);

      SetCipherList(sslcont, cipherList);

      if (host != null)
      {
        // A new non-empty name simply maps to this context. For a name already mapped, the name
        // moves to this context, the old context is freed once no other name maps to it, and
        // DefaultContext follows if it pointed at the old one.
        foreach (string h in host)
        {
          if (string.IsNullOrEmpty(h)) continue;
          if (!hostContexts.ContainsKey(h)) //空白，直接加入
          {
            hostContexts[h] = sslcont;
          }
          else      //已存在
          {
            IntPtr old = hostContexts[h];
            bool isDefaultSslCtx = (old == DefaultContext);
            hostContexts[h] = sslcont;
            if (!hostContexts.Values.Contains(old)) FreeContext(old); //新加入的替换旧的，旧的不再有主机名时释放。
            if (isDefaultSslCtx) DefaultContext = sslcont;
          }
          // For example, hosts {"a","*"} on an empty map set DefaultContext at "a" because it was
          // zero, then set it again at "*"; a later call with {"b"} leaves it unchanged.
          if (h == "*" || DefaultContext == IntPtr.Zero) DefaultContext = sslcont; //是通用证书，或第一个证书
        }
      }
      return sslcont;
    }

    private static void SetProtocols(IntPtr ctx, string protocols)
    {
      //字母的大小写不区分

      if (string.IsNullOrEmpty(protocols)) protocols = "sslv23";

      string[] tokens;
      // Splits on spaces when any are present, otherwise on commas. So "tls1.1, tls1.2" becomes
      // "tls1.1," and "tls1.2", and "tls1.1," falls to the default case.
      if (protocols.IndexOf(" ") != -1) tokens = protocols.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
      else if (protocols.IndexOf(",") != -1) tokens = protocols.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
      else tokens = new string[] { protocols };

      bool ssl3 = false;
      bool tls10 = false;
      bool tls11 = false;
      bool tls12 = false;

      foreach (string token in tokens)
      {
        switch (token.ToLower())
        {
          case "ssl3":
          case "sslv3":
            ssl3 = true;
            break;
          // "sslv23" and any unknown token enable TLS 1.0, 1.1 and 1.2 but not SSLv3; "tls1.2"
          // alone enables only TLS 1.2.
          case "sslv23":
          default:    //未知的按默认处理
            tls10 = true;
            tls11 = true;
            tls12 = true;
            break;
          case "tls1":
          case "tls1.0":
          case "tls1_0":
          case "tlsv1":
          case "tlsv1.0":
          case "tlsv1_0":
            tls10 = true;
            break;
          case "tls1.1":
          case "tls1_1":
          case "tlsv1_1":
          case "tlsv1.1":
            tls11 = true;
            break;
          case "tls1.2":
          case "tls1_2":
          case "tlsv1_2":
          case "tlsv1.2":
            tls12 = true;
            break;
        }
      }

      // Builds a mask of the versions left out. For example, "tls1.2" alone sets the SSLv3, TLSv1
      // and TLSv1.1 bits: 33554432 | 67108864 | 268435456 = 369098752.
      int s = 0;
      if (!ssl3) s |= 33554432;    //不启用sslv3
      if (!tls10) s |= 67108864;   //不启用TLSv1
      if (!tls11) s |= 268435456;  //不启用tlsv1_1
      if (!tls12) s |= 134217728;  //不启用tlsv1_2

      // With a zero ctx the tokens are parsed but nothing is applied; otherwise two fixed option
      // values are set before the mask.
      if (ctx != IntPtr.Zero)
      {
        SetOptions(ctx, 1048576);
        SetOptions(ctx, 16777216);
        if (s != 0) SetOptions(ctx, s); //必须方在最最后面, 兼容性选项
      }

    }

    /// <summary>
    /// An empty list keeps the library default. On refusal the error text is read before the
    /// context is freed, and the exception carries it.
    /// </summary>
    private static void SetCipherList(IntPtr ctx, string cipherList)
    {
      if (string.IsNullOrEmpty(cipherList)) return;

      int ret = SslCtxSetCipherList(ctx, cipherList);
      if (ret != 1)
      {
        string err = GetErrorString(ErrGetError());
        SslCtxFree(ctx);
        throw new Exception("*** Set Ssl Ciphers Failed: " + err);
      }
    }

    /// <summary>
    /// The library passes the wanted key length. 512, 1024 and 2048 return the cached fields, and
    /// any other length gets a newly generated key with exponent 65537; the export flag is not
    /// consulted.
    /// </summary>
    private static unsafe IntPtr OnTmpRsaCallback(IntPtr s, int export, int keyLength)
    {
      switch (keyLength)
      {
        case 512: return rsa512Key;
        case 1024: return rsa1024Key;
        case 2048: return rsa2048Key;
      }
      return RsaGenerateKey(keyLength, new IntPtr(RsaF4), null, null);
    }

    private static void InitializeCallbacks()
    {
      int n = CRYPTO_num_locks();
      // A count below 1 installs neither callback and leaves locks null.
      if (n < 1) return;
      locks = new IntPtr[n];
      // Every mutex is initialized with default attributes before the callbacks that use it are
      // installed.
      for (int i = 0; i < n; i++)
      {
        locks[i] = Marshal.AllocHGlobal(48);  //pthread_mutex_t: 40 bytes on x86-64, 48 on 64-bit Arm
        pthread_mutex_init(locks[i], IntPtr.Zero);
      }
      CRYPTO_set_id_callback(idCallback);
      CRYPTO_set_locking_callback(lockingCallback);
    }

    //flage & CRYPTO_LOCK        CRYPTO_LOCK for locking, CRYPTO_UNLOCK for unlocking, CRYPTO_READ for read locks and CRYPTO_WRITE.
    private static void LockingCallback(int mode, int type, IntPtr f, int l)
    {
      // Bit 1 of mode chooses lock or unlock. type indexes locks directly, so it must be below the
      // count allocated at startup; the file and line arguments are ignored.
      bool locking = (mode & 1) == 1;
      if (locking)
      {
        pthread_mutex_lock(locks[type]);
      }
      else
      {
        pthread_mutex_unlock(locks[type]);
      }
    }

    //--------SSL_CTX_set_tlsext_servername_callback----------//
    private static ServerNameResult OnSslServernameCallback(IntPtr ssl, IntPtr alert, IntPtr arg)
    {
      // Without a connection there is nothing to switch.
      if (ssl == IntPtr.Zero) return ServerNameResult.NoAck;

      // The name is looked up exactly as sent, so matching is case-sensitive and "*" matches only
      // a literal "*". An unknown name returns NoAck, and the connection keeps its current
      // context.
      string host = GetHostNameFromSSL(ssl);
      IntPtr sslContext;
      if (!hostContexts.TryGetValue(host, out sslContext)) sslContext = IntPtr.Zero;

      if (sslContext == IntPtr.Zero) return ServerNameResult.NoAck;

      // Switches only when the context differs, so a connection already on the right one is left
      // alone.
      if (sslContext != SSL_get_SSL_CTX(ssl))
      {
        SSL_set_SSL_CTX(ssl, sslContext);
      }

      return ServerNameResult.Ok;
    }

    private static unsafe string GetHostNameFromSSL(IntPtr ssl)
    {
      // Copies the NUL-terminated name into a managed string.
      return new string(SSL_get_servername(ssl, 0));
    }

    public static void FreeContext(IntPtr ctx)
    {
      if (ctx == IntPtr.Zero) return;
      SslCtxFree(ctx);
    }

    /// <summary>
    /// The shutdown result is ignored, and the connection object is freed either way, so the handle
    /// must not be used afterwards.
    /// </summary>
    public static void CloseSession(IntPtr ssl)
    {
      if (ssl == IntPtr.Zero) return;
      SslShutdown(ssl);
      SslFree(ssl);
    }

    /// <summary>
    /// EAGAIN, EWOULDBLOCK and EINTR mean the socket was not ready or the call was interrupted.
    /// </summary>
    private static bool IsRetryError(Mono.Unix.Native.Errno errno)
    {
      if (errno == Mono.Unix.Native.Errno.EAGAIN || errno == Mono.Unix.Native.Errno.EINTR || errno == Mono.Unix.Native.Errno.EWOULDBLOCK) return true;
      return false;
    }

    /// <summary>
    /// Uses the length-bounded formatter on a 1024-byte buffer, so the text always ends within the
    /// buffer.
    /// </summary>
    internal static unsafe string GetErrorString(ulong code)
    {
      byte[] b = new byte[1024];
      fixed (byte* p1 = b)
      {
        ErrErrorStringN(code, p1, 1024);
        return Marshal.PtrToStringAnsi(new IntPtr(p1));
      }
    }

    public static unsafe int ReadFully(IntPtr ssl, byte[] bytes, int start, int length)
    {
      fixed (byte* ptr = bytes)
        return ReadFully(ssl, ptr, start, length);
    }

    public static unsafe int ReadFully(IntPtr ssl, byte* ptr, int start, int length)
    {
      // Reads until length bytes arrive. It returns the count so far when the connection would
      // block, or -1 on close or a hard error; with length 100, 60 bytes followed by WantRead
      // return 60, and WantRead with nothing read returns 0.
      int ret = 0;
      byte* p = ptr + start;
      while (ret < length)
      {
        int r = SslRead(ssl, p + ret, (length - ret));
        if (r > 0)
        {
          ret += r;
          continue;
        }
        else if (r == 0)
        {
          // A zero read counts as the peer closing, even when some bytes were already read.
          return -1;
        }
        else  //r<0
        {
          SslError err = SslGetError(ssl, r);
          // errno is taken right after SslGetError, before later calls can change it.
          var errno = Mono.Unix.Native.Stdlib.GetLastError();

          switch (err)
          {
            case SslError.WantRead: return ret;
            case SslError.None:
            case SslError.WantWrite:
            case SslError.WantX509Lookup:
              // With nothing read yet these states sleep 10 ms and retry; once data is in hand it
              // is returned.
              if (ret > 0) return ret;
              System.Threading.Thread.Sleep(10);
              break;
            case SslError.Syscall:
              return -1;
            case SslError.Ssl:
              // An SSL-level error with a retryable or zero errno still returns the partial count
              // instead of -1.
              if (IsRetryError(errno) || errno == 0) return ret;
              return -1;
            default:
              if (IsRetryError(errno)) return ret;
              return -1;
          }
        }
      }
      return ret;
    }


    public static unsafe int WriteFully(IntPtr ssl, byte[] bytes, int start, int length)
    {
      fixed (byte* ptr = bytes)
        return WriteFully(ssl, ptr, start, length);
    }

    public static unsafe int WriteFully(IntPtr ssl, byte* ptr, int start, int length)
    {
      int left = length;
      int ret = 0;
      ptr += start;

      while (left > 0)
      {
        // Sends at most 16384 bytes per call, the largest TLS record payload, and advances by what
        // each call took, so 40000 bytes go out as 16384, 16384 and 7232.
        int len = Math.Min(16384, left);
        int r = SslWrite(ssl, (ptr + ret), len);
        if (r > 0)
        {
          left -= r;
          ret += r;
          continue;
        }
        else if (r == 0)
        {
          return -1;
        }
        else
        {
          SslError err = SslGetError(ssl, r);
          var errno = Mono.Unix.Native.Stdlib.GetLastError();

          switch (err)
          {
            case SslError.Syscall:
              return -1;
            case SslError.Ssl:
              if (IsRetryError(errno) || errno == 0) return ret;
              return -1;
            // Returns the bytes sent so far, possibly 0, leaving the rest to the caller.
            case SslError.WantWrite:
              return ret;
            // These states sleep 10 ms and retry while nothing has been sent; after that they
            // return the partial count.
            case SslError.None:
            case SslError.WantRead:
            case SslError.WantX509Lookup:
              if (ret > 0) return ret;
              System.Threading.Thread.Sleep(10);
              continue;
            default:
              return -1;

          }
        }
      }
      return ret;
    }

    /// <summary>
    /// Maps each known code to its library constant name; any other value becomes its decimal
    /// number.
    /// </summary>
    public static string SslErrorToString(SslError value)
    {
      switch (value)
      {
        case SslError.ZeroReturn: return "SSL_ERROR_ZERO_RETURN";
        case SslError.WantX509Lookup: return "SSL_ERROR_WANT_x509_LOOKUP";
        case SslError.WantWrite: return "SSL_ERROR_WANT_WRITE";
        case SslError.WantRead: return "SSL_ERROR_WANT_READ";
        case SslError.WantConnect: return "SSL_ERROR_WANT_CONNECT";
        case SslError.WantAccept: return "SSL_ERROR_WANT_ACCEPT";
        case SslError.Syscall: return "SSL_ERROR_SYSCALL";
        case SslError.Ssl: return "SSL_ERROR_SSL";
        case SslError.None: return "SSL_ERROR_NONE";
        default: return ((int)value).ToString();
      }
    }

    /// <summary>
    /// Sends control command 32 with the bits as the long argument and returns the native result.
    /// </summary>
    public static int SetOptions(IntPtr sslContext, int options)
    {
      return SSL_CTX_ctrl(sslContext, 32, options, IntPtr.Zero);
    }

    /// <summary>
    /// Issues the same control call as SetOptions.
    /// </summary>
    public static int AddOptions(IntPtr sslContext, int options)
    {
      return SSL_CTX_ctrl(sslContext, 32, options, IntPtr.Zero);
    }

    /// <summary>
    /// Registers the callback through callback control command 53. GetFunctionPointerForDelegate
    /// does not keep the delegate alive, so the delegate passed in must stay referenced, as the
    /// static field does.
    /// </summary>
    private static int SetServernameCallback(IntPtr ssl_ctx, Func<IntPtr, IntPtr, IntPtr, ServerNameResult> func)
    {
      return SSL_CTX_callback_ctrl(ssl_ctx, 53, Marshal.GetFunctionPointerForDelegate(func));
    }

    /// <summary>
    /// Passes cb as the pointer argument of control command 54, with 0 as the long argument.
    /// </summary>
    private static int SetServernameArg(IntPtr ssl_ctx, IntPtr cb)
    {
      return SSL_CTX_ctrl(ssl_ctx, 54, 0, cb);
    }


    /// <summary>
    /// True only when SSL_state reports exactly 3.
    /// </summary>
    internal static bool IsHandshakeFinished(IntPtr s)
    {
      return SSL_state(s) == 3;
    }
  }
}

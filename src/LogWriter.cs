/*
 * Two file loggers. RotatingLogWriter gathers bytes in a 512 KiB buffer under a lock and writes
 * them with POSIX calls to a single file. It opens that file on first write, rolls it over to a
 * timestamped copy once its tracked size passes 8,000,000 bytes, and writes out what is left on
 * dispose or finalization. LogFile appends one timestamped line per call, reopening the file each
 * time and starting it over at 3,000,000 bytes. WriteIntToFile replaces a file's contents with one
 * number.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Mono.Unix.Native;

namespace Hashing
{
  internal sealed class RotatingLogWriter : IDisposable
  {
    private const int BufferSize = 1024 * 512;
    int write_fd;
    /// <summary>
    /// Compared with the current monotonic time to force a write-out once more than 60 seconds have
    /// passed with data pending.
    /// </summary>
    long lastwrite;  //秒
    /// <summary>
    /// Running file size, taken from the end offset when the file is opened and grown by each
    /// write; it decides when to roll over.
    /// </summary>
    long bytes;  //int不够，
    readonly string path = "";
    byte[] buff = new byte[BufferSize];
    /// <summary>
    /// Count of buffered bytes; buff[0..buffend) is data not yet written.
    /// </summary>
    int buffend;
    bool disposed;
    public RotatingLogWriter(string path1)
    {
      // With no usable path, path stays empty, and Write and CreateWriter then return at once.
      if (string.IsNullOrEmpty(path1) || path1.Trim() == "") return;
      path = path1.Trim();
    }

    ~RotatingLogWriter()
    {
      Dispose(false);
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
      if (disposed) return;
      // Also runs from the finalizer, so buffered data is written out even when Dispose is never
      // called.
      WriteLogToFile(buffend);  //写入缓存中余下的
      if (write_fd > 0)
      {
        Syscall.close(write_fd);
        write_fd = 0;
      }
      buff = null;
      disposed = true;
    }

    public void Write(byte[] bytes, int start, int len, bool flush)
    {
      if (string.IsNullOrEmpty(path)) return;
      // Input longer than the buffer is cut to BufferSize bytes.
      if (len > BufferSize) len = BufferSize;
      long timenow = Platform.MonotonicSeconds();
      lock (this)
      {
        try
        {
          // Writes the buffer out first when the new data would not fit, when 4096 or more bytes
          // are already waiting, when over 60 seconds have passed with data pending, or when flush
          // is set. For example, buffend 4000 and len 200 only append (4200 < 524288 and 4000 <
          // 4096); the next call sees 4200 and writes out first.
          if (!(buffend + len < BufferSize && buffend < 1024 * 4) || (timenow - lastwrite > 60 && buffend > 0) || flush)
          {
            WriteLogToFile(buffend);  //时间超过60秒，且有缓存，将缓存写入，提交数据
            lastwrite = timenow;
            Array.Clear(buff, 0, buffend);
            buffend = 0;
          }
          // The copy comes after any write-out, so with flush the new bytes go out in the second
          // write below.
          Buffer.BlockCopy(bytes, start, buff, buffend, len);
          buffend += len;
          if (flush)
          {
            WriteLogToFile(buffend);  //要求提交，新数据也写入
            Array.Clear(buff, 0, buffend);
            buffend = 0;
          }
        }
        catch (Exception)
        { }
      }
    }

    private bool CreateWriter()
    {
      if (string.IsNullOrEmpty(path)) return false;

      int fd;
      // A new file gets owner read/write and read-only for group and others. An existing one is
      // opened without truncation, and the seek to its end makes later writes append.
      if (!File.Exists(path)) fd = Syscall.open(path, OpenFlags.O_CREAT | OpenFlags.O_RDWR, FilePermissions.S_IRUSR | FilePermissions.S_IWUSR | FilePermissions.S_IRGRP | FilePermissions.S_IROTH);
      else fd = Syscall.open(path, OpenFlags.O_RDWR);

      // A failed open leaves write_fd at 0, which the class treats as having no file.
      write_fd = fd < 0 ? 0 : fd;
      if (fd > 0) bytes = Syscall.lseek(fd, 0, SeekFlags.SEEK_END);
      if (bytes < 0) bytes = 0;
      return write_fd > 0;
    }

    private unsafe void WriteLogToFile(int mlen)  //确定前，必须判断buff,fs_write,等有效性
    {
      // Nothing is written for a count below 1 or one larger than the buffer.
      if (mlen < 1 || mlen > buff.Length) return;
      if (write_fd < 1) { if (!CreateWriter()) return; }
      // Rollover closes the file, copies it to the path plus a yyMMdd.HHmm suffix (overwriting a
      // copy from the same minute), deletes it, and opens a fresh file whose size reads as 0. If
      // the copy or delete throws, nothing is written this time.
      if (bytes > 8000000)
      {
        Syscall.close(write_fd);
        write_fd = 0;
        try
        {
          FileInfo f = new FileInfo(path);
          f.CopyTo(path + "." + DateTime.Now.ToString("yyMMdd.HHmm"), true);
          f.Delete();
        }
        catch { return; }
        if (!CreateWriter()) return;
      }

      fixed (byte* ptr = buff)
      {
        long l = Syscall.write(write_fd, ptr, (ulong)mlen);
        // Only a positive result grows the size; a short write is not retried.
        if (l > 0) bytes += l;
      }
    }
  }


  internal sealed class LogFile
  {
    public string Path { get; set; }

    public void Log(string text)
    {
      AppendLogLine(Path, text);
    }

    /// <summary>
    /// On a static method this locks the type, so calls from every LogFile instance run one at a
    /// time. An empty or whitespace path or text writes nothing.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]  //加锁
    public static void AppendLogLine(string path, string text)
    {
      if (string.IsNullOrEmpty(path) || path.Trim() == "") return;
      if (string.IsNullOrEmpty(text) || text.Trim() == "") return;

      string now = DateTime.Now.ToString("MM-dd HH:mm:ss");
      text = now + ": " + text;
      FileInfo info;
      try
      {
        info = new FileInfo(path);
      }
      catch
      {
        return;
      }
      StreamWriter sw = null;
      try
      {
        if (!info.Exists)
        {
          sw = info.CreateText();
        }
        else if (info.Length >= 3000000)
        {
          // Reaching 3,000,000 bytes discards the old lines without keeping a copy; Refresh
          // updates the cached FileInfo before the file is recreated.
          info.Delete();
          info.Refresh();
          sw = info.CreateText();
        }
        else
          sw = info.AppendText();

        sw.WriteLine(text);
      }
      catch
      {
      }
      finally
      {
        if (sw != null)
        {
          sw.Close();
          sw.Dispose();
        }
      }
    }

    public static void WriteIntToFile(string path, int id)
    {
      if (string.IsNullOrEmpty(path)) return;
      // If an existing file can't be deleted, the number is not written; write failures are
      // swallowed.
      if (File.Exists(path))
      {
        try
        {
          File.Delete(path);
        }
        catch
        {
          return;
        }
      }
      StreamWriter sw = null;
      try
      {
        sw = File.CreateText(path);
        sw.Write(id.ToString());
      }
      catch
      {
      }
      finally
      {
        if (sw != null)
        {
          sw.Close();
          sw.Dispose();
        }
      }
    }
  }
}

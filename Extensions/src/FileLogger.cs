/*
 * Appends timestamped text lines to a log file through a synchronized append-mode FileStream that
 * other processes may also read and write. Open or Reopen must run before writing, because
 * WriteLine, Save and Close use the stream directly. Reopen swaps the stream under LockObj while
 * Reopening is raised. The write, save and close paths check that flag and briefly take the same
 * lock, so they wait until the new stream is set.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using System.IO;

namespace Extensions.Log {
  public class FileLogger : ILog {

    public bool IsOpen { get; set; }
    private Stream Writer { get; set; }

    public string FilePath { get; private set; }

    private short BufferSize { get; set; } = 25;
    private Encoding Encoding { get; set; } = Encoding.Default;

    #region Синхронизация
    private object LockObj { get; } = new object();
    private bool Reopening { get; set; }
    #endregion

    public bool DebugEnable { get; set; }

    public FileLogger(bool debugEnable = true) {
      DebugEnable = debugEnable;
    }

    public FileLogger(string filePath, bool debugEnable = true) : this(debugEnable) {
      FilePath = filePath;
    }

    ~FileLogger() {
      if (IsOpen) Writer.Close();
    }

    public void Open(string filePath = null) {
      if (IsOpen) {
        IsOpen = false;
        Writer.Flush();
        Writer.Close();
      }
      if (filePath != null)
        FilePath = filePath;

      // The folder is created only when the path has a directory part; a bare file name resolves
      // against the current directory.
      if (!string.IsNullOrEmpty(Path.GetDirectoryName(FilePath)) && !Directory.Exists(Path.GetDirectoryName(FilePath)))
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));

      Writer = Stream.Synchronized(new FileStream(FilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite, BufferSize, true));

      IsOpen = true;
    }

    public void Reopen(string filePath) {

      var oldWriter = Writer;

      lock (LockObj) {
        Reopening = true;
        FilePath = filePath;
        // The new stream is assigned while Reopening is true, so callers that see the flag wait on
        // LockObj until it is set.
        Writer = Stream.Synchronized(new FileStream(FilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite, this.BufferSize, false));
        Reopening = false;
      }
      // The old stream is flushed and closed after the swap, and only if the logger was already
      // open.
      if (IsOpen) {
        oldWriter?.Flush();
        oldWriter?.Close();
      }
      IsOpen = true;

    }

    public Task WriteLineAsync(string value) {
      return Task.Factory.StartNew(() => {
        if (this.Reopening) {
          // The empty lock only waits for a running Reopen to release LockObj.
          lock (this.LockObj) { }
        }
        this.WriteLine(value);
      });
    }

    public Task WriteLineAsync(string format, params string[] args) {
      return this.WriteLineAsync(string.Format(format, args));
    }

    public void WriteLine(string value) {

      // For example, value "started" at 9:05:03.042 becomes "09:05:03.042 : started" followed by
      // CRLF.
      byte[] bytes = this.Encoding.GetBytes(string.Format("{0:HH}:{0:mm}:{0:ss}.{0:fff} : {1}\r\n", DateTime.Now, value));
      if (this.Reopening) {
        lock (this.LockObj) { }
      }
      try {
        this.Writer.Write(bytes, 0, bytes.Length);
      } catch (Exception) {
        // After a write failure, the stream is reopened at the current FilePath.
        Open(null);
      }
    }

    public void WriteLine(string format, params string[] args) {
      this.WriteLine(string.Format(format, args));
    }

    public void Save() {
      if (this.Reopening) {
        lock (this.LockObj) { }
      }
      this.Writer.Flush();
    }

    public void Close() {
      if (this.Reopening) {
        lock (this.LockObj) { }
      }
      if (IsOpen) {
        try {
          this.Writer.Flush();
          this.Writer.Close();
        } catch { }
        this.IsOpen = false;
      }
    }

    public void Debug(string logText) {
      if (!DebugEnable) {
        return;
      }
      this.WriteLine($"---DEBUG--- {logText}");
    }

    public void Debug(byte[] logText) {
      if (!DebugEnable) {
        return;
      }
      // The bytes are decoded with the same Encoding that is used to write the file.
      this.WriteLine($"---DEBUG--- {Encoding.GetString(logText)}");
    }

  }

}

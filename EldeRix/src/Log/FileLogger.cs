/*
 * Appends timestamped lines to a log file through a small write-through FileStream opened in
 * append mode with shared read and write access. WriteLine, Save, Close and Reopen all hold one
 * lock, so the stream is never swapped or closed in the middle of a write. A write that throws,
 * including one before Open, calls Open instead, which recreates the stream at FilePath; that line
 * is not retried. Reopen, used by Logger at the daily rollover, swaps in a stream for a new path
 * under the lock and closes the old one afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace EldeRix.Log
{
    internal class FileLogger : ILog, ILogger
    {
        /// <summary>
        /// Only write mode is ever taken, so this acts as a plain mutual-exclusion lock. Open takes
        /// no lock itself, because WriteLine calls it while already holding this one.
        /// </summary>
        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();

        public bool IsOpen { get; set; }
        public string FilePath { get; private set; }

        public bool DebugEnable
        {
            get; set;
        }

        public Logger.LoggerTypes Type { get; }

        private string FileName { get; set; }
        private FileStream Writer { get; set; }
        private bool Reopening { get; set; } 

        /// <summary>
        /// Размер буфера FileStream, так же определяет задержку запсии. (50 - это одна строчка в текущем форматировании)
        /// </summary>
        private short BufferSize { get; } = 50; 

        /// <summary>
        /// On .NET Framework this is the system ANSI code page; it encodes every line and decodes
        /// the byte overload of Debug.
        /// </summary>
        private Encoding Encoding { get; } = Encoding.Default;

        /// <summary>
        /// Only stores the path; the file is created or opened later by Open.
        /// </summary>
        public FileLogger(string filePath, bool debugEnable = true) : this(debugEnable)
        {
            FilePath = filePath??throw new ArgumentNullException(nameof(filePath));
            FileName = Path.GetFileName(FilePath);
        }

        private FileLogger(bool debugEnable = true)
        {
            DebugEnable = debugEnable;
        }

        ~FileLogger()
        {
            Writer?.Close();
        }

        /// <summary>
        /// If the logger is open, the current stream is flushed and closed first. Open then adopts
        /// filePath when one is given, creates a missing directory, and opens the file in append
        /// mode.
        /// </summary>
        public void Open(string filePath = null)
        {
            if (IsOpen)
            {
                // Cleared before anything else, so if creating the new stream throws, IsOpen stays
                // false.
                IsOpen = false;
                // After a failed write the stream may fail to flush again; it is closed all the same.
                try
                {
                    Writer.Flush();
                }
                catch (Exception) { }
                try
                {
                    Writer.Close();
                }
                catch (Exception) { }
            }
            if (filePath != null)
                FilePath = filePath;
            if (!Directory.Exists(Path.GetDirectoryName(FilePath)))
            {
                FileName = Path.GetFileName(FilePath);
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            }
            
            Writer = new FileStream(FilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite, BufferSize, FileOptions.WriteThrough);
            IsOpen = true;
        }

        /// <summary>
        /// The new stream is created under the lock before Writer is replaced. If that throws,
        /// Writer keeps the old stream and the exception propagates once the lock is released. The
        /// old stream is flushed and closed after the lock is released, so writers are not held up.
        /// IsOpen is not changed.
        /// </summary>
        public void Reopen(string filePath = null)
        {
            FileStream oldWriter;
            try
            {
                _lock.EnterWriteLock();

                Reopening = true;
                if (filePath != null)
                    FilePath = filePath;
                if (!Directory.Exists(Path.GetDirectoryName(FilePath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                }

                var newStream = new FileStream(FilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite, BufferSize, FileOptions.WriteThrough);
                oldWriter = Writer;
                Writer = newStream;
            }
            finally
            {
                Reopening = false;
                _lock.ExitWriteLock();
            }
            try
            {
                oldWriter?.Flush();
            }
            catch (Exception) { }
            try
            {
                oldWriter?.Close();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Runs WriteLine on a thread-pool task, so lines from concurrent async calls may land in
        /// any order.
        /// </summary>
        public Task WriteLineAsync(string value)
        {
            return Task.Factory.StartNew(() =>
            {
                WriteLine(value);
            });
        }

        public Task WriteLineAsync(string Format, params string[] args)
        {
            return WriteLineAsync(string.Format(Format, args));
        }

        public void WriteLine(string value)
        {
            // Example: the text "ok" written at 14:03:07.251 becomes "14:03:07.251 : ok" followed
            // by CRLF.
            var s = $"{DateTime.Now:HH:mm:ss.fff} : {value}\r\n";
            byte[] buff = Encoding.GetBytes(s);
            try
            {
                _lock.EnterWriteLock();
                Writer.Write(buff, 0, buff.Length);
            }
            catch (Exception)
            {
                // Runs while still holding the write lock. It closes the failed stream and reopens
                // FilePath, and any exception from Open propagates after the finally releases the
                // lock.
                Open();
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        [Conditional("_DEBUG_TO_CONSOLE_")]
        private void WriteToDebugListener(string val)
        {
        }

        public void WriteLine(string format, params object[] args)
        {
            WriteLine(string.Format(format, args));
        }

        /// <summary>
        /// Flush errors are ignored so that shutdown can continue.
        /// </summary>
        public void Save()
        {
            try
            {
                _lock.EnterWriteLock();
                Writer.Flush();
            }
            catch (Exception) { }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// After Close, a WriteLine fails on the closed stream and ends up reopening the file
        /// through Open.
        /// </summary>
        public void Close()
        {
            try
            {
                _lock.EnterWriteLock();
                if (IsOpen)
                {
                    try
                    {
                        Writer.Flush();
                    }
                    catch { }
                    try
                    {
                        Writer.Close();
                    }
                    catch { }
                    IsOpen = false;
                }
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        public void Debug(string logText)
        {
            if (!DebugEnable)
                return;
            // Only this overload adds the "---DEBUG---" prefix; the format overload below writes
            // without it.
            WriteLine(string.Format("---DEBUG--- {0}", logText));
        }

        public void Debug(string format, params object[] args)
        {
            if (!DebugEnable)
                return;
            WriteLine(format, args);
        }

        /// <summary>
        /// The bytes are decoded with Encoding.Default, then gated by DebugEnable in Debug(string).
        /// </summary>
        public void Debug(byte[] logText)
        {
            Debug(Encoding.Default.GetString(logText));
        }
    }
}

/*
 * Adapts an ICSDConnection to IStreamResource. Synchronous reads and writes pass straight to the
 * connection. An asynchronous read instead gathers each incoming chunk in ReceiveBuffer until 300
 * ms pass without new data. BeginRead subscribes to the connection's events and starts a polling
 * task that invokes the read's callback; the caller then calls EndRead, which detaches the
 * handlers and copies the bytes out. A disconnect detaches the handlers and clears LastResult,
 * which stops the polling task without a callback. Writes complete synchronously, even through
 * BeginWrite.
 */
using EldeRix.Domain;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EldeRix.Serial.CSD
{
    /// <summary>
    /// Класс моста между протоколом MITANO и CSD подключением.
    /// </summary>
    public class CSDStreamResource : IStreamResource
    {
        #region Public Properties

        public uint ID { get; }

        public string Address
        {
            get
            {
                return "";
            }
        }

        public bool IsStarted
        {
            get
            {
                return Resource.IsStarted;
            }
        }

        public int Available
        {
            get
            {
                return -1;
            }
        }

        public int ReceiveBufferSize { get; set; }

        public int SendBufferSize { get; set; }

        /// <summary>
        /// Only Read(byte[]) uses this, passing it to the connection as its timeout.
        /// </summary>
        public int ReadTimeout { get; set; } = 500;

        public int WriteTimeout { get; set; } = 500;

        #endregion

        #region Internal Properties

        /// <summary>
        /// Guards ReceiveBuffer while the DataReceived handler and EndRead both touch it.
        /// </summary>
        private object LockObj { get; } = new object();

        private ICSDConnection Resource { get; set; }

        /// <summary>
        /// The single pending asynchronous read. A new BeginRead replaces it, so EndRead called
        /// with an earlier result returns 0 without copying.
        /// </summary>
        private CSDReadAsyncResult LastResult { get; set; }

        private List<byte> ReceiveBuffer { get; set; }

        /// <summary>
        /// Each received chunk restarts this watch, so it measures the quiet time since the last
        /// chunk. It stays at zero until the first chunk arrives.
        /// </summary>
        private Stopwatch ReceiveTimeWatcher { get; set; }

        #endregion

        #region Methods

        public CSDStreamResource(uint id, ICSDConnection connection)
        {
            ReceiveBuffer = new List<byte>();
            ReceiveTimeWatcher = new Stopwatch();
            ID = id;
            Resource = connection;
        }

        public IAsyncResult BeginRead(byte[] buffer, AsyncCallback callback, object state)
        {
            ReceiveBuffer.Clear();
            LastResult = new CSDReadAsyncResult(state, buffer, callback);
            // An Offset and Size of -1 tell EndRead to copy all the received data to the start of
            // Buffer.
            LastResult.Offset = -1;
            LastResult.Size = -1;

            Resource.DataReceived += Resource_DataReceived;
            Resource.Disconnected += Resource_Disconnected;
            // ждем асинхронный ответ игнорируя размер входного буфера
            Task.Factory.StartNew(() =>
            {
                while (LastResult != null)
                {
                    // With chunks at 0 and 120 ms, the watch restarts at 120 and reaches 300 at
                    // about 420 ms, when the callback runs once. If no chunk arrives, the watch
                    // stays at zero and the loop keeps polling until a disconnect clears
                    // LastResult.
                    if (ReceiveTimeWatcher.ElapsedMilliseconds >= 300)
                    {
                        LastResult?.Callback(LastResult);
                        // Reset stops the watch and sets it to zero, so the next read's loop waits
                        // for fresh data instead of firing at once.
                        ReceiveTimeWatcher.Reset();
                        break;
                    }
                    // Sleep(0) only yields the time slice, so the loop keeps polling without a
                    // pause.
                    Thread.Sleep(0);
                }
            });
            return LastResult;
        }

        private void Resource_DataReceived(byte[] data)
        {
            ReceiveTimeWatcher.Restart();
            lock (LockObj)
            {
                ReceiveBuffer.AddRange(data);
            }            
        }

        private void Resource_Disconnected()
        {
            // The read ends without EndRead, so its handlers are detached here.
            Resource.DataReceived -= Resource_DataReceived;
            Resource.Disconnected -= Resource_Disconnected;
            // Clearing LastResult ends the polling loop at its next check, so the callback is not
            // invoked.
            LastResult = null;
        }

        /// <summary>
        /// Follows the same flow as the overload above, but keeps offset and size so that EndRead
        /// copies at most size bytes into buffer at offset.
        /// </summary>
        public IAsyncResult BeginRead(byte[] buffer, int offset, int size, AsyncCallback callback, object state)
        {
            ReceiveBuffer.Clear();
            LastResult = new CSDReadAsyncResult(state, buffer, callback);
            LastResult.Offset = offset;
            LastResult.Size = size;

            Resource.DataReceived += Resource_DataReceived;
            Resource.Disconnected += Resource_Disconnected;
            // ждем асинхронный ответ
            Task.Factory.StartNew(() =>
            {
                while (LastResult != null)
                {                    
                    if (ReceiveTimeWatcher.ElapsedMilliseconds >= 300)
                    {
                        LastResult?.Callback(LastResult);
                        ReceiveTimeWatcher.Reset();
                        break;
                    }
                    Thread.Sleep(0);
                }
            });
            return LastResult;
        }

        public void Stop()
        {
            Resource.Disconnect();
        }

        /// <summary>
        /// Returns the count of bytes copied, e.g. 40 received with Size 32 copies and returns 32;
        /// the rest are dropped.
        /// </summary>
        public int EndRead(IAsyncResult asyncResult)
        {
            // The match is by reference, so a result from an earlier read or from BeginWrite
            // returns 0.
            if (LastResult == asyncResult)
            {
                // Handlers are detached here, or by a disconnect, so each read must end with one
                // of them or the next BeginRead adds a second subscription.
                Resource.DataReceived -= Resource_DataReceived;
                Resource.Disconnected -= Resource_Disconnected;
                try
                {
                    lock (LockObj)
                    {
                        // если переданы значения смещения и размера буфера данных, 
                        // то копируем полученные от устройства данные в переданный массив
                        if (LastResult.Offset >= 0 && LastResult.Size >= 0)
                        {
                            ReceiveBuffer.CopyTo(0, LastResult.Buffer, LastResult.Offset, Math.Min(ReceiveBuffer.Count, LastResult.Size));
                            return Math.Min(ReceiveBuffer.Count, LastResult.Size);
                        }
                        // в противном случае, результат записывается в возвращаемый объект
                        else
                        {
                            // Copies to index 0. If Buffer is shorter than the received data,
                            // CopyTo throws and the catch returns 0.
                            ReceiveBuffer.CopyTo(LastResult.Buffer);
                        }
                        return ReceiveBuffer.Count;
                    }
                }
                catch (Exception)
                {
                    return 0;
                }
                // очищаем буфер приема
                finally
                {
                    // Runs after either return or the catch, so collected bytes never carry over
                    // into the next read.
                    ReceiveBuffer.Clear();
                }
            }
            else
            {
                return 0;
            }
        }

        public void Start()
        {
            Resource.Start();            
        }

        public int Read(byte[] buffer)
        {
            // The buffer must hold the whole reply or Array.Copy throws. The returned count is the
            // reply length.
            byte[] result = Resource.Read(ReadTimeout);
            Array.Copy(result, buffer, result.Length);
            return result.Length;
        }

        public int Read(byte[] buffer, int timeout)
        {
            byte[] result = Resource.Read(timeout);
            Array.Copy(result, buffer, result.Length);
            return result.Length;
        }

        /// <summary>
        /// Forwards to Read(buffer, timeout), so the reply length decides how much is copied, not
        /// count.
        /// </summary>
        public int Read(byte[] buffer, int count, int timeout)
        {
            return Read(buffer, timeout);
        }

        /// <summary>
        /// count is ignored as in the overload above; the reply is copied to buffer at offset.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count, int timeout)
        {
            byte[] result = Resource.Read(timeout);
            Array.Copy(result, 0, buffer, offset, result.Length);
            return result.Length;
        }

        public void Restart()
        {
            try
            {
                // A failing Stop is ignored so that Start is still attempted.
                Resource.Stop();
            }
            catch (Exception)
            {
            }            
            Resource.Start();
        }

        public int Write(byte[] buffer)
        {
            Resource.Write(buffer);
            return buffer.Length;
        }

        public int Write(byte[] buffer, int timeout)
        {
            Resource.Write(buffer);
            return buffer.Length;
        }

        /// <summary>
        /// Writes synchronously and returns a completed result, then runs the callback.
        /// </summary>
        public IAsyncResult BeginWrite(byte[] buffer, AsyncCallback callback, object state)
        {
            return BeginWrite(buffer, 0, buffer.Length, callback, state);
        }

        public IAsyncResult BeginWrite(byte[] buffer, int offset, int size, AsyncCallback callback, object state)
        {
            // Copying the slice means only size bytes from offset are sent. If offset plus size
            // runs past the end of buffer, Array.Copy throws.
            byte[] data = new byte[size];
            Array.Copy(buffer, offset, data, 0, size);
            Resource.Write(data);
            // Buffer here holds the copied slice, not the caller's array, and the result is
            // already marked complete.
            var result = new CSDReadAsyncResult(state, data, callback) { Offset = offset, Size = size, IsCompleted = true, CompletedSynchronously = true };
            // The callback runs on the calling thread before BeginWrite returns.
            callback?.Invoke(result);
            return result;
        }

        public int EndWrite(IAsyncResult asyncResult)
        {
            // Returns the written size, or 0 when the result is null or not a CSDReadAsyncResult.
            return (asyncResult as CSDReadAsyncResult)?.Size ?? 0;
        }

        #endregion
    }
}

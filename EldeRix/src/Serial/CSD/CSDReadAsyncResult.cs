/*
 * Holds the state of one asynchronous read or write: the caller's buffer, an optional offset and
 * size, and the callback to run when the operation is reported done. Every property except Buffer
 * can be changed after construction.
 */
using System;
using System.Threading;

namespace EldeRix.Serial.CSD
{
    public class CSDReadAsyncResult : IAsyncResult
    {
        #region Public Properties

        public object AsyncState { get; set; }
        /// <summary>
        /// The constructor does not set this, so it stays null unless a caller assigns it.
        /// </summary>
        public WaitHandle AsyncWaitHandle { get; set; }
        public bool CompletedSynchronously { get; set; }
        public bool IsCompleted { get; set; }
        public byte[] Buffer { get; }
        public int Offset { get; set; }
        public int Size { get; set; }
        public AsyncCallback Callback { get; set; }

        #endregion

        #region Constructors

        public CSDReadAsyncResult(object state, byte[] buffer, AsyncCallback callback)
        {
            AsyncState = state;
            IsCompleted = false;
            CompletedSynchronously = false;
            Buffer = buffer;
            Callback = callback;
        }

        #endregion
    }
}

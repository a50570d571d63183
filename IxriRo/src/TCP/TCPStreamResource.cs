using System;
using System.Net;
using System.Net.Sockets;
using IxriRo.Domain;

namespace IxriRo.TCP
{
    /// <summary>
    /// Adapts a Socket to IStreamResource. Every member delegates to the socket passed in (Start
    /// and Restart put a new one in its place); Stop closes it.
    /// </summary>
    public class TCPStreamResource : IStreamResource
    {
        public TCPStreamResource(Socket socket)
        {
            StreamResource = socket;
        }


        /// <summary>
        /// Socket.Connected reflects the state as of the last send or receive, not a live check of
        /// the link.
        /// </summary>
        public bool IsStarted => StreamResource.Connected;

        public int Available => StreamResource.Available;

        public int ReadTimeout
        {
            get => StreamResource.ReceiveTimeout;
            set => StreamResource.ReceiveTimeout = value;
        }

        public int WriteTimeout
        {
            get => StreamResource.SendTimeout;
            set => StreamResource.SendTimeout = value;
        }

        public int ReceiveBufferSize
        {
            get => StreamResource.ReceiveBufferSize;
            set => StreamResource.ReceiveBufferSize = value;
        }

        public int SendBufferSize
        {
            get => StreamResource.SendBufferSize;
            set => StreamResource.SendBufferSize = value;
        }

        private Socket StreamResource { get; set; }

        /// <summary>
        /// The finalizer only drops the reference; the socket is closed only by Stop.
        /// </summary>
        ~TCPStreamResource()
        {
            StreamResource = null;
        }


        public IAsyncResult BeginRead(byte[] buffer, AsyncCallback callback, object state)
        {
            return StreamResource.BeginReceive(buffer, 0, buffer.Length, SocketFlags.None, callback, state);
        }

        public IAsyncResult BeginRead(byte[] buffer, int offset, int size, AsyncCallback callback, object state)
        {
            return StreamResource.BeginReceive(buffer, offset, size, SocketFlags.None, callback, state);
        }

        public int EndRead(IAsyncResult asyncResult)
        {
            return StreamResource.EndReceive(asyncResult);
        }


        public IAsyncResult BeginWrite(byte[] buffer, AsyncCallback callback, object state)
        {
            return StreamResource.BeginSend(buffer, 0, buffer.Length, SocketFlags.None, callback, state);
        }

        public IAsyncResult BeginWrite(byte[] buffer, int offset, int size, AsyncCallback callback, object state)
        {
            return StreamResource.BeginSend(buffer, offset, size, SocketFlags.None, callback, state);
        }

        public int EndWrite(IAsyncResult asyncResult)
        {
            return StreamResource.EndSend(asyncResult);
        }

        public int Read(byte[] buffer)
        {
            return StreamResource.Receive(buffer);
        }

        /// <summary>
        /// The timeout applies to this one call; the earlier value is put back after Receive
        /// returns or throws.
        /// </summary>
        public int Read(byte[] buffer, int timeout)
        {
            var prev = StreamResource.ReceiveTimeout;
            StreamResource.ReceiveTimeout = timeout;
            try
            {
                return StreamResource.Receive(buffer);
            }
            finally
            {
                StreamResource.ReceiveTimeout = prev;
            }
        }

        public int Read(byte[] buffer, int count, int timeout)
        {
            var prev = StreamResource.ReceiveTimeout;
            StreamResource.ReceiveTimeout = timeout;
            // Reads up to count bytes into the buffer starting at offset 0.
            try
            {
                return StreamResource.Receive(buffer, count, SocketFlags.None);
            }
            finally
            {
                StreamResource.ReceiveTimeout = prev;
            }
        }

        public int Read(byte[] buffer, int offset, int count, int timeout)
        {
            var prev = StreamResource.ReceiveTimeout;
            StreamResource.ReceiveTimeout = timeout;
            try
            {
                return StreamResource.Receive(buffer, offset, count, SocketFlags.None);
            }
            finally
            {
                StreamResource.ReceiveTimeout = prev;
            }
        }


        public int Write(byte[] buffer)
        {
            return StreamResource.Send(buffer);
        }

        public int Write(byte[] buffer, int timeout)
        {
            // The timeout applies to this one call; the earlier value is put back after Send
            // returns or throws.
            var prev = StreamResource.SendTimeout;
            StreamResource.SendTimeout = timeout;
            try
            {
                return StreamResource.Send(buffer);
            }
            finally
            {
                StreamResource.SendTimeout = prev;
            }
        }


        public void Restart()
        {
            // Read before Disconnect: a disconnected socket no longer reports its remote endpoint.
            var remote = (IPEndPoint)StreamResource.RemoteEndPoint;
            // Errors from Disconnect are ignored, so reconnecting is tried even when the link is
            // already down.
            try
            {
                StreamResource.Disconnect(false);
            }
            catch (Exception)
            {
                // ignored
            }

            // A disconnected socket can't connect again, so a new one connects to the same endpoint.
            var ip = remote.Address;
            var port = remote.Port;
            StreamResource.Close();
            StreamResource = new Socket(remote.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            StreamResource.Connect(ip, port);
        }

        public void Start()
        {
            // Does nothing when already connected; otherwise a new socket connects to the old
            // socket's RemoteEndPoint, so the socket must have been connected before.
            if (StreamResource.Connected)
                return;

            var ip = ((IPEndPoint)StreamResource.RemoteEndPoint).Address;
            var port = ((IPEndPoint)StreamResource.RemoteEndPoint).Port;
            StreamResource.Close();
            StreamResource = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            StreamResource.Connect(ip, port);
        }

        public void Stop()
        {
            // Each step ignores its own errors, so Stop never throws and Close is attempted even
            // if Disconnect fails.
            try
            {
                StreamResource.Disconnect(false);
            }
            catch (Exception)
            {
                // ignored
            }

            try
            {
                // Socket.Close takes this timeout in seconds, allowing queued data to be sent
                // before the socket is released.
                StreamResource.Close(2000);
            }
            catch (Exception)
            {
                // ignored
            }
        }
    }
}

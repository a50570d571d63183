using System;
using System.Net;
using System.Net.Sockets;
using EldeRix.Domain;

namespace EldeRix.TCP
{
    /// <summary>
    /// Wraps one socket as an IStreamResource. Every member forwards to that socket (Start and
    /// Restart put a new one in its place), and ID is whatever number the creator passes in.
    /// </summary>
    public class TCPStreamResource : IStreamResource
    {
        public uint ID { get; }

        /// <summary>
        /// This is null when the remote end point is not an IPEndPoint, because the cast uses "as"
        /// and "?.".
        /// </summary>
        public string Address => (StreamResource.RemoteEndPoint as IPEndPoint)?.Address.ToString();
        /// <summary>
        /// Socket.Connected reports the state as of the last socket operation. It does not probe
        /// the peer.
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

        private Socket StreamResource { get; set; }

        /// <summary>
        /// The remote end point the socket had when wrapped; a dropped or disconnected socket no
        /// longer reports its own.
        /// </summary>
        private EndPoint RemoteEndPoint { get; }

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

        public TCPStreamResource(uint id, Socket socket)
        {
            StreamResource = socket;
            RemoteEndPoint = socket.RemoteEndPoint;
            ID = id;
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

        public int Read(byte[] buffer) => StreamResource.Receive(buffer);

        /// <summary>
        /// The timeout is in milliseconds and applies to this one Receive call; the previous
        /// ReceiveTimeout is put back after Receive returns or throws.
        /// </summary>
        public int Read(byte[] buffer, int timeout)
        {
            int lastTimeout = StreamResource.ReceiveTimeout;
            StreamResource.ReceiveTimeout = timeout;
            try
            {
                return StreamResource.Receive(buffer);
            }
            finally
            {
                StreamResource.ReceiveTimeout = lastTimeout;
            }
        }

        /// <summary>
        /// This overload fills the buffer from index 0, up to count bytes.
        /// </summary>
        public int Read(byte[] buffer, int count, int timeout)
        {
            int lastTimeout = StreamResource.ReceiveTimeout;
            StreamResource.ReceiveTimeout = timeout;
            try
            {
                return StreamResource.Receive(buffer, count, SocketFlags.None);
            }
            finally
            {
                StreamResource.ReceiveTimeout = lastTimeout;
            }
        }

        public int Read(byte[] buffer, int offset, int count, int timeout)
        {
            int lastTimeout = StreamResource.ReceiveTimeout;
            StreamResource.ReceiveTimeout = timeout;
            try
            {
                return StreamResource.Receive(buffer, offset, count, SocketFlags.None);
            }
            finally
            {
                StreamResource.ReceiveTimeout = lastTimeout;
            }
        }

        public int Write(byte[] buffer) => StreamResource.Send(buffer);

        public int Write(byte[] buffer, int timeout)
        {
            int lastTimeout = StreamResource.SendTimeout;
            StreamResource.SendTimeout = timeout;
            try
            {
                return StreamResource.Send(buffer);
            }
            finally
            {
                StreamResource.SendTimeout = lastTimeout;
            }
        }

        /// <summary>
        /// Disconnect errors are swallowed so that a socket that has already dropped still reaches
        /// the reconnect to the same remote end point. A disconnected socket can't connect again,
        /// so a new socket makes the connection.
        /// </summary>
        public void Restart()
        {
            try
            {
                StreamResource.Disconnect(false);
            }
            catch (Exception)
            {
            }

            var ip = ((IPEndPoint)RemoteEndPoint).Address;
            var port = ((IPEndPoint)RemoteEndPoint).Port;
            StreamResource.Close();
            StreamResource = new Socket(RemoteEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            StreamResource.Connect(ip, port);
        }

        /// <summary>
        /// Returns at once when already connected. Otherwise a new socket connects to the address
        /// and port the socket had as its remote end point, as in Restart.
        /// </summary>
        public void Start()
        {
            if (StreamResource.Connected)
                return;
            var ip = ((IPEndPoint)RemoteEndPoint).Address;
            var port = ((IPEndPoint)RemoteEndPoint).Port;
            StreamResource.Close();
            StreamResource = new Socket(RemoteEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            StreamResource.Connect(ip, port);
        }

        /// <summary>
        /// Each step has its own try, so Close still runs when Disconnect throws. Calling Stop
        /// again on a closed socket raises nothing.
        /// </summary>
        public void Stop()
        {
            try
            {
                StreamResource.Disconnect(false);
            }
            catch (Exception)
            {
            }

            try
            {
                StreamResource.Close();
            }
            catch (Exception)
            {
            }
        }
    }
}

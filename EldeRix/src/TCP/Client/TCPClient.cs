/*
 * Connects to a TCP server whose address is stored in DBResource and exposes the link as an
 * IStreamResource, passing the actual I/O to a TCPStreamResource built over the TcpClient's
 * socket. Start reloads the address and description from the stored settings, then connects with a
 * three-second limit. On success it raises IsStartedChanged and then Connected. Stop closes the
 * client and replaces both it and the stream resource with fresh ones, so a later Start can
 * connect again. Each read and write member wraps its call in the same way: if the call throws,
 * IsStarted is reset from TcpClient.Connected, and if the link is down, Disconnected and
 * IsStartedChanged are raised before the exception is rethrown. Connection and StreamResource are
 * the state all members share, and Stop or a timed-out Start swaps both out.
 */
using System;
using TordeMex;
using EldeRix.DataBase;
using EldeRix.Domain;
using EldeRix.Log;
using System.Net.Sockets;
using System.Threading;

namespace EldeRix.TCP.Client
{
    public class TCPClient : ITCPClient
    {
        public event Action<object, IConnection> Disconnected;
        public event Action<object, IConnection> Connected;
        public event Action<IConnection> IsStartedChanged;
        
        public ConnectionTypes Type { get; } = ConnectionTypes.TCPClient;
        /// <summary>
        /// The constructor sets this to "ip:port", and each Start rebuilds it from the stored
        /// settings.
        /// </summary>
        public string Address { get; private set; }
        public uint ID { get; }
        /// <summary>
        /// Start sets this to true only after the connect succeeds. Stop sets it to false, and a
        /// failing read or write sets it from TcpClient.Connected.
        /// </summary>
        public bool IsStarted { get; set; }

        public int Available
        {
            get { return StreamResource.Available; }
        }
        public bool IsUsed { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// The buffer sizes are kept on the current StreamResource. Stop and a timed-out Start
        /// build a new one, so any value set here does not carry over.
        /// </summary>
        public int ReceiveBufferSize
        {
            get
            {
                return StreamResource.ReceiveBufferSize;
            }
            set 
            {
                StreamResource.ReceiveBufferSize = value;
            }
        }

        /// <summary>
        /// Both timeouts live on the current TcpClient. They return to the new client's defaults
        /// once Stop or a timed-out Start replaces it.
        /// </summary>
        public int ReadTimeout
        {
            get
            {
                return Connection.ReceiveTimeout;
            }
            set
            {
                Connection.ReceiveTimeout = value;
            }
        }
        public int WriteTimeout
        {
            get 
            {
                return Connection.SendTimeout;
            }
            set 
            {
                Connection.SendTimeout = value;
            }
        }
        
        public int SendBufferSize
        {
            get
            {
                return StreamResource.SendBufferSize;
            }
            set
            {
                StreamResource.SendBufferSize = value;
            }
        }

        /// <summary>
        /// StreamResource is always built over the Client socket of the current Connection.
        /// Wherever one is replaced, the other is replaced with it, so the two stay paired.
        /// </summary>
        private TcpClient Connection { get; set; }
        private TCPStreamResource StreamResource { get; set; }
        private string IP { get; set; }
        private int Port { get; set; }
        private ILogger Log { get; set; }

        /// <summary>
        /// Holds 0 while no Start is running and 1 while one is. It is set with
        /// Interlocked.Exchange and cleared in Start's outer finally.
        /// </summary>
        private int _isConnecting = 0;

        /// <summary>
        /// The IP, port, description and IsUsed given here are only initial values, because Start
        /// overwrites them from the stored settings.
        /// </summary>
        public TCPClient(uint id, string ip, int port, string description, bool used)
        {
            IP = ip;
            Port = port;
            ID = id;
            Address = string.Format("{0}:{1}", IP, Port);
            IsUsed = used;
            Description = description;

            Connection = new TcpClient();
            StreamResource = new TCPStreamResource(ID, Connection.Client);
            Log = EldeRix.Log.Logger.GetLogger(Logger.LoggerTypes.File, this, string.Format("{0} {1} {2} {3}", description, Type, IP, Port));
            Log.WriteLine(string.Format("ID = {0}", ID));
        }
        /// <summary>
        /// Runs only when the garbage collector finalizes the object, on the finalizer thread. If
        /// the client is still connected, it disconnects the socket without reuse, closes the
        /// client and raises Disconnected.
        /// </summary>
        ~TCPClient()
        {
            if (Connection != null && Connection.Client != null)
            {
                if (Connection != null && Connection.Connected)
                {
                    Connection.Client.Disconnect(false);
                    Connection.Close();
                    if (Disconnected != null)
                    {
                        Disconnected(this, this);
                    }
                }
            }
        }

        public void Start()
        {
            // When already connected, listeners get IsStartedChanged before the exception. This
            // check comes before the guard below, so it leaves _isConnecting alone.
            if (Connection != null && Connection.Connected)
            {
                if (IsStartedChanged != null)
                    IsStartedChanged(this);
                throw new Exception("Уже запущено");
            }

            // Guards against a second Start racing the first; this flag is the only guard, tested
            // and set in one step, and it is cleared in the outer finally.
            if (Interlocked.Exchange(ref _isConnecting, 1) == 1)
                throw new Exception(string.Format("Ошибка при запуске подключения. Сервер {0}:{1} недоступен.", IP, Port));

            try
            {
                // Missing settings, or settings of another type, end Start with
                // NotSupportedException, and the outer finally still clears _isConnecting.
                TCPClientConnectionSetting set = null;
                if ((set = DBResource.Instance.GetConnectionInfo(ID).Settings?.ConnectionSetting as TCPClientConnectionSetting) == null)
                {
                    throw new NotSupportedException("Неподдерживаемая конфигурация");
                }

                IP = set.IP;
                Port = set.Port;
                IsUsed = set.IsUsed;
                Description = set.Description;
                Address = string.Format("{0}:{1}", IP, Port);
                // Each Start creates a new logger, and Stop closes the one in use.
                Log = EldeRix.Log.Logger.GetLogger(Logger.LoggerTypes.File, this, string.Format("{0} {1} {2} {3}", Description, Type, IP, Port));
                Log.WriteLine(string.Format("ID = {0}", ID));

                // The caller's timeouts are saved and both are forced to 1000 ms during the
                // connect. The inner finally restores them whether the connect succeeds or fails.
                var readTimeout = ReadTimeout;
                var writeTimeout = WriteTimeout;
                ReadTimeout = 1000;
                WriteTimeout = 1000;

                try
                {
                    IAsyncResult result = Connection.BeginConnect(IP, Port, null, null);

                    // BeginConnect runs in the background, and here Start waits at most three
                    // seconds for it to complete.
                    if (!result.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(3)))
                    {
                        Log.WriteLine(string.Format("Ошибка при запуске подключения. Сервер {0}:{1} недоступен.", IP, Port));
                        // Closing the client ends its pending connect; the next Start connects a new one.
                        Connection.Close();
                        Connection = new TcpClient();
                        StreamResource = new TCPStreamResource(ID, Connection.Client);
                        throw new Exception(string.Format("Ошибка при запуске подключения. Сервер {0}:{1} недоступен.", IP, Port));
                    }

                    // EndConnect rethrows any error from the attempt, such as a refused
                    // connection. The catch below turns it into a general failure.
                    Connection.EndConnect(result);
                }
                catch (Exception e)
                {
                    Log.WriteLine(string.Format("Неизвестная ошибка. {0}", e.Message));
                    throw new Exception(string.Format("Ошибка при запуске подключения. Сервер {0}:{1} недоступен.", IP, Port));
                }
                finally
                {
                    // On the timeout path these values are written to the newly created TcpClient,
                    // not the closed one.
                    ReadTimeout = readTimeout;
                    WriteTimeout = writeTimeout;
                }

                // IsStarted and both events are set only when the socket reports connected. The
                // order is IsStartedChanged first, then Connected.
                if (Connection.Connected)
                {
                    Log.WriteLine(string.Format("TCP клиент запущен. IP={0} Port={1}", IP, Port));
                    IsStarted = true;
                    if(IsStartedChanged != null)
                        IsStartedChanged(this);
                    if(Connected != null)
                        Connected(this, this);
                }
            }
            finally
            {
                // This runs however Start ends, so a failed attempt does not block the next Start.
                _isConnecting = 0;
            }
        }

        public void Stop()
        {
            // Close errors are ignored so the replacement below always happens.
            try
            {
                if (Connection != null)
                {
                    Connection.Close();
                }
            }
            catch (Exception) { }

            try
            {
                // A closed TcpClient cannot connect again, so a new client and a matching stream
                // resource are created for the next Start.
                Connection = new TcpClient();
                StreamResource = new TCPStreamResource(ID, Connection.Client);

                IsStarted = false;
                // Disconnected and then IsStartedChanged fire on every Stop, even when the client
                // never connected.
                if (Disconnected != null)
                    Disconnected(this, this);

                if (IsStartedChanged != null)
                    IsStartedChanged(this);
            }
            catch(Exception e)
            {
                // An exception thrown here, including one from an event handler, is logged and
                // rethrown. The finally block still saves and closes the log.
                Log.WriteLine(string.Format("Ошибка при остановке подключения. {0}", e.Message));
                throw;
            }
            finally
            {
                // The logger is closed on each Stop, and a later Start creates a new one before
                // logging.
                Log.Save();
                Log.Close();
            }
        }

        public IStreamResource GetStreamResource(params object[] parameters)
        {
            return this;
        }
        
        /// <summary>
        /// The log line shows the whole buffer, not just the bytes read.
        /// </summary>
        public int Read(byte[] buffer)
        {
            try
            {
                var res = StreamResource.Read(buffer);
                Log.Debug(string.Format("Read [timeout={0}] : {1}", ReadTimeout, BitConverter.ToString(buffer).Replace('-', ' ')));
                return res;
            }
            catch(Exception)
            {
                // On any failure, IsStarted takes the socket's Connected value. If that is false,
                // Disconnected and then IsStartedChanged fire, and the original exception is
                // rethrown. Every other read and write member repeats this pattern.
                IsStarted = Connection.Connected;
                if(!IsStarted)
                {
                    if(Disconnected != null)
                        Disconnected(this, this);
                    if (IsStartedChanged != null)
                        IsStartedChanged(this);
                }
                throw;
            }
        }
        /// <summary>
        /// Same as Read(byte[]), but the timeout is passed to StreamResource and logged.
        /// </summary>
        public int Read(byte[] buffer, int timeout)
        {
            try
            {
                var res = StreamResource.Read(buffer, timeout);
                Log.Debug(string.Format("Read [timeout={0}] : {1}", timeout, BitConverter.ToString(buffer).Replace('-', ' ')));
                return res;
            }
            catch(Exception)
            {
                IsStarted = Connection.Connected;
                if (!IsStarted)
                {
                    if (Disconnected != null)
                        Disconnected(this, this);
                    if (IsStartedChanged != null)
                        IsStartedChanged(this);
                }
                throw;
            }
        }
        /// <summary>
        /// Receives directly on the socket, storing up to count bytes from index 0 of buffer. A
        /// return of 0 means the peer shut down its side. StreamResource.ReadTimeout holds timeout
        /// only for this call and is restored in the finally block, even if Receive throws.
        /// </summary>
        public int Read(byte[] buffer, int count, int timeout)
        {
            try
            {
                var to = StreamResource.ReadTimeout;
                StreamResource.ReadTimeout = timeout;

                int res;
                try
                {
                    res = Connection.Client.Receive(buffer, count, SocketFlags.None);
                }
                finally
                {
                    StreamResource.ReadTimeout = to;
                }

                Log.Debug(string.Format("Read [timeout={0}] : {1}", timeout, BitConverter.ToString(buffer).Replace('-', ' ')));

                return res;
            }
            catch(Exception)
            {
                IsStarted = Connection.Connected;
                if (!IsStarted)
                {
                    if (Disconnected != null)
                        Disconnected(this, this);
                    if (IsStartedChanged != null)
                        IsStartedChanged(this);
                }
                throw;
            }
        }

        /// <summary>
        /// StreamResource.ReadTimeout is set to timeout around the delegated read, which also
        /// receives timeout, and the old value is restored afterwards.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count, int timeout)
        {
            try
            {
                var to = StreamResource.ReadTimeout;
                StreamResource.ReadTimeout = timeout;

                try
                {
                    return StreamResource.Read(buffer, offset, count, timeout);
                }
                finally
                {
                    StreamResource.ReadTimeout = to;
                }
            }
            catch(Exception)
            {
                IsStarted = Connection.Connected;
                if (!IsStarted)
                {
                    if (Disconnected != null)
                        Disconnected(this, this);
                    if (IsStartedChanged != null)
                        IsStartedChanged(this);
                }
                throw;
            }
        }

        /// <summary>
        /// Only errors raised while starting the read are caught here. Errors from the operation
        /// itself surface in EndRead.
        /// </summary>
        public IAsyncResult BeginRead(byte[] buffer, System.AsyncCallback callback, object state)
        {
            try
            {
                return StreamResource.BeginRead(buffer, callback, state);
            }
            catch(Exception)
            {
                IsStarted = Connection.Connected;
                if (!IsStarted)
                {
                    if (Disconnected != null)
                        Disconnected(this, this);
                    if (IsStartedChanged != null)
                        IsStartedChanged(this);
                }
                throw;
            }

        }

        public IAsyncResult BeginRead(byte[] buffer, int offset, int size, System.AsyncCallback callback, object state)
        {
            try
            {
                return StreamResource.BeginRead(buffer, offset, size, callback, state);
            }
            catch(Exception)
            { 
                IsStarted = Connection.Connected;
                if (!IsStarted)
                {
                    if (Disconnected != null)
                        Disconnected(this, this);
                    if (IsStartedChanged != null)
                        IsStartedChanged(this);
                }
                throw; 
            }
        }

        /// <summary>
        /// An asynchronous read that failed throws here, so the connection check runs when the
        /// result is collected.
        /// </summary>
        public int EndRead(IAsyncResult asyncResult)
        {
            try
            {
                return StreamResource.EndRead(asyncResult);
            }
            catch(Exception)
            {
                IsStarted = Connection.Connected;
                if (!IsStarted)
                {
                    if (Disconnected != null)
                        Disconnected(this, this);
                    if (IsStartedChanged != null)
                        IsStartedChanged(this);
                }
                throw;
            }
        }

        /// <summary>
        /// The buffer is logged only after StreamResource.Write returns, so a failed write is not
        /// logged.
        /// </summary>
        public int Write(byte[] buffer)
        {
            try
            {
                var res = StreamResource.Write(buffer);
                Log.Debug(string.Format("Write : {0}", BitConverter.ToString(buffer).Replace('-', ' ')));
                return res;
            }
            catch(Exception)
            { 
                IsStarted = Connection.Connected;
                if (!IsStarted)
                {
                    if (Disconnected != null)
                        Disconnected(this, this);
                    if (IsStartedChanged != null)
                        IsStartedChanged(this);
                }
                throw;
            }
        }
        /// <summary>
        /// Same as Write(byte[]), but the timeout is passed on to StreamResource.
        /// </summary>
        public int Write(byte[] buffer, int timeout)
        {
            try
            {
                var res = StreamResource.Write(buffer, timeout);
                Log.Debug(string.Format("Write : {0}", BitConverter.ToString(buffer).Replace('-', ' ')));
                return res;
            }
            catch(Exception)
            { 
                IsStarted = Connection.Connected;
                if (!IsStarted)
                {
                    if (Disconnected != null)
                        Disconnected(this, this);
                    if (IsStartedChanged != null)
                        IsStartedChanged(this);
                }
                throw;
            }
        }

        /// <summary>
        /// Only errors raised while starting the write are caught here. Failures of the write
        /// itself appear in EndWrite.
        /// </summary>
        public IAsyncResult BeginWrite(byte[] buffer, System.AsyncCallback callback, object state)
        {
            try
            {
                return StreamResource.BeginWrite(buffer, callback, state);
            }
            catch(Exception)
            { 
                IsStarted = Connection.Connected;
                if (!IsStarted)
                {
                    if (Disconnected != null)
                        Disconnected(this, this);
                    if (IsStartedChanged != null)
                        IsStartedChanged(this);
                }
                throw;
            }
        }

        public IAsyncResult BeginWrite(byte[] buffer, int offset, int size, System.AsyncCallback callback, object state)
        {
            try
            {
                return StreamResource.BeginWrite(buffer, offset, size, callback, state);
            }
            catch(Exception)
            {
                IsStarted = Connection.Connected;
                if (!IsStarted)
                {
                    if (Disconnected != null)
                        Disconnected(this, this);
                    if (IsStartedChanged != null)
                        IsStartedChanged(this);
                }
                throw;
            }
        }
        
        /// <summary>
        /// The return value comes from StreamResource.EndWrite unchanged.
        /// </summary>
        public int EndWrite(IAsyncResult asyncResult)
        {
            try
            {
                return StreamResource.EndWrite(asyncResult);
            }
            catch(Exception)
            { 
                IsStarted = Connection.Connected;
                if (!IsStarted)
                {
                    if (Disconnected != null)
                        Disconnected(this, this);
                    if (IsStartedChanged != null)
                        IsStartedChanged(this);
                }
                throw; 
            }
        }

        /// <summary>
        /// Errors from Stop are ignored. Errors from Start, including the "already started" and
        /// "server unavailable" exceptions, reach the caller.
        /// </summary>
        public void Restart()
        {
            try
            {
                Stop();
            }
            catch(Exception) { }
            Start();
        }

        /// <summary>
        /// Uses IP and Port, which each Start reloads from the stored settings.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} {1} {2}", Type, IP, Port);
        }
    }
}

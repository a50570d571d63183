/*
 * Wraps a TcpClient so it serves both as a connection that can be started, stopped and restarted
 * and as the stream resource used for I/O. Reads and writes go through a TCPStreamResource built
 * on the same socket. Connection and StreamResource are shared state that Stop and a failed Start
 * replace together, so each later Start works on a fresh socket. Every I/O call passes through Io,
 * which resyncs IsStarted with the socket before rethrowing.
 */
using System;
using System.ComponentModel;
using System.Net.Sockets;
using IxriRo.Domain;
using TordeMex;

namespace IxriRo.TCP.Client
{
    /// <summary>
    /// TCP-подключение клиента к серверу. Конструктор не подключается: Start ждет соединения не
    /// дольше 3 секунд и выбрасывает исключение, если сервер недоступен. Stop закрывает сокет и
    /// готовит новый для следующего Start.
    /// </summary>
    public class TCPClient : IStreamResource, IConnection
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public ConnectionTypes Type { get; } = ConnectionTypes.TCPClient;

        public object Address => $"{IP}:{Port}";

        private bool _isStarted;
        public bool IsStarted
        {
            // True only while the stored flag is set and the socket reports Connected. If the link
            // drops, this reads false without raising PropertyChanged; the event fires only when
            // the setter changes the flag, for example from Io.
            get => _isStarted && Connection.Connected;
            private set
            {
                if (_isStarted != value)
                {
                    _isStarted = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsStarted)));
                }
            }
        }

        public int Available => StreamResource.Available;

        /// <summary>
        /// These settings apply to the current socket only, in milliseconds. Stop or a failed Start
        /// builds a new socket with default values, so anything set earlier must be set again.
        /// </summary>
        public int ReadTimeout
        {
            get => StreamResource.ReadTimeout;
            set => StreamResource.ReadTimeout = value;
        }

        public int WriteTimeout
        {
            get => StreamResource.WriteTimeout;
            set => StreamResource.WriteTimeout = value;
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

        private string IP { get; }
        private int Port { get; }
        private TcpClient Connection { get; set; }
        private TCPStreamResource StreamResource { get; set; }

        public TCPClient(string ip, int port)
        {
            IP = ip;
            Port = port;
            // Сокет и ресурс стриминга создаются и заменяются вместе
            Connection = new TcpClient();
            StreamResource = new TCPStreamResource(Connection.Client);
        }

        public void Start()
        {
            // After Stop the new socket is unconnected, so Start can proceed again.
            if (Connection.Connected)
                throw new Exception("Уже запущено");

            try
            {
                IAsyncResult result = Connection.BeginConnect(IP, Port, null, null);
                // WaitOne returns false if the connect has not completed within 3 seconds. The
                // TimeoutException raised here is caught below, so callers only ever see the
                // general Exception that names the server.
                if (!result.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(3)))
                {
                    Connection.Close();
                    throw new TimeoutException();
                }
                // A refused or failed connect throws here and goes through the same catch.
                Connection.EndConnect(result);
            }
            catch (Exception)
            {
                // Закрытый сокет заменяется, чтобы Start можно было повторить
                Connection = new TcpClient();
                StreamResource = new TCPStreamResource(Connection.Client);
                throw new Exception($"Ошибка при запуске подключения. Сервер {IP}:{Port} недоступен.");
            }

            // Set only after EndConnect succeeds, so PropertyChanged reports true only for an
            // established connection.
            IsStarted = true;
        }

        public void Stop()
        {
            // TCPStreamResource.Stop ignores its own errors, so the replacement below always
            // happens.
            StreamResource.Stop();
            Connection = new TcpClient();
            StreamResource = new TCPStreamResource(Connection.Client);
            IsStarted = false;
        }

        public void Restart()
        {
            try
            {
                // Errors from Stop are swallowed so that Start is always tried; a failing Start
                // still throws to the caller.
                Stop();
            }
            catch (Exception) { }
            Start();
        }

        /// <summary>
        /// The parameters are ignored; returning the client itself keeps every call routed through
        /// Io.
        /// </summary>
        public IStreamResource GetStreamResource(params object[] parameters) => this;

        /// <summary>
        /// Операции ввода-вывода передаются сокету; при ошибке состояние обновляется по сокету, а
        /// исключение пробрасывается дальше.
        /// </summary>
        private T Io<T>(Func<T> op)
        {
            try
            {
                return op();
            }
            catch (Exception)
            {
                // This raises PropertyChanged(false) only if the flag was true and the socket now
                // reports disconnected.
                IsStarted = Connection.Connected;
                throw;
            }
        }

        /// <summary>
        /// Each call uses whichever StreamResource is current, so a call made after Stop reaches
        /// the new, unconnected socket.
        /// </summary>
        public int Read(byte[] buffer) => Io(() => StreamResource.Read(buffer));
        public int Read(byte[] buffer, int timeout) => Io(() => StreamResource.Read(buffer, timeout));
        public int Read(byte[] buffer, int count, int timeout) => Io(() => StreamResource.Read(buffer, count, timeout));
        public int Read(byte[] buffer, int offset, int count, int timeout) => Io(() => StreamResource.Read(buffer, offset, count, timeout));
        public IAsyncResult BeginRead(byte[] buffer, AsyncCallback callback, object state) => Io(() => StreamResource.BeginRead(buffer, callback, state));
        public IAsyncResult BeginRead(byte[] buffer, int offset, int size, AsyncCallback callback, object state) => Io(() => StreamResource.BeginRead(buffer, offset, size, callback, state));
        public int EndRead(IAsyncResult asyncResult) => Io(() => StreamResource.EndRead(asyncResult));
        public int Write(byte[] buffer) => Io(() => StreamResource.Write(buffer));
        public int Write(byte[] buffer, int timeout) => Io(() => StreamResource.Write(buffer, timeout));
        public IAsyncResult BeginWrite(byte[] buffer, AsyncCallback callback, object state) => Io(() => StreamResource.BeginWrite(buffer, callback, state));
        public IAsyncResult BeginWrite(byte[] buffer, int offset, int size, AsyncCallback callback, object state) => Io(() => StreamResource.BeginWrite(buffer, offset, size, callback, state));
        public int EndWrite(IAsyncResult asyncResult) => Io(() => StreamResource.EndWrite(asyncResult));

        public override string ToString() => $"{Type} {IP} {Port}";
    }
}

/*
 * Accepts TCP clients on one port on all interfaces, wraps each accepted socket in a
 * TCPStreamResource and passes it to the protocol factory's Auth, keeping each resulting protocol
 * in Clients. Start binds the listener and queues one asynchronous accept, and each accept
 * callback queues the next one before it authenticates its socket. The lock and the Stopping flag
 * keep Stop, DeleteClient and the callbacks from racing on the client list. IsStartedChanged is
 * raised after each Start or Stop that returns normally, even when nothing changed.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using TordeMex;
using EldeRix.DataBase;
using EldeRix.Domain;
using EldeRix.Log;
using EldeRix.Protocols;

namespace EldeRix.TCP.Server
{
    internal class TCPServer : ITCPServer
    {
        public event Action<IConnection> IsStartedChanged;
        /// <summary>
        /// Every change to this list is made under _lockObject because accept callbacks add to it
        /// on other threads.
        /// </summary>
        public ObservableCollection<IProtocol> Clients { get; }
        public string Address { get; private set; }

        public ConnectionTypes Type { get; }

        public bool IsStarted { get; private set; }

        public IProtocolFactory ProtocolFactory { get; }

        public bool IsUsed { get; set; }
        public string Description { get; set; }

        public uint ID { get; }

        public int Port { get; private set; }

        public TcpListener Listener { get; private set; }

        /// <summary>
        /// Set by Stop before the clients and the listener are torn down; accept errors seen while
        /// it is true are neither logged nor acted on.
        /// </summary>
        private bool Stopping { get; set; }

        private ILogger Log { get; }
        private readonly object _lockObject = new object();

        public TCPServer(uint id, IProtocolFactory protocolFactory, int port, string description, bool used)
        {
            // ID 0 is only the configurator server (StartConfigServer); the factories check this type.
            Type = id == 0 ? ConnectionTypes.Configurator : ConnectionTypes.TCPServer;
            Log = Logger.GetLogger(Logger.LoggerTypes.File, this, $"{description} {Type} {protocolFactory.Type} {port}");
            if (id == 0)
                Log.DebugEnable = false;
            Description = description;
            ID = id;
            Port = port;
            Address = $"0.0.0.0:{Port}";
            Clients = new ObservableCollection<IProtocol>();
            ProtocolFactory = protocolFactory;
            IsUsed = used;
        }

        ~TCPServer()
        {
            Stop();
        }

        public void Start()
        {
            // A second Start only re-announces the current state to subscribers; the listener is
            // not recreated.
            if (IsStarted)
            {
                IsStartedChanged?.Invoke(this);
                return;
            }

            // Servers other than the configurator reload port, use flag and description from the
            // stored connection settings on every start, replacing the constructor values; a
            // missing entry, or settings of another type, throws NotSupportedException.
            if (ID != 0)
            {
                var cinfo = DBResource.Instance.GetConnectionInfo(ID);
                if (cinfo == null)
                    throw new NotSupportedException("Неподдерживаемая конфигурация");
                if (!(cinfo.Settings?.ConnectionSetting is TCPServerConnectionSetting settings))
                    throw new NotSupportedException("Неподдерживаемая конфигурация");

                Port = settings.Port;
                IsUsed = settings.IsUsed;
                Description = settings.Description;
                Address = $"0.0.0.0:{Port}";
            }

            Stopping = false;
            Listener = new TcpListener(IPAddress.Any, Port);
            try
            {
                // Backlog of 100 pending connections. If the port is already taken, the error is
                // logged and rethrown here, no accept is queued, and IsStarted stays false.
                Listener.Start(100);
            }
            catch (Exception ex)
            {
                Log.WriteLine("Ошибка при запуске сервера. Возможно данный порт уже занят. " + ex.Message);
                throw;
            }

            BeginAcceptSocket(AcceptClientCallback);

            Log.WriteLine($"Сервер запущен Port={Port} Type={ProtocolFactory.Type}");
            IsStarted = true;
            IsStartedChanged?.Invoke(this);
        }

        private void BeginAcceptSocket(AsyncCallback callback)
        {
            try
            {
                Listener.BeginAcceptSocket(callback, null);
            }
            catch (Exception ex)
            {
                // A failure to queue the next accept shuts the server down through Stop, unless a
                // stop is already under way.
                if (Stopping) return;
                Log.WriteLine(ex.Message);
                Stop();
            }
        }

        public void Stop()
        {
            if (!IsStarted)
            {
                IsStartedChanged?.Invoke(this);
                return;
            }

            Stopping = true;
            Log.WriteLine($"Начало остановки сервера Port={Port} Type={ProtocolFactory.Type}");

            // The list is taken and cleared under the lock, then every client is closed.
            IProtocol[] clients;
            lock (_lockObject)
            {
                clients = Clients.ToArray();
                Clients.Clear();
            }
            for (int i = 0; i < clients.Length; i++)
            {
                clients[i].Close();
            }
            // Stopping the listener makes the pending accept complete with an error, which
            // AcceptClientCallback ignores because Stopping is already true.
            try
            {
                Listener.Stop();
            }
            catch (Exception)
            {
            }

            Log.WriteLine($"Сервер остановлен Port={Port} Type={ProtocolFactory.Type}");
            IsStarted = false;
            IsStartedChanged?.Invoke(this);
            Log.Save();
        }

        private void AcceptClientCallback(IAsyncResult result)
        {
            Socket socket = null;
            try
            {
                socket = Listener.EndAcceptSocket(result);
            }
            catch (Exception ex)
            {
                if (Stopping)
                {
                    return;
                }

                Log.WriteLine(ex.Message);
            }

            // The next accept is queued before authentication, so a slow sign-in does not hold up
            // other clients; it is also reached after a logged accept error, with socket still
            // null.
            BeginAcceptSocket(AcceptClientCallback);

            if (socket == null) return;

            try
            {
                // If Auth or adding the client throws, the socket is closed and no client is
                // added.
                var prot = ProtocolFactory.Auth(this, new TCPStreamResource(ID, socket));
                lock (_lockObject)
                {
                    // A client whose sign-in ends after Stop took the list is closed, not added.
                    if (Stopping)
                    {
                        prot.Close();
                        return;
                    }
                    Clients.Add(prot);
                }
                Log.WriteLine($"Клиент подключен {socket.RemoteEndPoint}");
            }
            catch (Exception ex)
            {
                Log.WriteLine($"Ошибка при подключении клента. {ex}");
                CloseSocket(socket);
            }
        }

        private void CloseSocket(Socket socket)
        {
            try
            {
                socket.Disconnect(false);
            }
            catch (Exception)
            {
            }

            try
            {
                socket.Close(2000);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Interface == compares references, so only that exact protocol object is removed; returns
        /// false when it is not in the list.
        /// </summary>
        public bool DeleteClient(IProtocol device)
        {
            lock (_lockObject)
            {
                var client = Clients.FirstOrDefault(prot => prot == device);
                if (client == null) return false;
                return Clients.Remove(client);
            }
        }

        public IStreamResource GetStreamResource(params object[] parameters)
        {
            return null;
        }
    }
}

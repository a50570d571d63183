/*
 * Hosts a Windows service that builds connections and their protocols from database rows, then
 * links each device to the protocols of the connections it relays to. OnStart registers the
 * database resource, starts the configuration TCP server and arms a one-shot timer. Each timer
 * callback checks the database, runs Init once it is reachable, and re-arms itself. Losing the
 * database, or a failed Init, stops and clears the shared connection, device and transmitter
 * collections so that a later successful check rebuilds them. OnStop unhooks the settings event,
 * disposes the timer and stops everything.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using EldeRix.Log;
using EldeRix.Domain;
using EldeRix.Domain.Connections;
using EldeRix.Domain.Devices;
using EldeRix.Domain.Transmitters;
using EldeRix.TCP.Client;
using EldeRix.TCP.Server;
using EldeRix.TCP.Web;
using EldeRix.Serial.CSD;
using EldeRix.Serial;
using EldeRix.Protocols;
using EldeRix.Protocols.Macroscop;
using EldeRix.Protocols.ServerConfigurator;
using EldeRix.Protocols.IGuard;
using EldeRix.DataBase;
using EldeRix.Protocols.Surgard;
using System.Threading.Tasks;
using System.Threading;
using System.Linq;
using System.Collections.Generic;
using TordeMex;
using EldeRix.DataBase.Data;

namespace EldeRix
{
    /// <summary>
    /// Connections is one shared instance: Init fills it, the failure paths and OnStop clear it,
    /// and the configurator factory receives the same object.
    /// </summary>
    internal class EldeRixService : ServiceBase
    {
        /// <summary>
        /// The values match the Win32 SERVICE_* state codes that SetServiceStatus expects, from
        /// SERVICE_STOPPED = 1 to SERVICE_PAUSED = 7.
        /// </summary>
        public enum ServiceState
        {
            ServiceStopped = 1,
            ServiceStartPending = 2,
            ServiceStopPending = 3,
            ServiceRunning = 4,
            ServiceContinuePending = 5,
            ServicePausePending = 6,
            ServicePaused = 7
        }

        /// <summary>
        /// SERVICE_STATUS as SetServiceStatus reads it: seven 32-bit fields (DWORD).
        /// </summary>
        public struct ServiceStatus
        {
            public int dwServiceType;
            public ServiceState dwCurrentState;
            public int dwControlsAccepted;
            public int dwWin32ExitCode;
            public int dwServiceSpecificExitCode;
            public int dwCheckPoint;
            public int dwWaitHint;
        }

        /// <summary>
        /// Reports a state to the service control manager for the handle taken from
        /// ServiceBase.ServiceHandle.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "SetServiceStatus", SetLastError = true)]
        private static extern bool SetServiceStatus(IntPtr handle, ref ServiceStatus serviceStatus);

        private ILogger Log { get; set; }
        private ConnectionsCollection Connections { get; }
        /// <summary>
        /// Only dwCurrentState is ever assigned in this class, so each report sends zero for the
        /// type, accepted controls, exit codes, check point and wait hint.
        /// </summary>
        private ServiceStatus serviceStatus;
        private TCPServer ConfiguratorServer { get; set; }

        /// <summary>
        /// Null until OnStart creates it, which is why the settings handler and OnStop reach it
        /// through the null-conditional operator.
        /// </summary>
        private Timer CheckDBTimer { get; set; }
        /// <summary>
        /// Set to true only as the last step of Init and cleared only on database loss. It decides
        /// both whether a successful check runs Init and whether a settings change swaps the
        /// database resource.
        /// </summary>
        private bool Initialized { get; set; }
        /// <summary>
        /// Init replaces this list on each run, so the failure path in the callback waits only for
        /// that run's start tasks.
        /// </summary>
        private List<Task> StartTasks { get; set; } = new List<Task>();
        /// <summary>
        /// Every CheckDBTimer_Callback body runs under this lock, so Init and both teardown paths
        /// never run concurrently with each other.
        /// </summary>
        private readonly object _checkDBLock = new object();

        public EldeRixService()
        {
            // Raises the ServicePointManager limit on concurrent HTTP connections per host well
            // above its small default. The limit applies to service points created after this
            // line, which is why it is set before any connection exists.
            System.Net.ServicePointManager.DefaultConnectionLimit = 3000;
            InitializeComponent();
            Connections = new ConnectionsCollection();
            this.serviceStatus = new ServiceStatus();
            // typeof(Program) is a Type object, neither a protocol nor a connection, so Logger
            // places the file directly in the day folder as main.log.
            Log = Logger.GetLogger(Logger.LoggerTypes.File, typeof(Program), "main");
        }

        /// <summary>
        /// Calls to this method are removed from builds without DEBUG; in a debug build it runs the
        /// same OnStart path with null arguments outside the service control manager.
        /// </summary>
        [Conditional("DEBUG")]
        public void Start()
        {
            this.OnStart(null);
        }

        protected override void OnStart(string[] args)
        {
            // OnStop removes this same handler, so a stop followed by a start does not subscribe
            // it twice.
            AppSettings.Instance.SettingsChanged += Instance_SettingsChanged;

            Log.WriteLine("-------------------");
            Log.WriteLine("Запуск приложения");
            Log.WriteLine("-------------------");

            string host = AppSettings.Instance.DBHost;
            string port = AppSettings.Instance.DBPort;
            string password = AppSettings.Instance.DBPassword;
            string login = AppSettings.Instance.DBLogin;
            string name = AppSettings.Instance.DBName;

            Log.WriteLine($"Инициализация подключения к БД Адрес = {host}:{port}, Логин = {login}, Название БД = {name}");
            // The resource is set before the timer exists, so the first check 10 ms later already
            // runs against it.
            DBResource.SetResource(new MySqlDbResource(host, port, login, password, name));

            // An infinite period makes it one-shot; each callback re-arms it with Change, so
            // checks never overlap. The first check runs 10 ms after start.
            CheckDBTimer = new Timer(CheckDBTimer_Callback, null, 10, Timeout.Infinite);

            // StartConfigServer rethrows its failure, so OnStart then ends without reporting
            // Running while the database timer is already armed.
            StartConfigServer();

            // Set only after the timer and the configurator server are up.
            serviceStatus.dwCurrentState = ServiceState.ServiceRunning;
            SetServiceStatus(this.ServiceHandle, ref serviceStatus);
        }

        /// <summary>
        /// Runs on every settings change and pushes DebugMode to all registered loggers. New
        /// database settings only take effect here while the service is not initialized; once Init
        /// has succeeded, the existing resource stays in use until a failed check clears
        /// Initialized.
        /// </summary>
        private void Instance_SettingsChanged()
        {
            Logger.SetDebugEnable(AppSettings.Instance.DebugMode);
            if (!Initialized)
            {
                DBResource.SetResource(new MySqlDbResource(AppSettings.Instance.DBHost, AppSettings.Instance.DBPort, AppSettings.Instance.DBLogin, AppSettings.Instance.DBPassword, AppSettings.Instance.DBName));
                // The timer runs the check at once; checks never overlap (see CheckDBTimer_Callback).
                CheckDBTimer?.Change(0, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Does nothing unless DBConnected is true, which the callback sets just before calling. It
        /// builds connections, then transmitters, then devices. This order is required because a
        /// device looks up its transmitter in TransmittersCollection and its listeners in
        /// Connections. Initialized is set only after all three steps, so an exception at any point
        /// leaves it false and the caller tears down whatever was added.
        /// </summary>
        private void Init()
        {
            if (AppSettings.Instance.DBConnected)
            {
                Log.WriteLine("Чтение всех подключений из БД");

                if (AppSettings.Instance.DBConnected)
                {
                    var r = DBResource.Instance.GetConnections();

                    // The per-connection task lambda below uses currentConnection and
                    // currentProtocol, which are declared inside the loop body, so each task sees
                    // its own row's objects.
                    StartTasks = new List<Task>();
                    // When r is null, i < r?.Length compares against a null int and is false, so
                    // the loop is skipped.
                    for (int i = 0; i < r?.Length; i++)
                    {
                        // A null result means the row's type, protocol or settings are not
                        // supported; that row is skipped.
                        ConnectionInfo info = CreateConnection(r[i], Log);
                        IConnection currentConnection = info?.Connection;
                        var currentProtocol = info?.Protocol;
                        if (currentConnection != null)
                        {
                            try
                            {
                                // The connection is added even when IsUsed is false, so a disabled
                                // connection is still listed and can be a relay target, but it is
                                // not started.
                                Connections.Add(info);
                                if (!currentConnection.IsUsed)
                                    continue;
                            }
                            catch (Exception ex)
                            {
                                // If Add or IsUsed throws, the error is logged and the connection
                                // is not started.
                                Log.WriteLine($"Ошибка при запуске подключения. {ex}");
                                continue;
                            }
                            // Each connection starts on its own task so one slow start does not
                            // hold up the rest; the tasks are awaited only when Init fails, so
                            // "Сервер запущен" can be logged before they finish.
                            StartTasks.Add(Task.Factory.StartNew(() =>
                            {
                                try
                                {
                                    Log.Debug($"Запуск подключения");
                                    try
                                    {
                                        // Exceptions from Start are swallowed so that StartReceive
                                        // still runs; the next log line reports the outcome
                                        // through IsStarted instead.
                                        currentConnection.Start();
                                    }
                                    catch (Exception) { }
                                    // Only client, serial and web connections carry their own
                                    // protocol. Server-type connections (TCPServer, CSDReceiver)
                                    // have a null Protocol, and for them this call is skipped.
                                    currentProtocol?.StartReceive();
                                    Log.WriteLine(currentConnection.IsStarted ? $"Подключение успешно запущено." : $"Подключение не запущено.");
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteLine($"Ошибка при запуске подключения. {ex}");
                                }
                            }));
                        }
                    }
                    // Transmitters are registered before devices so that GetTransmitter below can
                    // find them.
                    var transmitters = DBResource.Instance.GetTransmitters();
                    if (transmitters != null)
                    {
                        for (int i = 0; i < transmitters.Length; i++)
                        {
                            // Only the ID is taken from each transmitter row.
                            Transmitter transmitter =
                                new Transmitter(transmitters[i].ID);
                            TransmittersCollection.Instance.Add(transmitter);
                        }
                    }

                    var rawDevices = DBResource.Instance.GetDevices();
                    if (rawDevices != null)
                    {
                        for (int i = 0; i < rawDevices.Length; i++)
                        {
                            var d = rawDevices[i];
                            Device device = new Device(d.ID, d.Number, d.Handled, TransmittersCollection.Instance.GetTransmitter(d.TransmitterID));
                            var retranslation = DBResource.Instance.GetRetranslationsConfig(device.ID);
                            // The IDs of the connections this device relays to; null when the
                            // device has no retranslation config.
                            uint[] retr = retranslation?.Select(info => info.ToDBConnection.ID).ToArray();
                            // Маршрут Macroscop (macroscop_translations) тоже делает свое подключение получателем
                            var macroscopRoute = DBResource.Instance.GetMacroscopTranslationConfig(device.ID);
                            // A ConnectionID of 0 means no route. Example: retr {3, 5} with route
                            // 7 becomes {3, 5, 7}; retr null with route 7 becomes {7}.
                            if (macroscopRoute != null && macroscopRoute.ConnectionID != 0)
                                retr = (retr ?? new uint[0]).Concat(new[] { macroscopRoute.ConnectionID }).ToArray();
                            // When both sources are empty, ReLoadListeners is not called and the
                            // device keeps its default listeners.
                            if (retr != null)
                            {
                                // Matching is by ID against the Connections built above, so a
                                // target whose row was skipped by CreateConnection simply has no
                                // listener.
                                device.ReLoadListeners(
                                    Connections.Where(c => retr.Contains(c.Connection.ID)).Select(c => c.Protocol));
                            }

                            DevicesCollection.Instance.Add(device);
                        }
                    }
                }

                // This is logged as soon as setup finishes, even if some connection start tasks
                // are still running or have failed.
                Log.WriteLine("Сервер запущен");
                Initialized = true;
            }
        }

        /// <summary>
        /// Any failure is logged and rethrown to OnStart.
        /// </summary>
        private void StartConfigServer()
        {
            //Запуск сервера конфигурации
            try
            {
                // The same constructor shape as in CreateConnection: ID 0, protocol factory, port,
                // description, and true for the IsUsed flag.
                ConfiguratorServer = new TCPServer(0, new ServerConfiguratorFactory(this.Connections), AppSettings.Instance.ConfigurationConnectionPort, "Configurator", true);
                ConfiguratorServer.Start();
            }
            catch (Exception ex)
            {
                Log.WriteLine($"Ошибка при запуске сервера конфигурации. {ex}");
                throw;
            }
        }

        /// <summary>
        /// Подключение и его протокол по записи БД; null - не поддерживается
        /// </summary>
        internal static ConnectionInfo CreateConnection(DBConnectionInfo row, ILogger Log)
        {
            // Supported pairs: TCPServer and CSDReceiver with IGuard, which use a factory per
            // client and no single protocol; TCPClient and COMClient with Surgard, which use a
            // protocol over the connection's stream; WebClient with Macroscop, only when
            // MacroscopEnabled is set.
            IConnection currentConnection = null;
            IProtocol currentProtocol = null;
            IProtocolFactory protocolFactory = null;
            switch (row.Type)
            {
                case ConnectionTypes.TCPServer:
                    {
                        if (row.Protocol == ProtocolTypes.IGuard)
                        {
                            if (row.Settings.ConnectionSetting is TCPServerConnectionSetting serverSetting)
                            {
                                protocolFactory = new IGuardProtocolFactory();
                                currentConnection = new TCPServer(row.ID, protocolFactory, serverSetting.Port, serverSetting.Description, serverSetting.IsUsed);
                                Log.Debug($"Добавление подключения ID={row.ID} Type={row.Type} Protocol={row.Protocol} Port={serverSetting.Port}");
                            }
                        }
                        else
                        {
                            Log.WriteLine($"Данный протокол не поддерживается во входящих подключениях {row.Protocol}");
                            // return null skips this row; a supported
                            // protocol with the wrong settings type falls through with
                            // no connection and is skipped silently.
                            return null;
                        }
                        break;
                    }
                case ConnectionTypes.TCPClient:
                    {
                        if (row.Protocol == ProtocolTypes.Surgard)
                        {
                            if (row.Settings.ConnectionSetting is TCPClientConnectionSetting clientSettings)
                            {
                                currentConnection = new TCPClient(row.ID, clientSettings.IP, clientSettings.Port, clientSettings.Description, clientSettings.IsUsed);
                                // The protocol wraps this connection's stream resource, so it
                                // reads and writes through this connection.
                                currentProtocol = new SurgardProtocol(currentConnection.GetStreamResource());
                                Log.Debug($"Добавление подключения ID={row.ID} Type={row.Type} Protocol={row.Protocol} Port={clientSettings.Port}");
                            }
                        }
                        else
                        {
                            Log.WriteLine($"Данный протокол не поддерживается в исходящих подключениях {row.Protocol}");
                            return null;
                        }
                        break;
                    }
                case ConnectionTypes.CSDReceiver:
                    {
                        if (row.Protocol == ProtocolTypes.IGuard)
                        {
                            if (row.Settings.ConnectionSetting is CSDServerConnectionSetting setting)
                            {
                                protocolFactory = new IGuardProtocolFactory();
                                currentConnection = new CSDServer(row.ID, protocolFactory, setting.Port, setting.Description, setting.IsUsed);
                                Log.Debug($"Добавление подключения ID={row.ID} Type={row.Type} Protocol={row.Protocol} Port={setting.Port}");
                            }
                        }
                        else
                        {
                            Log.WriteLine($"Данный протокол не поддерживается во входящих подключениях {row.Protocol}");
                            return null;
                        }
                        break;
                    }
                case ConnectionTypes.COMClient:
                    {
                        if (row.Protocol == ProtocolTypes.Surgard)
                        {
                            if (row.Settings.ConnectionSetting is SerialPortConnectionSetting serialPortSettings)
                            {
                                currentConnection = new SerialPortStreamResource(serialPortSettings.ComPortName, serialPortSettings.ComPortSpeed, row.ID, serialPortSettings.IsUsed, serialPortSettings.Description);
                                currentProtocol = new SurgardProtocol(currentConnection.GetStreamResource());
                                Log.Debug($"Добавление подключения ID={row.ID} Type={row.Type} Protocol={row.Protocol} Port={serialPortSettings.ComPortName}");
                            }
                        }
                        else
                        {
                            Log.WriteLine($"Данный протокол не поддерживается в исходящих подключениях {row.Protocol}");
                            return null;
                        }
                        break;
                    }
                case ConnectionTypes.WebClient:
                    {
                        // With MacroscopEnabled off, the row is rejected with the same "not
                        // supported" message as a wrong protocol.
                        if (row.Protocol == ProtocolTypes.Macroscop && AppSettings.Instance.MacroscopEnabled)
                        {
                            // The settings object is not type-checked here; only IsUsed and
                            // Description are read from it.
                            currentConnection = new WebClientStreamResource(row.ID, row.Settings.ConnectionSetting.IsUsed);
                            currentProtocol = new MacroscopProtocolV2(currentConnection.GetStreamResource());
                            Log.Debug($"Добавление подключения ID={row.ID} Type={row.Type} Protocol={row.Protocol}" +
                                $" Description={row.Settings.ConnectionSetting.Description}");
                        }
                        else
                        {
                            Log.WriteLine($"Данный протокол не поддерживается в исходящих подключениях {row.Protocol}");
                            return null;
                        }
                        break;
                    }
                default:
                    {
                        Log.WriteLine($"Данный тип подключения не поддерживается {row.Type}");
                        return null;
                    }
            }
            // This catches a supported protocol whose settings are of another type.
            if (currentConnection == null)
                return null;
            // Every path that creates a connection also sets either a protocol or a factory, so
            // the fallback to protocolFactory.Type always has a factory to read.
            return new ConnectionInfo(currentConnection, currentProtocol?.Type ?? protocolFactory.Type)
            {
                Protocol = currentProtocol
            };
        }

        /// <summary>
        /// Healthy: re-checks every 10 s. Init failure, database loss or a false result from
        /// CheckConnection: retries after 1 s.
        /// </summary>
        private void CheckDBTimer_Callback(object state)
        {
            // A settings change re-arms the timer while a check may be running; the next one waits for it.
            lock (_checkDBLock)
            try
            {
                // A false result only re-arms the timer for 1 s and leaves running connections
                // alone. Only an exception counts as database loss and triggers the teardown in
                // the catch below.
                if (DBResource.Instance.CheckConnection())
                {
                    // Set before Init because Init does nothing unless this flag is true.
                    AppSettings.Instance.DBConnected = true;
                    if (!Initialized)
                    {
                        try
                        {
                            // This runs under _checkDBLock, so a settings change that fires the
                            // timer cannot start a second Init in parallel.
                            this.Init();
                        }
                        catch (Exception e)
                        {
                            Log.WriteLine($"Ошибка при инициализации. \r\n{e}");
                            // What this Init added is stopped, once its starts have ended, and
                            // cleared as on database loss, and it is marked disconnected, so the
                            // retry a second later runs Init again from scratch.
                            Task.WaitAll(StartTasks.ToArray());
                            foreach (var connection in Connections)
                            {
                                try
                                {
                                    connection.Protocol?.Close();
                                    connection.Connection.Stop();
                                }
                                catch (Exception) { }
                            }
                            this.Connections.Clear();
                            DevicesCollection.Instance.Clear();
                            TransmittersCollection.Instance.Clear();
                            AppSettings.Instance.DBConnected = false;
                            // Returning here skips the 10 s re-arm below, so the retry stays at 1
                            // s.
                            CheckDBTimer.Change(1000, Timeout.Infinite);
                            return;
                        }
                    }
                    // Also reached right after a successful Init, so the first health re-check
                    // comes 10 s later.
                    CheckDBTimer.Change(10000, Timeout.Infinite);
                }
                else
                {
                    CheckDBTimer.Change(1000, Timeout.Infinite);
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine($"Нет связи с базой данных. {ex}");
                AppSettings.Instance.DBConnected = false;
                // Teardown happens only once per loss; repeated failures while uninitialized only
                // re-arm the timer.
                if (Initialized)
                {
                    // Cleared first, so the next successful check runs Init again on empty
                    // collections.
                    Initialized = false;
                    foreach (var connection in Connections)
                    {
                        try
                        {
                            connection.Protocol?.Close();
                            connection.Connection.Stop();
                        }
                        catch (Exception) { }
                    }
                    try
                    {
                        this.Connections.Clear();
                        DevicesCollection.Instance.Clear();
                        TransmittersCollection.Instance.Clear();
                    }
                    catch (Exception) { }
                }
                CheckDBTimer?.Change(1000, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Steps in order: unhook settings, dispose the timer, stop and clear connections, stop the
        /// configurator server, report Stopped, then flush and close the logs. Logging is shut down
        /// last so every message above still reaches the file.
        /// </summary>
        protected override void OnStop()
        {
            Log.WriteLine("Остановка сервера....");
            // No later check or settings change runs Init after the stop; OnStart subscribes and arms them again.
            AppSettings.Instance.SettingsChanged -= Instance_SettingsChanged;
            CheckDBTimer?.Dispose();
            foreach (var r in Connections)
            {
                try
                {
                    // As on database loss: the protocol is closed first, so its reopen thread ends and the process can exit.
                    r.Protocol?.Close();
                    r.Connection.Stop();
                }
                catch (Exception e)
                {
                    Log.WriteLine("Ошибка при остановке подключения. " + e);
                }
            }
            try
            {
                this.Connections.Clear();
            }
            catch (Exception) { }
            try
            {
                // A failure here is ignored so the stopped state is still reported.
                ConfiguratorServer.Stop();
            }
            catch (Exception) { }

            try
            {
                serviceStatus.dwCurrentState = ServiceState.ServiceStopped;
                SetServiceStatus(this.ServiceHandle, ref serviceStatus);
            }
            catch (Exception ex)
            {
                Log.WriteLine($"Ошиюка при изменении состояния службы. \r\n{ex}");
            }

            // Save flushes the main log; CloseAll then flushes and closes every registered logger,
            // including this one, and empties the registry.
            Log.Save();
            Logger.CloseAll();
        }

        #region Service1.Designer.cs

        private IContainer components = null;

        /// <summary>
        /// Disposes the designer container, if one was created, before the base ServiceBase
        /// cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        // Required method for Designer support - do not modify
        // the contents of this method with the code editor.
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "EldeRixService";
        }

        #endregion Service1.Designer.cs
    }
}

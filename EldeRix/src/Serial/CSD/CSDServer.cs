/*
 * Runs a call server over one GSM modem with one current call. Start reloads the port and flags
 * from the database when ID is non-zero, creates a CSDConnection and subscribes to its Ring and
 * Disconnected events. For each connected call, the first message is read from the modem and
 * passed to the protocol factory, which returns the Client protocol. When the modem reports the
 * end of the call, or when Stop runs, the current Client is closed and cleared.
 */
using System;
using System.IO;
using TordeMex;
using EldeRix.DataBase;
using EldeRix.Domain;
using EldeRix.Log;
using EldeRix.Protocols;

namespace EldeRix.Serial.CSD
{
    /// <summary>
    /// Прием CSD вызовов через GSM модем: каждый принятый вызов передается фабрике протокола.
    /// </summary>
    internal class CSDServer : IServer
    {
        public event Action<IConnection> IsStartedChanged;
        public ConnectionTypes Type => ConnectionTypes.CSDReceiver;
        public uint ID { get; }
        public string Address { get; private set; }
        public bool IsStarted { get; private set; }
        public bool IsUsed { get; set; }
        public string Description { get; set; }
        public IProtocolFactory ProtocolFactory { get; }

        /// <summary>
        /// Протокол текущего вызова.
        /// </summary>
        public IProtocol Client { get; private set; }

        private CSDConnection Modem { get; set; }
        private ILogger Log { get; }

        public CSDServer(uint id, IProtocolFactory factory, string port, string description, bool isUsed)
        {
            ID = id;
            ProtocolFactory = factory;
            Address = port;
            Description = description;
            IsUsed = isUsed;
            // The log name uses the constructor values and is not rebuilt when database settings
            // replace them.
            Log = Logger.GetLogger(Logger.LoggerTypes.File, this, $"{description} {Type} {factory.Type} {Path.GetFileName(port)}");
        }

        public void Start()
        {
            // A repeated Start only re-raises IsStartedChanged.
            if (IsStarted)
            {
                IsStartedChanged?.Invoke(this);
                return;
            }

            // Настройки из БД заменяют значения конструктора при каждом запуске.
            if (ID != 0)
            {
                var cinfo = DBResource.Instance.GetConnectionInfo(ID);
                // A missing record, or a setting of another type, stops the start with
                // NotSupportedException.
                if (!(cinfo?.Settings?.ConnectionSetting is CSDServerConnectionSetting settings))
                    throw new NotSupportedException("Неподдерживаемая конфигурация");
                Address = settings.Port;
                IsUsed = settings.IsUsed;
                Description = settings.Description;
            }

            Log.WriteLine($"Открытие порта модема {Address}");
            // Each Start creates a new modem connection that shares this server's log.
            Modem = new CSDConnection(ID, Address, Log);
            Modem.Ring += Modem_Ring;
            Modem.Disconnected += Modem_Disconnected;
            try
            {
                Modem.Start();
            }
            catch (Exception ex)
            {
                Log.WriteLine($"Ошибка при запуске модема {Address}. {ex.Message}");
                // Modem.Start has already stopped its port and reader before rethrowing, and
                // IsStarted stays false.
                throw;
            }

            Log.WriteLine($"Сервер запущен Port={Address} Type={ProtocolFactory.Type}");
            IsStarted = true;
            IsStartedChanged?.Invoke(this);
        }

        /// <summary>
        /// Вызов принят (CONNECT): первое сообщение передающего - авторизация.
        /// </summary>
        private void Modem_Ring()
        {
            var stream = new CSDStreamResource(ID, Modem);
            // Runs on the modem's answer task; it waits up to 15 s for the first message, or
            // returns 300 ms after data stops, and gets nothing early if the call drops.
            var authMsg = Modem.Read(15000);
            Log.WriteLine($"Вызов принят {Modem.CallerNumber}");
            try
            {
                Client = ProtocolFactory.Auth(authMsg, this, stream);
            }
            catch (Exception ex)
            {
                Log.WriteLine($"Ошибка при подключении клиента. {ex}");
                // A failed authorisation hangs up, which raises Disconnected and clears Client.
                Modem.Disconnect();
            }
        }

        private void Modem_Disconnected()
        {
            Log.WriteLine("Вызов завершен");
            var client = Client;
            // Client is cleared before Close, so it is already null while the protocol closes.
            Client = null;
            client?.Close();
        }

        public void Stop()
        {
            if (!IsStarted)
            {
                IsStartedChanged?.Invoke(this);
                return;
            }
            Log.WriteLine($"Начало остановки сервера Port={Address} Type={ProtocolFactory.Type}");
            var client = Client;
            Client = null;
            client?.Close();
            // Unsubscribing before Modem.Stop keeps the hang-up inside Stop from raising
            // Modem_Disconnected for the client already closed above.
            Modem.Ring -= Modem_Ring;
            Modem.Disconnected -= Modem_Disconnected;
            Modem.Stop();
            Log.WriteLine($"Сервер остановлен Port={Address} Type={ProtocolFactory.Type}");
            IsStarted = false;
            IsStartedChanged?.Invoke(this);
            Log.Save();
        }

        public bool DeleteClient(IProtocol client)
        {
            // Only the current client is removed; null or any other protocol returns false.
            if (client == null || Client != client)
                return false;
            Client = null;
            return true;
        }

        /// <summary>
        /// Null, как у TCPServer: поток у каждого вызова свой.
        /// </summary>
        public IStreamResource GetStreamResource(params object[] parameters)
        {
            return null;
        }
    }
}

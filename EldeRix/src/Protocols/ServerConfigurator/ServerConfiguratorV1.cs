/*
 * Runs one configurator client session over a stream. A background thread reads length-prefixed
 * JSON frames and passes each message to Handle. Handle lets only a server-info probe or sign-in
 * through before login, then dispatches requests and writes exactly one answer. Outgoing data goes
 * through WriteFrame under a lock, or through Push, which packs items into size-limited lists.
 * Broadcast fans items out to every session registered in the static Sessions list, which a
 * session joins on its initial load and leaves on Close. A single static timer, shared by all
 * sessions, watches connection state and database loss and broadcasts the changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using TordeMex;
using TordeMex.ConfigurationMessages;
using EldeRix.DataBase;
using EldeRix.DataBase.Data;
using EldeRix.Domain;
using EldeRix.Domain.Connections;
using EldeRix.Log;
using EldeRix.Protocols.ServerConfigurator.LocalMessages;
using Conn = TordeMex.ConfigurationMessages.Connections;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]

namespace EldeRix.Protocols.ServerConfigurator
{
    /// <summary>
    /// Сессия конфигуратора (клиент IxriRo) на сервере. Кадры клиента: ushort длина + UTF-8 JSON,
    /// кадры сервера: int длина + UTF-8 JSON. Запросы обрабатываются строго по очереди в потоке чтения,
    /// на каждый - ровно один Success/Error; изменения рассылаются всем вошедшим сессиям списками.
    /// </summary>
    internal partial class ServerConfiguratorV1 : IServerConfigurator
    {
        /// <summary>
        /// Без байтов от клиента дольше этого сессия закрывается (клиент шлет KeepAlive каждые 5 с тишины
        /// и отвечает Success на каждый список).
        /// </summary>
        internal static int IdleTimeout { get; set; } = 60000;

        /// <summary>
        /// Sessions that have requested the initial load. Broadcast reaches only these. Every
        /// access is under lock on the list itself.
        /// </summary>
        private static readonly List<ServerConfiguratorV1> Sessions = new List<ServerConfiguratorV1>();
        /// <summary>
        /// Incremented with Interlocked, so session ids are unique and start at 1.
        /// </summary>
        private static int _lastId;
        private static ILogger _log;
        /// <summary>
        /// Created on first use and shared by all sessions.
        /// </summary>
        private static ILogger Log => _log ?? (_log = Logger.GetLogger(Logger.LoggerTypes.File, typeof(ServerConfiguratorV1), "ServerConfigurator"));

        public event Action Disconnected;
        public uint ID { get; }
        public byte Version { get; } = 1;
        public ProtocolTypes Type { get; } = ProtocolTypes.ServerConfigurator;

        private IServer Server { get; }
        private ConnectionsCollection Connections { get; }
        private IStreamResource Stream { get; set; }
        private ChangesNotifier<uint> AlarmsDescNotifier { get; }
        private readonly object _writeLock = new object();
        /// <summary>
        /// Volatile so that the read thread, the timer and writers on other threads see a close
        /// without extra locking.
        /// </summary>
        private volatile bool _closed;

        /// <summary>
        /// Вошедший пользователь (null до успешного ClientInfo)
        /// </summary>
        internal DBUserInfo User { get; private set; }

        public ServerConfiguratorV1(IServer server, ConnectionsCollection connections, IStreamResource stream, ChangesNotifier<uint> alarmsDescNotifier)
        {
            // The id is assigned first because the thread name and the log lines use it.
            ID = (uint)Interlocked.Increment(ref _lastId);
            Server = server;
            Connections = connections;
            Stream = stream;
            AlarmsDescNotifier = alarmsDescNotifier;
            // Both socket buffers are set to the helper's size before the read thread starts.
            Stream.ReceiveBufferSize = ClientPcMessageHelper.TcpBufferSize;
            Stream.SendBufferSize = ClientPcMessageHelper.TcpBufferSize;
            if (AlarmsDescNotifier != null)
                AlarmsDescNotifier.Changed += AlarmsDescNotifier_Changed;
            // Every new session points the shared watcher at its own connections collection; the
            // timer itself is created only once.
            StartWatch(connections);
            // TCPServer не вызывает StartReceive, поэтому чтение запускается здесь
            new Thread(ReadLoop) { IsBackground = true, Name = $"Configurator {ID}" }.Start();
        }

        /// <summary>
        /// Intentionally empty, because the constructor has already started the read thread.
        /// </summary>
        public void StartReceive()
        {
        }

        public void Reconnect(IStreamResource resource)
        {
            // A session cannot be moved to another stream; the client must open a new session.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Тревоги и системные события объектов: переводятся в Events.Receive этой сессии.
        /// </summary>
        public void Send(IMessage data)
        {
            // Anything that does not convert to an alarm message is dropped, as is everything
            // before sign-in.
            var receive = ToReceive(data);
            if (receive != null && User != null)
                Push(receive);
        }

        public void Close()
        {
            // Makes repeated calls from the read thread, Broadcast or the host return at once
            // after the first.
            if (_closed) return;
            _closed = true;
            // Removed first, so later broadcasts no longer try to write to this session.
            lock (Sessions)
                Sessions.Remove(this);
            if (AlarmsDescNotifier != null)
                AlarmsDescNotifier.Changed -= AlarmsDescNotifier_Changed;
            try
            {
                // Stop and DeleteClient failures are swallowed so that Disconnected is still
                // raised.
                Stream.Stop();
            }
            catch (Exception) { }
            try
            {
                Server?.DeleteClient(this);
            }
            catch (Exception) { }
            Disconnected?.Invoke();
        }

        #region Чтение и запись кадров

        private void ReadLoop()
        {
            try
            {
                // Client frames start with a 2-byte length, read with BitConverter in machine byte
                // order, so a body is at most 65535 bytes.
                byte[] lenRaw = new byte[2];
                while (!_closed)
                {
                    if (!ReadExact(lenRaw, 2))
                        break;
                    int len = BitConverter.ToUInt16(lenRaw, 0);
                    byte[] body = new byte[len];
                    if (!ReadExact(body, len))
                        break;
                    // Неразбираемый кадр - поток испорчен, сессия закрывается
                    IClientPcMessage msg = Encoding.UTF8.GetString(body).DeserializeMessage();
                    // Only non-null messages reach Handle; a false result from Handle ends the
                    // loop and closes the session.
                    if (msg != null && !Handle(msg))
                        break;
                }
            }
            catch (Exception ex)
            {
                // Socket and disposed-stream errors are the normal end of a connection and are not
                // logged, nor is anything after Close.
                if (!_closed && !(ex is SocketException) && !(ex is ObjectDisposedException))
                    Log.WriteLine($"Сессия {ID}: ошибка чтения. {ex}");
            }
            // Reached on every exit path, so the session is always unregistered.
            Close();
        }

        private bool ReadExact(byte[] buffer, int count)
        {
            // Loops because Read may return fewer bytes than asked. A result of 0 or less ends the
            // session through ReadLoop.
            int total = 0;
            while (total < count)
            {
                int read = Stream.Read(buffer, total, count - total, IdleTimeout);
                if (read <= 0)
                    return false;
                total += read;
            }
            return true;
        }

        private void WriteFrame(IClientPcMessage msg)
        {
            byte[] data = Encoding.UTF8.GetBytes(msg.SerializeMessage());
            byte[] frame = new byte[data.Length + 4];
            // Server frames use a 4-byte int length, unlike the 2-byte length the client sends.
            Array.Copy(BitConverter.GetBytes(data.Length), frame, 4);
            Array.Copy(data, 0, frame, 4, data.Length);
            // Длина и тело одной записью: клиент читает 4 байта длины одним Receive
            lock (_writeLock)
            {
                // The closed check sits inside the lock, so no frame is written once Close has
                // been observed.
                if (_closed) return;
                Stream.Write(frame);
            }
        }

        /// <summary>
        /// Отправить элементы списками ClientPcMessagesList, каждый кадр не больше TcpBufferSendSize.
        /// </summary>
        private void Push(params IClientPcMessage[] items)
        {
            // Greedy packing: items go into the current list until the next one would push the
            // estimate past TcpBufferSendSize. With a limit of 1000 and items of 399 bytes each,
            // the estimate goes 64, 464, 864, and the third item would make 1264, so the first two
            // are sent in one frame.
            var chunk = new List<IClientPcMessage>();
            int size = 64;
            foreach (var item in items)
            {
                int s = Encoding.UTF8.GetByteCount(item.SerializeMessage()) + 1;
                // The Count check means an oversized item still goes out alone in its own frame.
                if (chunk.Count > 0 && size + s > ClientPcMessageHelper.TcpBufferSendSize)
                {
                    WriteFrame(new ClientPcMessagesList { Messages = chunk.ToArray() });
                    chunk.Clear();
                    size = 64;
                }
                chunk.Add(item);
                size += s;
            }
            // The last partial list is flushed here, so an empty items array sends nothing at all.
            if (chunk.Count > 0)
                WriteFrame(new ClientPcMessagesList { Messages = chunk.ToArray() });
        }

        /// <summary>
        /// Разослать элементы всем вошедшим сессиям (в том числе отправителю запроса).
        /// </summary>
        internal static void Broadcast(params IClientPcMessage[] items)
        {
            ServerConfiguratorV1[] sessions;
            // Copies the list under the lock and writes outside it, so a slow client does not
            // block other sessions' registration or Close.
            lock (Sessions)
                sessions = Sessions.ToArray();
            foreach (var s in sessions)
            {
                try
                {
                    s.Push(items);
                }
                catch (Exception ex)
                {
                    Log.WriteLine($"Сессия {s.ID}: ошибка отправки, закрытие. {ex.Message}");
                    // Close removes the failing session from Sessions, which is safe because the
                    // loop runs over the copy.
                    s.Close();
                }
            }
        }

        #endregion

        #region Разбор сообщений

        /// <returns>false - закрыть сессию</returns>
        private bool Handle(IClientPcMessage msg)
        {
            var type = msg.MsgType;
            // The server-info probe is answered even before sign-in. Before sign-in the session is
            // then closed, after it the session stays open.
            if (type == ClientPcMessageType.GetServerInfo)
            {
                WriteFrame(GetServerInfo());
                // Проба состояния до входа: клиент свои сокеты проб не закрывает
                return User != null;
            }
            // Sign-in is checked before the login gate, and a failed sign-in closes the session.
            if (type == ClientPcMessageType.AuthClientInfo)
                return SignIn((Auth.ClientInfo)msg);
            // Any other message before sign-in closes the session without an answer.
            if (User == null)
                return false;

            // Acknowledgements of pushed lists get no reply, which keeps the
            // one-answer-per-request rule.
            if (type == ClientPcMessageType.SuccessAnswer || type == ClientPcMessageType.ErrorAnswer)
                return true; // подтверждения клиента на присланные списки
            if (type == ClientPcMessageType.KeepAliveFromClient)
            {
                WriteFrame(new KeepAlive.FromServer());
                return true;
            }
            // The initial load answers with data lists only, not with Success.
            if (type == ClientPcMessageType.BeginInit)
            {
                SendInitialData();
                return true;
            }

            Action after = null;
            IClientPcMessage answer;
            try
            {
                // A thrown request is turned into an Error answer, and its after action is
                // discarded so no broadcast follows a failed request.
                answer = Request(msg, out after);
            }
            catch (Exception ex)
            {
                Log.WriteLine($"Сессия {ID}: ошибка запроса {type}. {ex}");
                answer = new Answers.Error { Description = ex.Message };
                after = null;
            }
            // The answer is written before after runs, so the requester gets Success before any
            // broadcast or bulk list.
            WriteFrame(answer);
            after?.Invoke();
            return true;
        }

        private static Answers.Error Error(string text) => new Answers.Error { Description = text };

        /// <summary>
        /// Выполнить запрос. after выполняется после отправки ответа (рассылки и длинные выдачи).
        /// </summary>
        private IClientPcMessage Request(IClientPcMessage msg, out Action after)
        {
            after = null;
            // Derived message types must come before their bases: Change is checked before Add for
            // objects, transmitters and alarm descriptions, because the Change message is also
            // accepted where an Add is expected.
            switch (msg)
            {
                case Objects.Change m: return ObjectChange(m, out after);
                case Objects.Add m: return ObjectAdd(m, out after);
                case Objects.Delete m: return ObjectDelete(m, out after);
                case Transmitters.Change m: return TransmitterChange(m, out after);
                case Transmitters.Add m: return TransmitterAdd(m, out after);
                case Transmitters.Delete m: return TransmitterDelete(m, out after);
                case Conn.Add m: return ConnectionAdd(m, out after);
                case Conn.Change m: return ConnectionChange(m, out after);
                case Conn.Delete m: return ConnectionDelete(m, out after);
                case Conn.Start m: return ConnectionStart(m.ID, out after);
                case Conn.Stop m: return ConnectionStop(m.ID, out after);
                case AlarmInfo.Change m: return AlarmInfoChange(m);
                case AlarmInfo.Add m: return AlarmInfoAdd(m);
                case AlarmInfo.Delete m: return AlarmInfoDelete(m);
                case Users.GetInfo _: return UsersGetInfo(out after);
                case Users.SetUserPassword m: return UserSetPassword(m);
                case Users.AddUser m: return UserAdd(m);
                case Users.ChangeUser m: return UserChange(m);
                case Users.DeleteUser m: return UserDelete(m);
                case Events.GetAlarmsArchive m: return AlarmsArchive(m, out after);
                default:
                    return Error($"Команда {msg.MsgType} не поддерживается");
            }
        }

        #endregion

        #region Вход и состояние сервера

        private static ServerInfoMessages.ServerInfo GetServerInfo()
        {
            string[] ports;
            try
            {
                // A failure to list serial ports is reported as no ports, not as an error.
                ports = System.IO.Ports.SerialPort.GetPortNames();
            }
            catch (Exception)
            {
                ports = new string[0];
            }
            return new ServerInfoMessages.ServerInfo
            {
                ServerVersion = Assembly.GetExecutingAssembly().GetName().Version,
                DBConnected = AppSettings.Instance.DBConnected,
                COMPorts = ports
            };
        }

        private bool SignIn(Auth.ClientInfo info)
        {
            DBUserInfo user = null;
            try
            {
                // The password is keyed by the server address the client says it used. Any failure
                // here, such as bad Base64 or a wrong key, ends as a refused sign-in.
                string pass = Decrypt(info.Password, AddressKey(info.Address));
                user = DBResource.Instance.AuthUser(new DBUserInfo(0, info.Login, PasswordHash(info.Login, pass), ""));
            }
            catch (Exception ex)
            {
                Log.WriteLine($"Сессия {ID}: ошибка входа {info.Login}. {ex.Message}");
            }
            // A refusal is written before returning false, so the client sees the answer before
            // the socket closes.
            if (user == null)
            {
                Log.WriteLine($"Сессия {ID}: отказ во входе {info.Login} ({Stream.Address})");
                WriteFrame(new Auth.AuthAnswer(false, "", false));
                return false;
            }
            User = user;
            Log.WriteLine($"Сессия {ID}: вход {info.Login} ({Stream.Address}), клиент {info.ClientVersion}");
            // The answer also tells the client its permissions and whether the Macroscop feature
            // is enabled.
            WriteFrame(new Auth.AuthAnswer(true, user.Permissions.ToString(), AppSettings.Instance.MacroscopEnabled));
            return true;
        }

        /// <summary>
        /// Пароль клиента: Base64(AES-CBC, ISO10126, ключ = IV = первые 16 байт key), текст в кодировке по умолчанию.
        /// </summary>
        internal static string Decrypt(string base64, byte[] key)
        {
            using (var aes = new RijndaelManaged { Padding = PaddingMode.ISO10126, Mode = CipherMode.CBC, BlockSize = 128 })
            {
                // The same 16 bytes serve as key and IV. Keys that are not 16 bytes long are not
                // accepted by AES at this size.
                aes.Key = aes.IV = key;
                byte[] cipher = Convert.FromBase64String(base64);
                return Encoding.Default.GetString(aes.CreateDecryptor().TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }

        /// <summary>
        /// Ключ пароля входа: первые 16 байт адреса сервера, записанного дважды ("ip:port" + "ip:port").
        /// </summary>
        internal static byte[] AddressKey(string address) => Encoding.Default.GetBytes(address + address).Take(16).ToArray();

        /// <summary>
        /// Ключ паролей AddUser/SetUserPassword: первые 16 байт SHA-256 логина.
        /// </summary>
        internal static byte[] LoginKey(string login)
        {
            // SHA-256 gives 32 bytes, and the first 16 become the 128-bit key.
            using (var sha = SHA256.Create())
                return sha.ComputeHash(Encoding.Default.GetBytes(login)).Take(16).ToArray();
        }

        /// <summary>
        /// Вид пароля в users.password: SHA-256 от UTF-8 строки "логин:пароль", 64 строчные hex-цифры
        /// (то же, что SHA2(CONCAT(login, ':', password), 256) в MySQL).
        /// </summary>
        internal static string PasswordHash(string login, string password)
        {
            // 32 hash bytes, each printed as two lowercase hex digits.
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(login + ":" + password)).Select(b => b.ToString("x2")));
        }

        #endregion

        #region Начальная загрузка

        /// <summary>
        /// Ответ на Initialize.Begin (без Success): группы, описания тревог, подключения, передатчики, объекты,
        /// последние тревоги и End внутри последнего списка (только он включает KeepAlive клиента).
        /// </summary>
        private void SendInitialData()
        {
            // Registers before the data is gathered, so any broadcast from this point on also
            // reaches this client.
            lock (Sessions)
                if (!Sessions.Contains(this))
                    Sessions.Add(this);
            var db = DBResource.Instance;
            var items = new List<IClientPcMessage>();
            var groups = new AlarmInfo.AlarmsGroups();
            foreach (var g in db.GetEventsGroups() ?? new DBEventGroup[0])
                groups.Groups.Add(new KeyValuePair<uint, string>(g.ID, g.Description));
            items.Add(groups);
            foreach (var d in db.GetEventsInfo() ?? new DBEventDescription[0])
                items.Add(AlarmInfoMessage(new AlarmInfo.Add(), d));
            // A connection that AddConnectionMessage cannot represent returns null and is left
            // out.
            foreach (var c in db.GetConnections() ?? new DBConnectionInfo[0])
            {
                var m = AddConnectionMessage(c);
                if (m != null) items.Add(m);
            }
            foreach (var t in db.GetTransmitters() ?? new DBTransmitter[0])
                items.Add(TransmitterMessage(new Transmitters.Add(), t));
            foreach (var o in db.GetDevices() ?? new DBObject[0])
                items.Add(ObjectMessage(new Objects.Add(), o));
            foreach (var e in db.GetEvents() ?? new DBEvent[0])
                items.Add(ReceiveMessage(new Events.Receive(), e));
            // End is the last item, so Push always places it inside the final list.
            items.Add(new Initialize.End());
            Push(items.ToArray());
        }

        #endregion

        #region Тревоги, результаты пересылки, потеря БД

        private static Events.Receive ToReceive(IMessage data)
        {
            if (data == null) return null;
            // Messages that are already in this protocol's alarm form are used directly, without
            // conversion.
            var local = data.ConcreteMessage as ServerConfigAlarmMessage;
            if (local == null)
            {
                // Conversion is requested by setting these on the incoming message itself.
                data.ToProtocol = ProtocolTypes.ServerConfigurator;
                data.NeedConvert = true;
                local = data.Convert()?.ConcreteMessage as ServerConfigAlarmMessage;
            }
            // Anything that cannot be converted yields null, which callers treat as nothing to
            // send.
            if (local == null) return null;
            return new Events.Receive
            {
                ID = local.ID,
                ObjectID = local.ObjectID,
                ObjectNum = local.ObjectNum,
                EventTime = local.EventTime,
                ReceiveTime = local.ReceiveTime,
                Code = local.Code,
                Attribute = local.Attribute,
                SectionNum = local.SectionNum,
                ZoneNumber = local.ZoneNumber
            };
        }

        /// <summary>
        /// Разослать принятую тревогу (или системное событие объекта) всем конфигураторам.
        /// </summary>
        internal static void SendToAll(IMessage data)
        {
            var receive = ToReceive(data);
            if (receive != null)
                Broadcast(receive);
        }

        /// <summary>
        /// Разослать результат пересылки события: Success - Sended, иначе ErrorSended.
        /// </summary>
        internal static void SendTranslatedToAll(TranslatedEventInfo info)
        {
            // ErrorSended is used through a Sended reference, so both kinds share the field
            // assignments below.
            Events.Sended m = info.TranslatedStatus == TranslatedMsgStatus.Success ? new Events.Sended() : new Events.ErrorSended();
            m.ID = info.EventID;
            m.SendedConnectionID = info.TranslatedConnectionID;
            m.SendedTime = info.TranslatedTime;
            m.Status = info.TranslatedStatus;
            Broadcast(m);
        }

        /// <summary>
        /// Разослать состояние передатчика (после подключения, отключения, нового сообщения...).
        /// </summary>
        internal static void TransmitterChangedToAll(uint transmitterId)
        {
            // Reads the stored state, so a transmitter that has already been deleted produces no
            // broadcast.
            var t = DBResource.Instance.GetTransmitterInfo(transmitterId);
            if (t != null)
                Broadcast(TransmitterMessage(new Transmitters.Change(), t));
        }

        private static Timer _watchTimer;
        private static ConnectionsCollection _watchedCollection;
        private static readonly HashSet<object> Watched = new HashSet<object>();
        private static bool _lastDBConnected;

        /// <summary>
        /// Раз в секунду: подписка на состояние новых подключений и рассылка ServerInfo(DBConnected = 0) при потере БД.
        /// </summary>
        private static void StartWatch(ConnectionsCollection connections)
        {
            // Only the first call creates the timer. Later sessions only replace the watched
            // collection.
            lock (Watched)
            {
                _watchedCollection = connections;
                // The first tick comes after 1 s and then every 1 s.
                if (_watchTimer == null)
                    _watchTimer = new Timer(WatchTimer_Callback, null, 1000, 1000);
            }
        }

        private static void WatchTimer_Callback(object state)
        {
            try
            {
                bool dbConnected = AppSettings.Instance.DBConnected;
                // The database loss is broadcast only on the transition. For readings true, true,
                // false, false, one ServerInfo goes out, at the third tick. The last state starts
                // as false, so nothing is sent until connected has been seen once.
                if (_lastDBConnected && !dbConnected)
                {
                    var info = GetServerInfo();
                    info.DBConnected = false;
                    Broadcast(info);
                }
                _lastDBConnected = dbConnected;
                // A snapshot of the current connections; with no collection set, nothing is
                // watched.
                var current = (_watchedCollection ?? Enumerable.Empty<ConnectionInfo>()).ToArray();
                // Убранные из коллекции (удаление, потеря БД) больше не рассылаются
                lock (Watched)
                    Watched.RemoveWhere(c => current.All(ci => ci.Connection != c));
                // Called every tick, but Watch subscribes only to connections it has not seen yet.
                foreach (var ci in current)
                    Watch(ci);
            }
            catch (Exception ex)
            {
                Log.WriteLine($"Ошибка наблюдения за подключениями. {ex.Message}");
            }
        }

        private static void Watch(ConnectionInfo ci)
        {
            lock (Watched)
            {
                // HashSet.Add returns false for a connection already watched, which stops handlers
                // from being added twice.
                if (!Watched.Add(ci.Connection))
                    return;
            }
            // Handlers are never detached. Instead, WatchedChanged ignores connections that are no
            // longer in the set.
            ci.Connection.IsStartedChanged += c => WatchedChanged(ci.Connection);
            if (ci.Protocol is Macroscop.IMacroscopProtocol macroscop)
                macroscop.SettingsChanged += p => WatchedChanged(ci.Connection);
        }

        /// <summary>
        /// Вызывается и из финализатора TCPServer, и при потере БД: исключения не выпускаются.
        /// </summary>
        private static void WatchedChanged(IConnection connection)
        {
            // Events from connections dropped from the set are ignored here.
            lock (Watched)
                if (!Watched.Contains(connection))
                    return;
            try
            {
                ConnectionChangedToAll(connection.ID);
            }
            catch (Exception ex)
            {
                Log.WriteLine($"Состояние подключения {connection.ID} не разослано. {ex.Message}");
            }
        }

        private static void Unwatch(ConnectionInfo ci)
        {
            // After removal, further state events from this connection are no longer broadcast.
            lock (Watched)
                Watched.Remove(ci.Connection);
        }

        #endregion
    }
}

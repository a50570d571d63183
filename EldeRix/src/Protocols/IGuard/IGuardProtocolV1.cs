/*
 * Serves one i-Guard V1 transmitter link. Auth parses the Init packet, checks number and password
 * in the database, builds the protocol and calls Connected, which answers Init and starts a
 * background read thread. ReadLoop cuts the byte stream into length-prefixed frames for Handle,
 * which answers alarms and keep-alives and records activity. When reading ends, Lost marks the
 * transmitter disconnected and may arm a one-shot timer whose callback sends system event 350 for
 * each device of the transmitter. State that must outlive a single connection (Link, IsConnected,
 * LostSent, LostTimer, ReconnectWait) sits on the shared Transmitter object and is changed under a
 * lock on it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Extensions.Convertings;
using TordeMex;
using EldeRix.DataBase;
using EldeRix.DataBase.Data;
using EldeRix.Domain;
using EldeRix.Domain.Devices;
using EldeRix.Domain.Transmitters;
using EldeRix.Exceptions;
using EldeRix.Log;
using EldeRix.Protocols.IGuard.Messages;
using EldeRix.Protocols.ServerConfigurator;
using EldeRix.Protocols.SystemMessages;

namespace EldeRix.Protocols.IGuard
{
    /// <summary>
    /// Протокол i-Guard V1: соединение одного передатчика (GPRS - TCP, CSD - звонок через модем).
    /// Данные пакета Init (после байта типа): [0] версия 0x01, [1-4] номер передатчика, [5-8] пароль (старшим байтом вперед),
    /// [9] версия ПО, [10] ревизия ПО (необязательны). InitAnswer: [0] 0x00 - принят, 0x01 - неверный номер или пароль
    /// (после него соединение закрывается). AlarmAnswer и KeepAliveAnswer без данных; счетчик ответа = счетчик запроса.
    /// </summary>
    public class IGuardProtocolV1 : IIGuardProtocol
    {
        /// <summary>
        /// One logger per transmitter ID, shared by all connections of that transmitter, so a
        /// reconnect keeps writing to the same log.
        /// </summary>
        private static readonly ConcurrentDictionary<uint, ILogger> Logs = new ConcurrentDictionary<uint, ILogger>();

        public byte Version { get; } = 1;
        public ProtocolTypes Type { get; } = ProtocolTypes.IGuard;

        /// <summary>
        /// Связь потеряна, ожидается переподключение передатчика (до отправки события потери связи)
        /// </summary>
        public bool ConnectionWait
        {
            // Stored on the Transmitter rather than on this instance, so a new connection of the
            // same transmitter sees the wait set by the old one and clears it in Connected.
            get => Transmitter.ReconnectWait;
            set => Transmitter.ReconnectWait = value;
        }

        /// <summary>
        /// Read only in the constructor to build WaitConnectionTimeout; setting these later does
        /// not change the inactivity limit.
        /// </summary>
        public int KeepAliveAddTimeoutGPRS { get; set; } = 30000;
        public int KeepAliveAddTimeoutCSD { get; set; } = 10000;

        /// <summary>
        /// IGuardSettings.ReconnectTimeout, мс: наибольший промежуток между пакетами передатчика
        /// </summary>
        public int ReconnectWaitTimeout { get; set; }

        /// <summary>
        /// IGuardSettings.SendLostConnectionTimeout, мс: через столько после потери связи - событие 350 (0 - не посылать)
        /// </summary>
        public int LostConnectionTimeout { get; set; }

        /// <summary>
        /// Без пакетов дольше этого (ReconnectWaitTimeout + добавка канала) связь считается потерянной
        /// </summary>
        public int WaitConnectionTimeout { get; set; }

        public TransmitterChannelTypes Channel { get; }
        public Transmitter Transmitter { get; }

        private IStreamResource Stream { get; set; }
        private IServer Server { get; }
        private ILogger Log { get; }
        private bool SendConnectedAtStarted { get; }
        /// <summary>
        /// Guards only the creation of _readThread.
        /// </summary>
        private readonly object _lockObject = new object();
        private Thread _readThread;
        /// <summary>
        /// Incremented before each Send, so the first command goes out with 1; as a ushort it wraps
        /// after 65535 in an unchecked context.
        /// </summary>
        private ushort _sendCount;
        /// <summary>
        /// Checked by ReadLoop at the top of each pass and before logging a read error.
        /// </summary>
        private volatile bool _closed;
        /// <summary>
        /// Set only by Close; tells Lost that the server removes this client itself.
        /// </summary>
        private volatile bool _closedByServer;

        /// <summary>
        /// Data shorter than 9 bytes (version, number, password) throws before anything is written.
        /// On wrong credentials InitAnswer 0x01 is written with the request counter and an
        /// exception is thrown, so no protocol object is created.
        /// </summary>
        public static IProtocol Auth(byte[] authMsg, IStreamResource stream, IServer server)
        {
            var init = new ReceiveMessageArgs(authMsg);
            if (init.Data.Length < 9)
                throw new InvalidMessageSizeException(Converters.GetHexStringFromByteArray(authMsg));
            // Example: Data[1..4] = 00 00 01 02 gives number 258.
            uint id = ToUInt32(init.Data, 1);
            uint password = ToUInt32(init.Data, 5);
            // On success idInDB is the transmitter's database ID; the protocol and its Transmitter
            // are keyed by that ID, not by the number the device sent.
            if (!DBResource.Instance.CheckDevicePassword(out uint idInDB, id, password))
            {
                stream.WritePacked((byte)GuardMessageTypes.InitAnswer, init.Count, new byte[] { 0x01 });
                throw new UnauthorizedAccessException($"Передатчик {id}: неверный номер или пароль");
            }
            var protocol = new IGuardProtocolV1(idInDB, stream, server);
            // FillDeviceInfo runs before Connected so the connection log line already shows
            // software version and address.
            protocol.FillDeviceInfo(init.Data);
            protocol.Connected(init.Count);
            return protocol;
        }

        /// <summary>
        /// Big-endian: bytes 12 34 56 78 give 0x12345678. A first byte of 0x80 or more makes the
        /// shifted int negative, but the cast to uint keeps the same bits.
        /// </summary>
        private static uint ToUInt32(byte[] data, int index)
        {
            return (uint)(data[index] << 24 | data[index + 1] << 16 | data[index + 2] << 8 | data[index + 3]);
        }

        private IGuardProtocolV1(uint transmitterId, IStreamResource stream, IServer server)
        {
            Stream = stream;
            Server = server;
            // Only a CSD receiver server yields the CSD channel; every other server type is
            // treated as GPRS.
            Channel = server.Type == ConnectionTypes.CSDReceiver ? TransmitterChannelTypes.CSD : TransmitterChannelTypes.GPRS;
            Transmitter = TransmittersCollection.Instance.GetTransmitter(transmitterId);
            if (Transmitter == null)
            {
                Transmitter = new Transmitter(transmitterId);
                TransmittersCollection.Instance.Add(Transmitter);
            }
            // GetOrAdd runs the factory only when no logger exists yet for this ID, so later
            // connections reuse the first logger.
            Log = Logs.GetOrAdd(transmitterId, id => Logger.GetLogger(Logger.LoggerTypes.File, this, $"Transmitter {id}"));
            // A missing connection record, or settings of another type, falls back to default
            // IGuardSettings. Timeouts are stored in seconds and turned into ms here.
            var settings = DBResource.Instance.GetConnectionInfo(server.ID)?.Settings as IGuardSettings ?? new IGuardSettings();
            ReconnectWaitTimeout = settings.ReconnectTimeout * 1000;
            LostConnectionTimeout = settings.SendLostConnectionTimeout * 1000;
            SendConnectedAtStarted = settings.SendConnectedAtStarted;
            // Example: ReconnectTimeout 60 on GPRS gives 60000 + 30000 = 90000 ms without packets
            // before the link counts as lost; on CSD 60000 + 10000 = 70000 ms.
            WaitConnectionTimeout = ReconnectWaitTimeout + (Channel == TransmitterChannelTypes.GPRS ? KeepAliveAddTimeoutGPRS : KeepAliveAddTimeoutCSD);
        }

        public void FillDeviceInfo(byte[] data)
        {
            // Version and revision need at least 11 data bytes; with fewer, the values from an
            // earlier connection stay on the Transmitter.
            if (data.Length > 10)
            {
                Transmitter.SWVersion = data[9];
                Transmitter.SWRevision = data[10];
            }
            Transmitter.IP = Stream.Address;
            Transmitter.Channel = Channel;
        }

        /// <summary>
        /// Передатчик вошел: ответ, снятие ожидания потери связи, время подключения, событие восстановления связи
        /// </summary>
        private void Connected(ushort count)
        {
            var t = Transmitter;
            bool sendConnected;
            lock (t)
            {
                // Disposing the timer armed by an earlier Lost cancels a lost-connection event
                // that has not fired yet, so a reconnect within LostConnectionTimeout sends
                // nothing.
                t.LostTimer?.Dispose();
                t.LostTimer = null;
                // Восстановление - после отправленной потери связи; при SendConnectedAtStarted - и при первом подключении после запуска
                sendConnected = t.LostSent || (!t.WasConnected && SendConnectedAtStarted);
                t.LostSent = false;
                t.WasConnected = true;
                t.IsConnected = true;
                t.ReconnectWait = false;
                // Marks this instance as the current link; Lost of an older connection compares
                // against it and leaves the state alone.
                t.Link = this;
            }
            // Written after the state update and before the read thread starts, echoing the Init
            // counter.
            Stream.WritePacked((byte)GuardMessageTypes.InitAnswer, count, new byte[] { 0x00 });
            WriteLog($"Передатчик подключен. Канал {Channel} {Stream.Address} ПО {t.SWVersion}.{t.SWRevision}");
            var now = DateTime.Now;
            // Each database and broadcast step goes through Db, so one failure is logged and does
            // not abort the login.
            Db(() => DBResource.Instance.UpdateFirstConnectTime(t.ID, now));
            Db(() => DBResource.Instance.UpdateLastMessageTime(t.ID, now));
            if (sendConnected)
                SendSystem(true);
            Db(() => ServerConfiguratorV1.TransmitterChangedToAll(t.ID));
            StartReceive();
        }

        /// <summary>
        /// Запускается из Auth (TCPServer StartReceive не вызывает); повторный вызов ничего не делает
        /// </summary>
        public void StartReceive()
        {
            lock (_lockObject)
            {
                // A second call returns here without creating another thread; Start is called
                // outside the lock.
                if (_readThread != null) return;
                _readThread = new Thread(ReadLoop) { IsBackground = true, Name = $"IGuard {Transmitter.ID}" };
            }
            _readThread.Start();
        }

        private void ReadLoop()
        {
            var buffer = new byte[1024];
            // Holds bytes of an incomplete frame between reads.
            var pending = new List<byte>();
            var lastReceive = DateTime.Now;
            try
            {
                while (!_closed)
                {
                    int len;
                    try
                    {
                        len = Stream.Read(buffer, 1000);
                    }
                    catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut || ex.SocketErrorCode == SocketError.WouldBlock)
                    {
                        // A socket timeout becomes -1, handled like silence: it only feeds the
                        // inactivity check below.
                        len = -1;
                    }
                    // TCP: 0 байт - соединение закрыто; CSD: 0 байт - тишина, пока звонок не завершен
                    if (len == 0 && (Channel == TransmitterChannelTypes.GPRS || !Stream.IsStarted))
                    {
                        WriteLog("Соединение закрыто");
                        break;
                    }
                    if (len > 0)
                    {
                        // Any received bytes, even part of a frame, count as activity.
                        lastReceive = DateTime.Now;
                        pending.AddRange(buffer.Take(len));
                        // В одном чтении может быть несколько пакетов или часть пакета: первый байт - длина пакета без него
                        while (pending.Count > 0 && pending.Count >= pending[0] + 1)
                        {
                            var frame = pending.Take(pending[0] + 1).ToArray();
                            pending.RemoveRange(0, frame.Length);
                            Handle(frame);
                        }
                    }
                    else if ((DateTime.Now - lastReceive).TotalMilliseconds > WaitConnectionTimeout)
                    {
                        WriteLog($"Нет пакетов дольше {WaitConnectionTimeout} мс");
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // After Close sets _closed, errors from the stopped stream are expected and not
                // logged.
                if (!_closed)
                    WriteLog($"Ошибка чтения. {ex.Message}");
            }
            // Runs on every exit: stream closed, inactivity, read error or Close.
            Lost();
        }

        private void Handle(byte[] frame)
        {
            WriteDebug($"Read: {Converters.GetHexStringFromByteArray(frame)}");
            try
            {
                var msg = new ReceiveMessageArgs(frame);
                switch (msg.Type)
                {
                    case GuardMessageTypes.Alarm:
                        ReceiveAlarm(msg);
                        break;
                    case GuardMessageTypes.KeepAlive:
                        // Answered with the request counter and no data.
                        Stream.WritePacked((byte)GuardMessageTypes.KeepAliveAnswer, msg.Count);
                        break;
                    default:
                        // Unknown types return before the database update below, so they are not
                        // recorded as transmitter activity there.
                        WriteLog($"Пакет {msg.Type} не обрабатывается");
                        return;
                }
            }
            catch (Exception ex)
            {
                // Пакет без ответа: передатчик повторит его
                WriteLog($"Пакет не обработан. {ex.GetType().Name}: {ex.Message}");
                return;
            }
            // Reached only after an alarm or keep-alive was handled without an exception.
            Db(() => DBResource.Instance.UpdateLastMessageTime(Transmitter.ID, DateTime.Now));
            Db(() => ServerConfiguratorV1.TransmitterChangedToAll(Transmitter.ID));
        }

        /// <summary>
        /// Тревога сохраняется, подтверждается (только сохраненная), рассылается конфигураторам и по маршрутам объекта
        /// </summary>
        private void ReceiveAlarm(ReceiveMessageArgs msg)
        {
            var alarm = new GuardV1AlarmMessage();
            // Fewer than 13 data bytes throws; Handle catches it and the packet stays unanswered.
            alarm.ParseData(msg.Data);
            alarm.ReceiveTime = DateTime.Now;
            // The device is matched by transmitter ID and object number; with no match the event
            // is stored with object ID 0 and has no route listeners.
            var device = DevicesCollection.Instance.FirstOrDefault(d => d.Transmitter?.ID == Transmitter.ID && d.Number == alarm.ObjectNum);
            alarm.ObjectID = device?.ID ?? 0;
            // Not wrapped in Db: if the insert throws, AlarmAnswer is not written and the
            // transmitter repeats the alarm.
            alarm.ID = DBResource.Instance.InsertEvent(new DBEvent(alarm.ObjectID, Server.ID, alarm.AlarmTime, alarm.ReceiveTime,
                (byte)alarm.Attribute, alarm.Code, alarm.Section, alarm.ZoneNum));
            Stream.WritePacked((byte)GuardMessageTypes.AlarmAnswer, msg.Count);
            WriteLog($"Тревога {alarm}");
            // A factory rather than one object, so every recipient gets a new GuardMessage.
            Dispatch(device, () => new GuardMessage(alarm));
        }

        /// <summary>
        /// Каждому получателю - свое сообщение: обертка протокола меняет у него ToProtocol
        /// </summary>
        private void Dispatch(Device device, Func<IMessage> message)
        {
            try
            {
                // Configurators first; a failure here does not stop forwarding to listeners.
                ServerConfiguratorV1.SendToAll(message());
            }
            catch (Exception ex)
            {
                WriteLog($"Ошибка отправки конфигураторам. {ex.Message}");
            }
            // A null device (unknown object number) means there are no listeners.
            foreach (var listener in device?.Listeners ?? new IProtocol[0])
            {
                try
                {
                    listener.Send(message());
                }
                catch (Exception ex)
                {
                    WriteLog($"Ошибка пересылки ({listener.Type}). {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Системное событие 350 (событие - потеря связи, восстановление - связь есть) по каждому объекту передатчика
        /// </summary>
        private void SendSystem(bool connected)
        {
            var now = DateTime.Now;
            // The snapshot enumeration lets devices change meanwhile; a transmitter with no
            // devices produces no rows and no messages.
            foreach (var device in DevicesCollection.Instance.Where(d => d.Transmitter?.ID == Transmitter.ID))
            {
                // Stays 0 if the insert fails; the message is still dispatched with ID 0.
                uint id = 0;
                // Example: connected = true gives Restore (3), false gives Event (1).
                var attribute = connected ? GuardV1AlarmMessage.GuardClassifiers.Restore : GuardV1AlarmMessage.GuardClassifiers.Event;
                Db(() => id = DBResource.Instance.InsertEvent(new DBEvent(device.ID, Server.ID, now, now, (byte)attribute, 350, 0, 0)));
                WriteLog($"Системное событие {(connected ? "связь восстановлена" : "потеря связи")} ID={id} объект {device.Number}");
                Dispatch(device, () => new SystemMessage(connected
                    ? (IConcreteSystemMessage)new SystemMsgDeviceConnected(device.ID, device.Number, now, id)
                    : new SystemMsgDeviceDisconnected(device.ID, device.Number, now, id)));
            }
        }

        /// <summary>
        /// Соединение закрыто: уход из клиентов сервера, время потери связи, ожидание переподключения
        /// </summary>
        private void Lost()
        {
            // Set first so that Close and error logging see the link as finished.
            _closed = true;
            try
            {
                Stream.Stop();
            }
            catch (Exception) { }
            // Закрытые сервером (его Stop) удаляет сам сервер
            if (!_closedByServer)
                Server.DeleteClient(this);
            var t = Transmitter;
            lock (t)
            {
                // Передатчик уже подключился заново по другому соединению
                if (t.Link != this) return;
                t.Link = null;
                t.IsConnected = false;
                // The reconnect wait is shown only when a lost-event timer will run; with 0 no
                // event 350 is ever sent.
                ConnectionWait = LostConnectionTimeout > 0;
                if (LostConnectionTimeout > 0)
                    t.LostTimer = new Timer(LostTimer_Callback, null, LostConnectionTimeout, Timeout.Infinite);
            }
            WriteLog("Связь с передатчиком потеряна");
            Db(() => DBResource.Instance.UpdateLostConnectTime(t.ID, DateTime.Now));
            Db(() => ServerConfiguratorV1.TransmitterChangedToAll(t.ID));
        }

        private void LostTimer_Callback(object state)
        {
            lock (Transmitter)
            {
                // Covers a callback already running when Connected disposed the timer, and a
                // second firing after the event was sent.
                if (Transmitter.IsConnected || Transmitter.LostSent) return;
                // Makes the next Connected send the restore event.
                Transmitter.LostSent = true;
                ConnectionWait = false;
            }
            WriteLog($"Передатчик не подключился за {LostConnectionTimeout} мс");
            SendSystem(false);
            Db(() => ServerConfiguratorV1.TransmitterChangedToAll(Transmitter.ID));
        }

        private void Db(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                WriteLog($"Ошибка БД. {ex.Message}");
            }
        }

        /// <summary>
        /// Команда передатчику: ToBytesArray сообщения - тип пакета и данные
        /// </summary>
        public void Send(IMessage data)
        {
            // Only messages whose concrete part is an i-Guard message are written; anything else,
            // or null, is ignored.
            if (data?.ConcreteMessage is IIGuardConcreteMessage msg)
                Stream.WritePacked(++_sendCount, msg.ToBytesArray());
        }

        public void Reconnect(IStreamResource resource)
        {
            // Only the stream is swapped; ReadLoop reads the Stream property on every pass, so its
            // next Read uses the new resource.
            Stream = resource;
        }

        public void Close()
        {
            // Set before stopping the stream, so the Lost that follows in the read thread skips
            // DeleteClient.
            _closedByServer = true;
            _closed = true;
            try
            {
                Stream.Stop();
            }
            catch (Exception) { }
        }

        public void WriteDebug(string dbgMsg)
        {
            Log.Debug(dbgMsg);
        }

        public void WriteLog(string logMsg)
        {
            Log.WriteLine(logMsg);
        }
    }
}

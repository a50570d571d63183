/*
 * Relays messages to a Surgard receiver over an IStreamResource and records each outcome through
 * InsertTranslatedEvent. Any reply of at least one byte other than NAK counts as delivery.
 * Messages that fail go into an in-memory queue, which the constructor also fills from stored
 * NotConnected events. A background worker drains that queue, and a reopen thread restarts the
 * stream until it runs. The keep-alive timer, the send path and the drain worker share _sendLock
 * and ReceiveBuffer, so each write and its read happen as one step. StartReceive or Reconnect must
 * run before anything is sent, because the constructor leaves Closed set.
 */
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Threading;
using TordeMex;
using EldeRix.DataBase;
using EldeRix.DataBase.Data;
using EldeRix.Domain;
using EldeRix.Log;
using EldeRix.Protocols.Surgard.Messages;
using EldeRix.Protocols.SystemMessages;
using Extensions.Templates;

namespace EldeRix.Protocols.Surgard
{
    public class SurgardProtocol : PropertyChangedBase, ISurgardProtocol
    {
        private int _keepAliveTimeout;

        /// <summary>
        /// Milliseconds between keep-alives, set by LoadConfig; it is read only when a timer is
        /// created, so later changes leave a running timer as it is.
        /// </summary>
        public int KeepAliveTimeout
        {
            get => _keepAliveTimeout;
            set
            {
                if (_keepAliveTimeout != value)
                {
                    _keepAliveTimeout = value;
                    RaisePropertyChanged(nameof(KeepAliveTimeout));
                }
            }
        }

        private bool _closed;

        private IStreamResource StreamResource { get; set; }

        private byte[] ReceiveBuffer { get; }

        private Thread ReopenThread { get; set; }

        private ILogger Log { get; }

        private Timer KeepAliveTimer { get; set; }

        /// <summary>
        /// Undelivered messages, oldest first; the drain worker removes the head only after it is
        /// delivered.
        /// </summary>
        private ConcurrentQueue<IMessage> MessagesBuffer { get; }

        private readonly object _sendLock = new object();

        /// <summary>
        /// Fixed ASCII keep-alive frame, ended with SurgardAlarmMessage.MessageEndSymbol like an
        /// alarm message.
        /// </summary>
        private readonly string _keepAliveMsg = $"1011           @    {SurgardAlarmMessage.MessageEndSymbol}";
        private Thread SendMessagesBufferThread { get; set; }

        public ProtocolTypes Type { get; } = ProtocolTypes.Surgard;

        public bool Closed
        {
            get => _closed;
            private set
            {
                if (_closed != value)
                {
                    _closed = value;
                    RaisePropertyChanged(nameof(Closed));
                }
            }
        }

        public byte Version { get; } = 1;

        private const int ReadTimeout = 3000;

        public SurgardProtocol(IStreamResource streamResource)
        {
            StreamResource = streamResource;
            ReceiveBuffer = new byte[128];
            MessagesBuffer = new ConcurrentQueue<IMessage>();
            Log = Logger.GetLogger(Logger.LoggerTypes.File, this, $"Surgard to {StreamResource}");
            Log.WriteLine($"SurgardProtocol {streamResource}");
            Closed = true;

            // Stored NotConnected events for this resource are queued again only if under two days
            // old: one from 47 hours ago is resent, one from 49 hours ago is dropped.
            var msgs = DataBase.DBResource.Instance.GetTranslatedEvents(TranslatedMsgStatus.NotConnected, streamResource.ID);
            if (msgs == null)
                return;

            for (var i = 0; i < msgs.Length; i++)
            {
                if (DateTime.Now - msgs[i].EventTime < TimeSpan.FromDays(2))
                    MessagesBuffer.Enqueue(msgs[i].Convert(Type));
            }

            StartSendMessagesInBuffer();
        }

        /// <summary>
        /// Without SurgardSettings the period is 30 s; otherwise the stored value counts as
        /// seconds, so 15 becomes 15000 ms.
        /// </summary>
        private void LoadConfig()
        {
            var config = DBResource.Instance.GetConnectionInfo(StreamResource.ID).Settings as SurgardSettings;
            KeepAliveTimeout = 30 * 1000;
            if (config != null)
            {
                KeepAliveTimeout = config.KeepAliveTimeout * 1000;
            }
        }

        /// <summary>
        /// Does nothing once closed and only starts a reopen on a stopped stream; otherwise it
        /// writes the keep-alive and waits up to one second for the reply under _sendLock, and no
        /// reply or an exception starts a reopen.
        /// </summary>
        private void KeepAliveTimerCallback(object state)
        {
            if (Closed)
                return;

            if (!StreamResource.IsStarted)
            {
                WaitReopen();
                return;
            }

            try
            {
                Log.Debug($"Отправка Keep-Alive `{_keepAliveMsg}`");
                int bytes;
                lock (_sendLock)
                {
                    StreamResource.Write(Encoding.ASCII.GetBytes(_keepAliveMsg));
                    bytes = StreamResource.Read(ReceiveBuffer, 1000);
                }

                if (bytes == 0)
                {
                    WaitReopen();
                    return;
                }

                // Only a single ASCII ACK byte (0x06) counts as success; any other reply is just
                // logged.
                if (bytes == 1 && ReceiveBuffer[0] == 0x06)
                {
                    Log.Debug("Успешно отправлено");
                    // Приемник снова отвечает: очередь неотправленных уходит и без разрыва связи
                    StartSendMessagesInBuffer();
                }
                else
                {
                    Log.Debug("Ошибка, неверные данные.");
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine($"Ошибка при отправке keep-alive сообщения. {ex}");
                WaitReopen();
            }
        }


        /// <summary>
        /// Drops the message when closed. On a stopped stream it records a NotConnected event,
        /// queues the message and starts a reopen; exceptions in that step are swallowed and the
        /// send is tried anyway. Exceptions escaping SendMessage are logged and rethrown.
        /// </summary>
        public void Send(IMessage data)
        {
            if (Closed)
                return;

            try
            {
                if (!StreamResource.IsStarted)
                {
                    InsertTranslatedEvent(new TranslatedEventInfo(data.ConcreteMessage.ID, DateTime.Now,
                        TranslatedMsgStatus.NotConnected, StreamResource.ID));
                    MessagesBuffer.Enqueue(data);
                    WaitReopen();
                    Log.WriteLine($"Не удалось отправить сообщение. Соединение не установлено. Ожидание переподключения....");
                    return;
                }
            }
            catch (Exception) { }

            try
            {
                SendMessage(data);
            }
            catch (Exception ex)
            {
                Log.WriteLine($"Ошибка при трансляции сообщения {data.ConcreteMessage}.\r\n{ex}");
                throw;
            }
        }

        /// <summary>
        /// Writes the message and reads the reply as one step under _sendLock, returning true only
        /// on delivery. Every failure starts a reopen; with enqueue set it also records
        /// NotConnected and queues the message, and the drain worker passes false so a retried
        /// message is not queued twice.
        /// </summary>
        private bool SendMessage(IMessage msg, bool enqueue = true)
        {
            int bytes;
            lock (_sendLock)
            {
                try
                {
                    StreamResource.Write(msg.ConcreteMessage.ToBytesArray());
                    Log.Debug($"Write : {Encoding.Default.GetString(msg.ConcreteMessage.ToBytesArray())}");
                }
                catch (Exception e)
                {
                    Log.WriteLine($"Не удалось отправить сообщение. {e}");
                    if (enqueue)
                    {
                        try
                        {
                            InsertTranslatedEvent(new TranslatedEventInfo(msg.ConcreteMessage.ID, DateTime.Now,
                                TranslatedMsgStatus.NotConnected, StreamResource.ID));
                            MessagesBuffer.Enqueue(msg);
                        }
                        catch (Exception) { }
                    }
                    WaitReopen();
                    return false;
                }

                try
                {
                    bytes = StreamResource.Read(ReceiveBuffer, ReadTimeout);
                }
                catch (Exception e)
                {
                    if (enqueue)
                    {
                        InsertTranslatedEvent(new TranslatedEventInfo(msg.ConcreteMessage.ID, DateTime.Now,
                            TranslatedMsgStatus.NotConnected, StreamResource.ID));
                        MessagesBuffer.Enqueue(msg);
                    }

                    WaitReopen();
                    Log.WriteLine($"Ошибка при чтении данных. {e}");
                    return false;
                }
            }

            // Any reply of one or more bytes counts as delivered, save a NAK (0x15); its content is
            // only logged.
            if (bytes == 0 || ReceiveBuffer[0] == 0x15)
            {
                if (enqueue)
                {
                    InsertTranslatedEvent(new TranslatedEventInfo(msg.ConcreteMessage.ID, DateTime.Now,
                        TranslatedMsgStatus.NotConnected, StreamResource.ID));
                    MessagesBuffer.Enqueue(msg);
                }
                WaitReopen();
                Log.WriteLine(bytes == 0 ? "Ошибка при отправке сообщения. Соединение разорвано." : "Ошибка при отправке сообщения. Приемник ответил NAK.");
                return false;
            }

            InsertTranslatedEvent(new TranslatedEventInfo(msg.ConcreteMessage.ID, DateTime.Now,
                TranslatedMsgStatus.Success, StreamResource.ID));

            // Copies just the bytes received so the log omits leftovers from earlier, longer
            // replies in the shared buffer.
            var recvData = new byte[bytes];
            Array.Copy(ReceiveBuffer, recvData, bytes);
            Log.Debug($"Read : {Encoding.Default.GetString(recvData)}");
            return true;
        }

        /// <summary>
        /// Результат пересылки - в translated_events и вошедшим конфигураторам (Events.Sended / ErrorSended)
        /// </summary>
        private void InsertTranslatedEvent(TranslatedEventInfo info)
        {
            DBResource.Instance.InsertTranslatedEvent(info);
            ServerConfigurator.ServerConfiguratorV1.SendTranslatedToAll(info);
        }

        private void WaitReopen()
        {
            // Starts at most one reopen thread, and none while the stream is running or after Close.
            if (Closed || (ReopenThread != null && ReopenThread.IsAlive) || StreamResource.IsStarted)
                return;
            ReopenThread = new Thread(ReopenThreadWorker);
            ReopenThread.Start();
        }

        /// <summary>
        /// Calls Restart in a loop with a 1 ms pause, ignoring failures, until IsStarted is true,
        /// then starts draining the queue; the loop checks only IsStarted, not Closed.
        /// </summary>
        private void ReopenThreadWorker()
        {
            while (!StreamResource.IsStarted)
            {
                try
                {
                    StreamResource.Restart();
                }
                catch (Exception) { }
                Thread.Sleep(1);
            }
            StartSendMessagesInBuffer();
        }

        /// <summary>
        /// Starts no new drain thread while one is alive, the queue is empty or the stream is
        /// stopped.
        /// </summary>
        private void StartSendMessagesInBuffer()
        {
            if ((SendMessagesBufferThread != null && SendMessagesBufferThread.IsAlive) || MessagesBuffer.IsEmpty || !StreamResource.IsStarted)
                return;

            SendMessagesBufferThread = new Thread(SendMessagesBufferThreadWorker);
            SendMessagesBufferThread.Start();
        }

        /// <summary>
        /// Peeks the head and sends it without requeueing; it is dequeued only on success, so a
        /// failed head is retried on the next pass.
        /// </summary>
        private void SendMessagesBufferThreadWorker()
        {
            while (!MessagesBuffer.IsEmpty)
            {
                if (!MessagesBuffer.TryPeek(out var res))
                    continue;

                if(SendMessage(res, false))
                    while (!MessagesBuffer.TryDequeue(out res)) { }
            }
        }

        /// <summary>
        /// Switches to a new resource, reloads settings, reopens and replaces the keep-alive timer,
        /// which first fires after 5 s and then every KeepAliveTimeout ms.
        /// </summary>
        public void Reconnect(IStreamResource resource)
        {
            StreamResource = resource;
            LoadConfig();
            Closed = false;
            KeepAliveTimer?.Dispose();
            KeepAliveTimer = new Timer(KeepAliveTimerCallback, null, 1000 * 5, KeepAliveTimeout);
            WaitReopen();
        }

        /// <summary>
        /// Closed is set first so the timer callback, Send and WaitReopen stop acting before the
        /// thread, timer and stream are shut down; a failing abort is ignored.
        /// </summary>
        public void Close()
        {
            Closed = true;
            try
            {
                ReopenThread.Abort();
            }
            catch (Exception)
            {
            }
            KeepAliveTimer?.Dispose();
            StreamResource?.Stop();
            Log.Save();
        }

        /// <summary>
        /// Same start-up as Reconnect, keeping the resource given to the constructor.
        /// </summary>
        public void StartReceive()
        {
            LoadConfig();
            Closed = false;
            KeepAliveTimer = new Timer(KeepAliveTimerCallback, null, 1000 * 5, KeepAliveTimeout);
            WaitReopen();
        }
    }
}

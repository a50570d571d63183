/*
 * Client side of a configuration protocol. It sends JSON messages over an IStreamResource, each
 * framed with a length prefix, and mirrors the server's transmitters, objects, connections, alarm
 * colours, alarms and user lists into the shared IAppController collections. A background
 * ReadAsync loop takes frames the server sends on its own and passes them to
 * ReceiveMessagesHandler, which unpacks MessagesList batches into per-type Add, Change and Delete
 * handlers. The public ...Added, ...Changed and ...Deleted methods instead send one command and
 * block in WriteWaitAnswer until an answer message arrives. Both paths share the stream through
 * ReadWriteLock and the _readWait flag, so the background loop stands aside while a reply is
 * awaited. A one-shot keep-alive timer pings the server and closes the connection after repeated
 * silence, and the static Auth and GetServerInfo build a temporary instance without the read loop
 * for a single request and reply.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using Extensions;
using Extensions.Templates;
using IxriRo.Domain;
using IxriRo.Log;
using IxriRo.Model;
using IxriRo.Model.Macroscop;
using IxriRo.ViewModel.Alarms;
using TordeMex;
using TordeMex.ConfigurationMessages;
using static TordeMex.ConfigurationMessages.Answers;
using static TordeMex.ConfigurationMessages.Auth;
using static TordeMex.ConfigurationMessages.Connections;
using static TordeMex.ConfigurationMessages.Events;
using static TordeMex.ConfigurationMessages.Initialize;
using static TordeMex.ConfigurationMessages.KeepAlive;
using static TordeMex.ConfigurationMessages.ServerInfoMessages;
using static TordeMex.ConfigurationMessages.Users;
using System.Security.Cryptography;
using System.Security;
using System.Reflection;
using System.Threading.Tasks;
using ObjectMessages = TordeMex.ConfigurationMessages.Objects;
using TransmitterMessages = TordeMex.ConfigurationMessages.Transmitters;
using ServerInfo = TordeMex.ConfigurationMessages.ServerInfoMessages.ServerInfo;
using UserInfo = TordeMex.ConfigurationMessages.Users.UserInfo;

namespace IxriRo.Protocols.ServerConfigurator
{
    /// <summary>
    /// Holds the connection state for one server session. Its collections live in the
    /// IAppController, so every handler below mutates shared lists that the UI also reads.
    /// </summary>
    public class ServerConfiguratorV1 : PropertyChangedBase, IServerConfigurator
    {
        /// <summary>
        /// Starts true: the client counts itself as initialising until the server sends EndInit,
        /// and Reinitialize sets it back to true before asking for the full state again.
        /// </summary>
        private bool _isInit = true;

        /// <summary>
        /// Bound by the view through PropertyChangedBase; the setter raises IsInit only when the
        /// value actually changes, so repeated BeginInit messages cause no extra notifications.
        /// </summary>
        public bool IsInit
        {
            get { return _isInit; }
            private set
            {
                if (_isInit != value)
                {
                    _isInit = value;
                    RaisePropertyChanged("IsInit");
                }
            }
        }

        /// <summary>
        /// Set to null by the static Auth and GetServerInfo after their single exchange, which
        /// detaches the temporary instance from a stream the caller keeps using.
        /// </summary>
        private IStreamResource StreamResource { get; set; }
        /// <summary>
        /// One 1 MiB buffer reused for every incoming frame; its content is only valid until the
        /// next Read, which is why reads and the decoding of their result happen under
        /// ReadWriteLock.
        /// </summary>
        private byte[] ReceiveBuffer { get; set; }
        private ILogger Log { get; set; }
        /// <summary>
        /// Set by Close; ReadAsync checks it on every pass, so setting it ends the background read
        /// loop after its current iteration.
        /// </summary>
        private bool ConnectionClosing { get; set; }
        /// <summary>
        /// Second exit condition for ReadAsync; within this class it is only ever assigned false,
        /// in the public constructor.
        /// </summary>
        private bool Restarting { get; set; }

        public ProtocolTypes Type { get; } = ProtocolTypes.ServerConfigurator;
        public byte Version { get; } = 1;
        /// <summary>
        /// Serves two purposes: the per-call timeout handed to StreamResource.Read, and the total
        /// time WriteWaitAnswer waits for an answer. Several public methods raise or reset it
        /// around one request and then restore the saved value.
        /// </summary>
        private int ReadTimeout { get; set; } = 5000;

        /// <summary>
        /// Held by ReadAsync while it reads and dispatches one frame, and by WriteWaitAnswer for a
        /// whole request and reply. Without it the background loop could swallow the answer a
        /// caller is waiting for.
        /// </summary>
        private object ReadWriteLock { get; } = new object();
        /// <summary>
        /// Serialises Write alone, so frames sent from the keep-alive timer thread, the read loop
        /// and UI callers never interleave their bytes on the stream.
        /// </summary>
        private object WriteLock { get; } = new object();
        /// <summary>
        /// Interval in milliseconds between keep-alive checks; the timer is one-shot and re-armed
        /// with this value after each tick.
        /// </summary>
        private readonly int _sendKeepAliveTimeout = 5000;
        /// <summary>
        /// Number of consecutive silent keep-alive ticks that ends the session. With the 5000 ms
        /// interval, three silent ticks mean about 15 seconds without any frame from the server.
        /// </summary>
        private int KeepALiveReceiveMaxErrors { get; } = 3;
        private Timer SendKeepAliveTimer { get; set; }
        /// <summary>
        /// Turned on by StartKeepAliveTimer; until then KeepAliveTimer_Callback returns at once, so
        /// no pings are sent during authentication or before the first EndInit inside a list.
        /// </summary>
        private bool _sendKeepAliveTimerEnabled = false;
        /// <summary>
        /// Counts ticks that passed without incoming traffic. Any received message clears it
        /// through the callback, and a KeepAliveFromServer message resets it directly.
        /// </summary>
        private int KeepAliveReceiveErrors { get; set; }
        /// <summary>
        /// Read from the ReadAsync thread while WriteWaitAnswer writes it on the caller's thread,
        /// hence volatile; while true, the background loop does not start reading a new frame.
        /// </summary>
        private volatile bool _readWait = false;
        /// <summary>
        /// Set whenever a frame is handled, both in ReceiveMessagesHandler and in WriteWaitAnswer,
        /// and cleared by the keep-alive callback; it tells the callback whether the last interval
        /// saw any traffic.
        /// </summary>
        private bool _messageReceived = false;

        private TordeMex.Domain.UserPermissions UserPermissions { get; }

        private readonly IAppController _appController;

        /// <summary>
        /// Accumulates UserInfo entries between BeginSendUsersInfo and EndSendUsersInfo; it is
        /// cleared at both ends of that sequence.
        /// </summary>
        private List<UserInfoModel> UsersInfo { get; set; } = new List<UserInfoModel>();

        /// <summary>
        /// Stored by LoadUsersInfo before the request is sent and invoked once at EndSendUsersInfo,
        /// after which it is replaced with a no-op, so each request delivers its list at most once.
        /// </summary>
        private Action<List<UserInfoModel>> UsersInfoLoadedCallback { get; set; }

        /// <summary>
        /// Accumulates AlarmArchiveItem entries between BeginSendAlarmsArchive and
        /// EndSendAlarmsArchive, separate from the live _appController.Alarms collection.
        /// </summary>
        private List<AlarmViewModel> AlarmsArchive { get; set; } = new List<AlarmViewModel>();

        /// <summary>
        /// Stored by GetAlarmsArchive and invoked once at EndSendAlarmsArchive, then replaced with
        /// a no-op in the same way as UsersInfoLoadedCallback.
        /// </summary>
        private Action<List<AlarmViewModel>> AlarmsArchiveLoadedCallback { get; set; }

        /// <summary>
        /// Starts with a no-op handler, so Close can invoke the event without a null check even
        /// when nobody has subscribed. The argument is the human-readable cause passed to Close.
        /// </summary>
        public event Action<string> Disconnected = a => { };

        /// <summary>
        /// Opens a full session: it sizes the stream buffers to 1 MiB, starts the background reader
        /// and then sends Begin. The reader is started first so that it is already polling when the
        /// server's first frames arrive.
        /// </summary>
        public ServerConfiguratorV1(IStreamResource resource, IAppController app)
        {
            Log = Logger.GetLogger(Logger.LoggerTypes.File, this);
            _appController = app;
            UserPermissions = app.UserPermissions;
            // 1048576 bytes is 1 MiB, which matches the send and receive buffer sizes set on the
            // stream just below.
            ReceiveBuffer = new byte[1048576];
            StreamResource = resource;
            StreamResource.ReceiveBufferSize = 1048576;
            StreamResource.SendBufferSize = 1048576;
            Restarting = false;
            // ReadAsync runs for the lifetime of the session on a thread-pool task and only stops
            // through ConnectionClosing or Restarting.
            Task.Factory.StartNew(ReadAsync);
            // Begin asks the server to start the initial transfer, which returns as BeginInit, a
            // MessagesList with the current state, and EndInit.
            Write(new Begin());
        }

        /// <summary>
        /// Lightweight instance used only by the static helpers. It has no read loop, no keep-alive
        /// timer and no app controller, and debug logging is off, so WriteWaitAnswer alone reads
        /// the reply.
        /// </summary>
        protected ServerConfiguratorV1(IStreamResource resource)
        {
            Log = Logger.GetLogger(Logger.LoggerTypes.File, this);
            Log.DebugEnable = false;
            ReceiveBuffer = new byte[1048576];
            StreamResource = resource;
            StreamResource.ReceiveBufferSize = 1048576;
            StreamResource.SendBufferSize = 1048576;
        }

        /// <summary>
        /// Sends the login request on a fresh stream and reports the outcome through its out
        /// parameters. It returns true only when the server answers with an AuthAnswer whose
        /// Successful flag is set; a missing reply, a rejected login and any other answer type each
        /// set a different error text and return false.
        /// </summary>
        public static bool Auth(IStreamResource stream, string address, string login, SecureString pass, out string error, out string access)
        {
            ServerConfiguratorV1 cfg = new ServerConfiguratorV1(stream);

            // The KeySize of 256 set here does not last: assigning a 16-byte Key below sets the
            // effective key size to 128 bits, with a 128-bit block in CBC mode and ISO10126
            // padding.
            RijndaelManaged aes = new RijndaelManaged()
            {
                Padding = PaddingMode.ISO10126,
                Mode = CipherMode.CBC,
                KeySize = 256,
                BlockSize = 128
            };

            // Key and IV are the same 16 bytes, taken from the address written twice in the system
            // default encoding. For example, "abcdefghij" doubled is 20 bytes, of which
            // "abcdefghijabcdef" is used. An address shorter than 8 single-byte characters gives
            // fewer than 16 bytes, and GetRange then throws.
            aes.IV = aes.Key = Encoding.Default.GetBytes(address + address).ToList().GetRange(0, 16).ToArray();

            byte[] passArr = TordeMex.Domain.SecureStringExtensions.GetBytes(pass);

            // The server receives the password only as Base64 text of the ciphertext.
            string password =
                 Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(passArr, 0, passArr.Length));

            // Overwrites the plain password bytes as soon as they have been encrypted, so they do
            // not stay in the array for the rest of the call.
            for (int i = 0; i < passArr.Length; i++)
            {
                passArr[i] = 0;
            }

            // The client version sent to the server is the file version of the executing assembly,
            // read from its location on disk.
            IClientPcMessage answer = cfg.WriteWaitAnswer(new ClientInfo
                                                          {
                                                              Address = address,
                                                              Login = login,
                                                              Password = password,
                                                              ClientVersion = new Version(FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion)
                                                          });
            
            // Detaches the temporary instance from the stream once the single exchange is over;
            // the caller keeps the stream for later use.
            cfg.StreamResource = null;

            access = "";
            error = "";

            // WriteWaitAnswer returns null on timeout, on an empty read and on any exception, so
            // all three surface here as the same timeout message.
            if (answer == null)
            {
                error = "Ошибка. Превышено время ожидания ответа от сервера";
                return false;
            }

            // Any answer other than AuthAnswer, for example an Error message, falls through to the
            // generic error for an invalid server answer.
            if (answer.MsgType == ClientPcMessageType.AuthAnswer)
            {
                AuthAnswer authAnswer = answer as AuthAnswer;
                if(authAnswer.Successful)
                {
                    access = authAnswer.Access;
                    // Stores the server's Macroscop flag in the global settings; ObjectAdded and
                    // ObjectChanged later check it before they include Macroscop route data.
                    AppSettings.Instance.MacroscopEnabled = authAnswer.MacroscopEnabled;
                } else
                {
                    error = "Ошибка. Неверный логин или пароль";
                }
                return authAnswer.Successful;
            }
            else
            {
                error = "Ошибка. Неверный ответ от сервера. Повторите попытку";
                return false;
            }
        }

        /// <summary>
        /// Probes a server without logging in. It returns true and fills IsAvailable, Version and
        /// DbConnected on serv only when a ServerInfo answer arrives; on timeout or any other
        /// answer serv is left unchanged and the method returns false.
        /// </summary>
        public static bool GetServerInfo(IStreamResource stream, ServerConnection serv)
        {
            ServerConfiguratorV1 cfg = new ServerConfiguratorV1(stream);
            IClientPcMessage answer = cfg.WriteWaitAnswer(new GetServerInfo());
            
            cfg.StreamResource = null;

            if (answer == null)
            {
                return false;
            }

            // Both the type tag and the runtime type must match before the answer is read as
            // ServerInfo.
            if (answer.MsgType == ClientPcMessageType.ServerInfo)
            {
                if (answer is ServerInfo info)
                {
                    serv.IsAvailable = true;
                    serv.Version = info.ServerVersion;
                    serv.DbConnected = info.DBConnected;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Arms the one-shot keep-alive timer with its first tick 5000 ms ahead and clears the
        /// error count; the callback re-arms the timer itself after each tick. A second call
        /// replaces the SendKeepAliveTimer reference with a new timer.
        /// </summary>
        private void StartKeepAliveTimer()
        {
            _sendKeepAliveTimerEnabled = true;
            KeepAliveReceiveErrors = 0;
            SendKeepAliveTimer = new Timer(KeepAliveTimer_Callback, null, _sendKeepAliveTimeout, Timeout.Infinite);
        }

        /// <summary>
        /// Pushes the next keep-alive tick further away whenever traffic flows. A positive timeout
        /// overrides the default interval, which lets long operations such as ConnectionStarting
        /// wait 60 s. Nothing happens before StartKeepAliveTimer has created the timer, and any
        /// exception from Change is swallowed.
        /// </summary>
        private void ResetKeepAliveTimer(int timeout = 0)
        {
            try
            {
                SendKeepAliveTimer?.Change(timeout > 0 ? timeout : _sendKeepAliveTimeout, Timeout.Infinite);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Orders transmitters by ascending ID in place. It runs on a background task after
        /// EndInit, once the batch of AddTransmitter messages has been applied.
        /// </summary>
        private void SortTransmitters()
        {
            _appController.Transmitters.Sort((t1, t2) => t1.ID.CompareTo(t2.ID));
        }

        /// <summary>
        /// Orders objects by ascending Number in place, on the same background task as
        /// SortTransmitters.
        /// </summary>
        private void SortObjects()
        {
            _appController.Objects.Sort((o1, o2) => o1.Number.CompareTo(o2.Number));
        }

        /// <summary>
        /// Runs on a thread-pool thread. If any frame arrived since the last tick, it only clears
        /// the flags and re-arms. Otherwise it counts a silent tick and sends a FromClient ping,
        /// closing the session when the send fails or when the count reaches the maximum. For
        /// example, three silent ticks give counts 1, 2 and 3, each sending a ping, and the third
        /// closes the connection.
        /// </summary>
        private void KeepAliveTimer_Callback(object state)
        {
            // Returns at once until StartKeepAliveTimer has run, so a tick scheduled through
            // ResetKeepAliveTimer before then does nothing and is not re-armed here.
            if (!_sendKeepAliveTimerEnabled) return;

            // Traffic of any kind counts as proof of life, so on a busy link no pings are sent at
            // all.
            if (_messageReceived)
            {
                _messageReceived = false;
                KeepAliveReceiveErrors = 0;
                if (_sendKeepAliveTimerEnabled)
                {
                    SendKeepAliveTimer.Change(_sendKeepAliveTimeout, Timeout.Infinite);
                }

                return;
            }

            // The counter goes up before the ping is written, so the ping sent on the tick that
            // reaches the maximum is still sent just before Close.
            KeepAliveReceiveErrors++;
            try
            {
                // A failed write means the stream is unusable, so the session is closed
                // immediately instead of waiting for further silent ticks.
                Write(new FromClient());
            }
            catch (Exception e)
            {
                Log.WriteLine($"Ошибка при отправке KeepAlive. {e}");
                Close("Сервер не отвечает. Соединение разорвано");
                return;
            }
           

            // Equality rather than greater-or-equal is enough because the counter grows by one per
            // tick and the method returns right after Close.
            if (KeepAliveReceiveErrors == KeepALiveReceiveMaxErrors)
            {
                Log.WriteLine("KeepAliveReceiveErrors == KeepALiveReceiveMaxErrors. Disconnect");
                Close("Сервер не отвечает. Соединение разорвано");
                return;
            }

            if (_sendKeepAliveTimerEnabled)
            {
                SendKeepAliveTimer.Change(_sendKeepAliveTimeout, Timeout.Infinite);
            }
        }

       
        /// <summary>
        /// Handles one top-level message from the server. BeginInit and EndInit toggle IsInit and
        /// are acknowledged with Success; a MessagesList is unpacked and then acknowledged with
        /// Success, or with Error carrying the exception text; KeepAliveFromServer only resets the
        /// error count. Any other type throws, which ReadAsync logs and WriteWaitAnswer turns into
        /// a null answer.
        /// </summary>
        private void ReceiveMessagesHandler(IClientPcMessage configMsg)
        {
            // Marks the interval as active for KeepAliveTimer_Callback before the type is checked,
            // so even a message that ends in an exception counts as traffic.
            _messageReceived = true;
            // The top-level BeginInit and EndInit reply to the server; the copies nested in a
            // MessagesList only change local state and, for EndInit, start the keep-alive timer.
            if (configMsg.MsgType == ClientPcMessageType.BeginInit)
            {
                IsInit = true;
                Write(new Success());
                return;
            }
            else if (configMsg.MsgType == ClientPcMessageType.EndInit)
            {
                // Success is written before IsInit changes, so an exception from the IsInit setter
                // still follows an already sent Success; only then is the Error reply written as
                // well.
                try
                {
                    Write(new Success());
                    IsInit = false;
                    // Sorting is moved off the reading thread so the next frame is not delayed;
                    // the sort runs concurrently with whatever reads the collections.
                    Task.Factory.StartNew(() =>
                    {
                        SortTransmitters();
                        SortObjects();
                    });
                    
                }
                catch (Exception e)
                {
                    Log.WriteLine($"EndInit error. {e}");
                    Write(new Error() { Description = e.Message });
                }
            } else if (configMsg.MsgType == ClientPcMessageType.MessagesList)
            {
                // The batch is applied in full before Success is sent. MessagesListReceived
                // catches errors per item, so Error is only sent when the list as a whole cannot
                // be processed.
                try
                {
                    MessagesListReceived(configMsg);
                    Write(new Success());
                }
                catch (Exception e)
                {
                    Log.WriteLine($"AddConnection error. {e}");
                    Write(new Error() { Description = e.Message });
                }
            } else if (configMsg.MsgType == ClientPcMessageType.KeepAliveFromServer)
            {
                // Only resets the counter; the _messageReceived flag set above already tells the
                // keep-alive callback that the server is alive.
                KeepAliveReceiveErrors = 0;
                return;
            } else
            {
                // An unknown top-level type is thrown rather than answered, so the server gets
                // neither Success nor Error for it.
                throw new Exception("Неверный тип сообщения");
            }

            
        }

        /// <summary>
        /// Applies each message of a batch in order, dispatching on MsgType to the matching
        /// handler. Every item has its own try block, so one failing item, including an unknown
        /// type that throws NotSupportedException, is logged and the rest of the list is still
        /// applied. Null entries are skipped. Order matters: for example, objects refer to
        /// transmitters and connections by ID, so those must already have been applied.
        /// </summary>
        private void MessagesListReceived(IClientPcMessage configMsg)
        {
            // Anything that is not a ClientPcMessagesList is logged and ignored, which leaves the
            // caller to send Success for it.
            if (!(configMsg is ClientPcMessagesList messagesList))
            {
                Log.WriteLine($"Не поддерживаемая команда. {configMsg.SerializeMessage()}");
                return;
            }

            // ReSharper disable once ForCanBeConvertedToForeach
            for (int i = 0; i < messagesList.Messages.Length; i++)
            {
                IClientPcMessage msg = messagesList.Messages[i];
                try
                {
                    if (msg != null)
                    {
                        // The five connection kinds share one AddConnection handler, which tells
                        // them apart by ProtocolType and Type rather than by MsgType.
                        if (msg.MsgType == ClientPcMessageType.AddIGuardTcpServer ||
                            msg.MsgType == ClientPcMessageType.AddIGuardCsdReceiver ||
                            msg.MsgType == ClientPcMessageType.AddSurgardTcpClient ||
                            msg.MsgType == ClientPcMessageType.AddSurgardComClient ||
                            msg.MsgType == ClientPcMessageType.AddMacroscopClient)
                        {
                            AddConnection(msg);
                        }
                        else if (msg.MsgType == ClientPcMessageType.DeleteConnection)
                        {
                            DeleteConnection(msg);
                        }
                        else if (msg.MsgType == ClientPcMessageType.ChangeIGuardTCPServer ||
                                 msg.MsgType == ClientPcMessageType.ChangeIGuardCSDReceiver ||
                                 msg.MsgType == ClientPcMessageType.ChangeSurgardTcpClient ||
                                 msg.MsgType == ClientPcMessageType.ChangeSurgardComClient ||
                                 msg.MsgType == ClientPcMessageType.ChangeMacroscopClient)
                        {
                            ChangeConnection(msg);
                        }
                        else if (msg.MsgType == ClientPcMessageType.AddTransmitter)
                        {
                            AddTransmitter(msg);
                        }
                        else if (msg.MsgType == ClientPcMessageType.DeleteTransmitter)
                        {
                            DeleteTransmitter(msg);
                        }
                        else if (msg.MsgType == ClientPcMessageType.ChangeTransmitter)
                        {
                            ChangeTransmitter(msg);
                        }
                        else if (msg.MsgType == ClientPcMessageType.AddObject)
                        {
                            AddObject(msg);
                        }
                        else if (msg.MsgType == ClientPcMessageType.DeleteObject)
                        {
                            DeleteObject(msg);
                        }
                        else if (msg.MsgType == ClientPcMessageType.ChangeObject)
                        {
                            ChangeObject(msg);
                        }
                        else if (msg.MsgType == ClientPcMessageType.ReceiveAlarm)
                        {
                            ReceiveAlarm(msg);
                        }
                        else if (msg.MsgType == ClientPcMessageType.SendedAlarm)
                        {
                            SendedAlarm(msg);
                        }
                        else if (msg.MsgType == ClientPcMessageType.ErrorSendedAlarm)
                        {
                            ErrorSendedAlarm(msg);
                        }
                        else if (msg.MsgType == ClientPcMessageType.AlarmsGroups)
                        {
                            AlarmsGroupsReceived(msg);
                        }
                        else if (msg.MsgType == ClientPcMessageType.AddAlarmInfo)
                        {
                            AddAlarmColor(msg);
                        }
                        else if (msg.MsgType == ClientPcMessageType.DeleteAlarmInfo)
                        {
                            DeleteAlarmColor(msg);
                        }
                        else if (msg.MsgType == ClientPcMessageType.ChangeAlarmInfo)
                        {
                            ChangeAlarmColor(msg);
                        }
                        else if (msg.MsgType == ClientPcMessageType.BeginInit)
                        {
                            // Nested BeginInit and EndInit only change local state; no Success is
                            // written for items inside a list.
                            IsInit = true;
                        }
                        else if (msg.MsgType == ClientPcMessageType.EndInit)
                        {
                            // This is where the keep-alive timer starts, so pinging begins only
                            // after the first complete initial transfer sent as a list.
                            IsInit = false;
                            StartKeepAliveTimer();
                            Task.Factory.StartNew(() =>
                            {
                                SortTransmitters();
                                SortObjects();
                            });

                        } else if (msg.MsgType == ClientPcMessageType.KeepAliveFromServer)
                        {
                            KeepAliveReceiveErrors = 0;
                        } else if (msg.MsgType == ClientPcMessageType.ServerInfo)
                        {
                            // A server that reports a lost database link ends the session with a
                            // message telling the user to restart the computer.
                            if(!((ServerInfo)msg).DBConnected)
                            {
                                Close("Нет связи с базой данных. Попробуйте перезапустить компьютер");
                            }
                        } else if (msg.MsgType == ClientPcMessageType.BeginSendUsersInfo)
                        {
                            // The ??= guards against a null list before clearing, so a new
                            // transfer always starts from an empty accumulator.
                            UsersInfo ??= new List<UserInfoModel>();
                            UsersInfo.Clear();
                        } else if (msg.MsgType == ClientPcMessageType.EndSendUsersInfo)
                        {

                            // The callback receives the same list instance that is cleared right
                            // after it returns, so it has to copy what it needs before returning.
                            UsersInfoLoadedCallback?.Invoke(UsersInfo);
                            // Clearing here, together with the clear at BeginSendUsersInfo, keeps
                            // entries from one request out of the next.
                            UsersInfo.Clear();
                            UsersInfoLoadedCallback = v => { };
                        } else if (msg.MsgType == ClientPcMessageType.UserInfo)
                        {
                            UserInfo userInfoAnswer = (UserInfo)msg;
                            // Each entry is wrapped with permissions built from the raw
                            // Permissions value and the login; entries are appended in arrival
                            // order with no duplicate check.
                            UsersInfo.Add(new UserInfoModel(new TordeMex.Domain.UserPermissions(userInfoAnswer.Permissions), userInfoAnswer.Login));
                        } else if (msg.MsgType == ClientPcMessageType.BeginSendAlarmsArchive)
                        {
                            AlarmsArchive ??= new List<AlarmViewModel>();
                            AlarmsArchive.Clear();
                        } else if (msg.MsgType == ClientPcMessageType.EndSendAlarmsArchive)
                        {
                            // As with the user list, the callback gets the live AlarmsArchive
                            // instance, which is emptied as soon as the callback returns.
                            AlarmsArchiveLoadedCallback?.Invoke(AlarmsArchive);
                            AlarmsArchive.Clear();
                            AlarmsArchiveLoadedCallback = v => { };
                        } else if (msg.MsgType == ClientPcMessageType.AlarmArchiveItem)
                        {
                            ArchiveItemReceived(msg);

                        } else
                        {
                            // Thrown inside the per-item try, so an unknown nested type is logged
                            // and the loop moves on to the next message.
                            throw new NotSupportedException();
                        }
                    }
                }
                catch (Exception e)
                {
                    // Errors are only logged; the caller still replies Success for the batch as a
                    // whole.
                    Log.WriteLine($"MessagesListReceived ERROR. {e}");
                }
                
            }
        }

        /// <summary>
        /// Adds a transmitter or updates the existing one with the same ID. Notifications are
        /// suspended while all fields are copied and raised together at the end, and a new
        /// transmitter is added to the shared collection only after it is fully populated, so
        /// observers never see it half-filled.
        /// </summary>
        private void AddTransmitter(IClientPcMessage configMsg)
        {
            if(!(configMsg is TransmitterMessages.Add recDev))
            {
                Log.WriteLine($"Не поддерживаемая команда. {configMsg.SerializeMessage()}");
                return;
            }
            // Starts by assuming the ID is new; finding an existing transmitter switches the
            // handler into update mode on that instance.
            bool newDev = true;
            TransmitterInfoModel dev = new TransmitterInfoModel() {ID = recDev.ID};
            // IDs are compared with ==, so the first transmitter with the same ID wins; duplicates
            // in the collection are not merged.
            TransmitterInfoModel existingTransmitter = _appController.Transmitters.FirstOrDefault(tr => tr.ID == dev.ID);
            if (existingTransmitter != null)
            {
                dev = existingTransmitter;
                newDev = false;
            }
            // Suspends change notifications so the many assignments below produce one refresh in
            // ResumeNotifyChangedAndRaise instead of one per property.
            dev.StopNotifyChanged();
            dev.Handled = recDev.Handled;
            dev.BufferSize = recDev.BufferSize;
            dev.ChannelsStatus = recDev.ChannelsStatus;
            dev.CurrentChannelNum = recDev.CurrentChannelNum;
            dev.Description = recDev.Description;
            dev.FirstConnectTime = recDev.FirstConnectTime;
            dev.LastMessageTime = recDev.LastMessageTime;
            dev.LostConnectTime = recDev.LostConnectTime;
            dev.ZoneCount = recDev.ZoneCount;
            dev.SWVersion = recDev.SWVersion;
            dev.SWRevision = recDev.SWRevision;
            dev.Password = recDev.Password;
            dev.IsConnected = recDev.IsConnected;
            dev.ReconnectWait = recDev.ReconnectWait;
            dev.GPRSTimeout = recDev.GPRSTimeout;
            dev.CSDTimeout = recDev.CSDTimeout;
            dev.GSMLevel = recDev.GSMLevel;
            dev.GSMErrorsLevel = recDev.GSMErrorsLevel;
            // The wire value is in tenths of a volt; for example, a received 124 becomes 12.4.
            dev.Voltage = recDev.Voltage / 10.0;
            dev.PowerAvailable = recDev.PowerAvailable;
            dev.PowerAvailableControlling = recDev.PowerAvailableControlling;
            dev.TamperControlling = recDev.TamperControlling;
            dev.TamperIsOpen = recDev.TamperIsOpen;
            dev.VoltageAvailable = recDev.VoltageAvailable;
            dev.VoltageAvailableControlling = recDev.VoltageAvailableControlling;
            dev.SimNumOne = recDev.SimNumOne;
            dev.SimNumTwo = recDev.SimNumTwo;
            dev.IP = recDev.IP;
            dev.ResumeNotifyChangedAndRaise();
            // Only a transmitter that was not already in the collection is added, so a repeated
            // Add for the same ID never duplicates it.
            if (newDev)
            {
                _appController.Transmitters.Add(dev);
            }
        }

        /// <summary>
        /// Updates the transmitter with the message's ID. Unlike AddTransmitter, an unknown ID is
        /// first added as a bare instance and then filled in, so observers can see it before its
        /// fields are set. The fields and the Voltage scaling by 10 match AddTransmitter.
        /// </summary>
        private void ChangeTransmitter(IClientPcMessage configMsg)
        {

            
            if(!(configMsg is TransmitterMessages.Change recDev))
            {
                Log.WriteLine($"Не поддерживаемая команда. {configMsg.SerializeMessage()}");
                return;
            }
            uint id = recDev.ID;
            TransmitterInfoModel tran = _appController.Transmitters.FirstOrDefault(tr => tr.ID == id);
            if (tran == null)
            {
                tran = new TransmitterInfoModel() {ID = id};
                _appController.Transmitters.Add(tran);
            }
            // Notifications stay suspended until every field, including Voltage, has been copied.
            tran.StopNotifyChanged();
            tran.Handled = recDev.Handled;
            tran.BufferSize = recDev.BufferSize;
            tran.ChannelsStatus = recDev.ChannelsStatus;
            tran.CurrentChannelNum = recDev.CurrentChannelNum;
            tran.Description = recDev.Description;
            tran.FirstConnectTime = recDev.FirstConnectTime;
            tran.LastMessageTime = recDev.LastMessageTime;
            tran.LostConnectTime = recDev.LostConnectTime;
            tran.ZoneCount = recDev.ZoneCount;
            tran.SWVersion = recDev.SWVersion;
            tran.SWRevision = recDev.SWRevision;
            tran.Password = recDev.Password;
            tran.IsConnected = recDev.IsConnected;
            tran.ReconnectWait = recDev.ReconnectWait;
            tran.GPRSTimeout = recDev.GPRSTimeout;
            tran.CSDTimeout = recDev.CSDTimeout;
            tran.GSMLevel = recDev.GSMLevel;
            tran.GSMErrorsLevel = recDev.GSMErrorsLevel;
            tran.Voltage = recDev.Voltage / 10.0;
            tran.PowerAvailable = recDev.PowerAvailable;
            tran.PowerAvailableControlling = recDev.PowerAvailableControlling;
            tran.TamperControlling = recDev.TamperControlling;
            tran.TamperIsOpen = recDev.TamperIsOpen;
            tran.VoltageAvailable = recDev.VoltageAvailable;
            tran.VoltageAvailableControlling = recDev.VoltageAvailableControlling;
            tran.SimNumOne = recDev.SimNumOne;
            tran.IP = recDev.IP;
            tran.SimNumTwo = recDev.SimNumTwo;
            tran.ResumeNotifyChangedAndRaise();

        }

        /// <summary>
        /// Removes a transmitter together with every object attached to it from the shared Objects
        /// collection. The transmitter's own Objects list is left as it is, and an unknown ID does
        /// nothing.
        /// </summary>
        private void DeleteTransmitter(IClientPcMessage configMsg)
        {
            if(!(configMsg is TransmitterMessages.Delete recDev))
            {
                Log.WriteLine($"Не поддерживаемая команда. {configMsg.SerializeMessage()}");
                return;
            }
            uint id = recDev.ID;
            TransmitterInfoModel tran = _appController.Transmitters.FirstOrDefault(tr => tr.ID == id);
            if (tran!=null)
            {
                // The objects are removed from the global list first, so no object remains that
                // points to a transmitter no longer in Transmitters.
                for (int i = 0; i < tran.Objects.Count; i++)
                {
                    _appController.Objects.Remove(tran.Objects[i]);
                }
                _appController.Transmitters.Remove(tran);
            }
        }

        /// <summary>
        /// Adds an object received from the server. A repeated IDDB is ignored. The object is
        /// linked to its transmitter, its routes are resolved to connections, and it is put both in
        /// the global list and in the transmitter's own Objects list.
        /// </summary>
        private void AddObject(IClientPcMessage configMsg)
        {
            if (!(configMsg is ObjectMessages.Add recObj))
            {
                Log.WriteLine($"Не поддерживаемая команда. {configMsg.SerializeMessage()}");
                return;
            }
            // If no known transmitter has the ID, a new one is created only to hold the object; it
            // is not added to _appController.Transmitters.
            TransmitterInfoModel dev = _appController.Transmitters.FirstOrDefault(tr => tr.ID == recObj.TransmitterID)
                                           ?? new TransmitterInfoModel()
                                           {
                                               ID = recObj.TransmitterID
                                           };

            // IDDB is the identity used for objects throughout this class; an Add for an IDDB
            // already present is dropped without updating the existing object.
            ObjectModel exModel = _appController.Objects.FirstOrDefault(m => m.IDDB == recObj.IDDB);
            if (exModel != null)
            {
                return;
            }

            // When MacroscopEnable is false the object receives MacroscopRouteModel.GetDefault()
            // and the five Macroscop IDs in the message are ignored.
            ObjectModel newObj = new ObjectModel(recObj.IDDB, recObj.Type, recObj.Number, recObj.Description, recObj.Handled, dev, null,
                                                 recObj.MacroscopEnable ?
                                                 new MacroscopRouteModel(recObj.MacroscopConnectionID,
                                                                         recObj.MacroscopWorkplaceID,
                                                                         recObj.MacroscopDuplicationWorkplaceID,
                                                                         recObj.MacroscopReserveWorkplaceID,
                                                                         recObj.MacroscopProfileID)
                                                : MacroscopRouteModel.GetDefault());
            // Route IDs are resolved against known connections; any ID with no matching connection
            // is silently left out. With null Routes the object keeps whatever Routes the
            // constructor set.
            if (recObj.Routes != null)
                newObj.Routes = _appController.Connections.Where(c => recObj.Routes.Contains(c.ID)).ToList(); 

            // Registering the object in both places keeps the global list and the transmitter's
            // list in step; DeleteObject and DeleteTransmitter rely on this.
            _appController.Objects.Add(newObj);
            dev.Objects.Add(newObj);

        }

        /// <summary>
        /// Updates the object with the message's IDDB and ignores unknown IDs. When the transmitter
        /// ID changes, the object moves from the old transmitter's list to the new one's. Its
        /// routes are rebuilt from the message's connection IDs, and the Macroscop route is
        /// replaced unconditionally from the message fields.
        /// </summary>
        private void ChangeObject(IClientPcMessage configMsg)
        {
            if (!(configMsg is ObjectMessages.Change recObj))
            {
                Log.WriteLine($"Не поддерживаемая команда. {configMsg.SerializeMessage()}");
                return;
            }
            ObjectModel objToChange = _appController.Objects.FirstOrDefault(o => o.IDDB == recObj.IDDB);
            // Unlike transmitters, an unknown object is not created on Change; the message is
            // dropped.
            if (objToChange == null)
            {
                return;
            }

            objToChange.Type = recObj.Type;
            objToChange.Number = recObj.Number;
            objToChange.Description = recObj.Description;
            objToChange.Handled = recObj.Handled;
            
            // The old transmitter loses the object before the new one is looked up. A transmitter
            // ID that no known transmitter has creates a detached transmitter, as in AddObject.
            if (objToChange.Transmitter.ID != recObj.TransmitterID)
            {
                objToChange.Transmitter.Objects.Remove(objToChange);
                objToChange.Transmitter = _appController.Transmitters.FirstOrDefault(tr => tr.ID == recObj.TransmitterID)
                                          ?? new TransmitterInfoModel()
                                          {
                                              ID = recObj.TransmitterID
                                          };
                objToChange.Transmitter.Objects.Add(objToChange);
            }
            // The previous route list is emptied before it is replaced, so anything else still
            // holding that list instance also sees it empty.
            objToChange.Routes.Clear();
            objToChange.Routes = _appController.Connections.Where(c => recObj.Routes.Contains(c.ID)).ToList();
            objToChange.RaiseChanged();

            // The route is rebuilt even when the message's MacroscopEnable is false, so the object
            // then carries whatever IDs the message holds.
            objToChange.MacroscopRoute = new MacroscopRouteModel(recObj.MacroscopConnectionID
                                                               , recObj.MacroscopWorkplaceID
                                                               , recObj.MacroscopDuplicationWorkplaceID
                                                               , recObj.MacroscopReserveWorkplaceID
                                                               , recObj.MacroscopProfileID);
        }

        /// <summary>
        /// Removes the object with the message's IDDB from the global list and from its
        /// transmitter's list; an unknown IDDB does nothing.
        /// </summary>
        private void DeleteObject(IClientPcMessage configMsg)
        {
            // A direct cast is used here, unlike the pattern checks in the other handlers, so a
            // message of another type throws and is logged by the per-item catch in
            // MessagesListReceived.
            ObjectMessages.Delete recObj = (ObjectMessages.Delete)configMsg;
            if(recObj == null)
            {
                Log.WriteLine($"Не поддерживаемая команда. {configMsg.SerializeMessage()}");
                return;
            }
            ObjectModel objToDelete = _appController.Objects.FirstOrDefault(om => om.IDDB == recObj.IDDB);
            if (objToDelete == null)
            {
                return;
            }
            // Both lists are updated so the object is gone from the global view and from its
            // transmitter's view.
            _appController.Objects.Remove(objToDelete);
            objToDelete.Transmitter.Objects.Remove(objToDelete);

        }

        /// <summary>
        /// Adds a connection with a new ID and ignores a repeated one. Common fields are copied
        /// first. The protocol and transport then select which message subtype is read for the
        /// port, timeout and serial settings. For ProtocolTypes.Macroscop a full cluster model is
        /// also built and added to MacroscopClusters.
        /// </summary>
        private void AddConnection(IClientPcMessage configMsg)
        {
            if(!(configMsg is TordeMex.ConfigurationMessages.Connections.Add receiveCommand))
            {
                Log.WriteLine($"Не поддерживаемая команда. {configMsg.SerializeMessage()}");
                return;
            }

            // An ID that is already known is dropped without updating the existing connection,
            // which is ChangeConnection's job.
            if(_appController.Connections.FirstOrDefault(ci => ci.ID == receiveCommand.ID) != null)
            {
                return;
            }


            ConnectionInfoModel connection = new ConnectionInfoModel();
            connection.ID = receiveCommand.ID;
            connection.Type = receiveCommand.Type;
            connection.IsStarted = receiveCommand.IsStarted;
            connection.ProtocolType = receiveCommand.ProtocolType;
            connection.IsUsed = receiveCommand.IsUsed;
            connection.Description = receiveCommand.Description;

            // The casts below assume MsgType and the ProtocolType/Type pair agree; a mismatch
            // throws InvalidCastException, which the per-item catch logs, and the connection is
            // then not added.
            switch (connection.ProtocolType)
            {
                case ProtocolTypes.IGuard:
                {
                    if (receiveCommand.Type == ConnectionTypes.TCPServer)
                    {
                        AddIGuardTCPServer add = (AddIGuardTCPServer)receiveCommand;
                        connection.TCPPort = add.Port;
                        connection.ReconnectTimeout = add.ReconnectTimeout;
                        connection.SendConnectedAtStartedServer = add.SendConnectedAtStart;
                        connection.SendLostConnectionTimeout = add.SendLostConnectTimeout;
                    }
                    else if (receiveCommand.Type == ConnectionTypes.CSDReceiver)
                    {
                        AddIGuardCSDReceiver add = (AddIGuardCSDReceiver)receiveCommand;
                        connection.ComPort = add.Port;
                        connection.ReconnectTimeout = add.ReconnectTimeout;
                        connection.SendConnectedAtStartedServer = add.SendConnectedAtStart;
                        connection.SendLostConnectionTimeout = add.SendLostConnectTimeout;
                    }

                    break;
                }   
                // Only TCPClient and COMClient are handled; any other Surgard transport keeps just
                // the common fields.
                case ProtocolTypes.Surgard:
                {
                    switch (connection.Type)
                    {
                        case ConnectionTypes.TCPClient:
                            AddSurgardTCPClient addTCP = (AddSurgardTCPClient)receiveCommand;
                            connection.KeepAliveTimeout = addTCP.KeepAliveTimeout;
                            connection.IP = addTCP.IP;
                            connection.TCPPort = addTCP.Port;
                            break;
                        
                        case ConnectionTypes.COMClient:
                            AddSurgardCOMClient addCom = (AddSurgardCOMClient)receiveCommand;
                            connection.KeepAliveTimeout = addCom.KeepAliveTimeout;
                            connection.ComPort = addCom.Port;
                            connection.COMBaudRate = addCom.BaudRate;
                            connection.DataBits = addCom.DataBits;
                            connection.StopBits = addCom.StopBits;
                            break;
                    }
                    break;
                }
                    
                // The server sends the cluster as parallel arrays indexed by server and by
                // workplace, so every array in a group must have the same length as ServersIP or
                // WorkplaceIP. A shorter one throws IndexOutOfRangeException.
                case ProtocolTypes.Macroscop:
                {

                    AddMacroscop add = (AddMacroscop)receiveCommand;

                    // Capacities are taken from the IP arrays, which also set the loop bounds
                    // below.
                    List<MacroscopServerModel> serversList = new List<MacroscopServerModel>(add.ServersIP.Length);
                    List<MacroscopWorkplaceModel> workplacesList = new List<MacroscopWorkplaceModel>(add.WorkplaceIP.Length);

                    // Each server is assembled from position i of nine parallel arrays, from its
                    // ID through to its availability flag.
                    for(int i = 0; i < add.ServersIP.Length; i++)
                    {
                        MacroscopServerModel server = new MacroscopServerModel(add.ServersID[i],
                                                                               add.ServersIP[i],
                                                                               add.ServersPorts[i],
                                                                               add.ServersLogins[i],
                                                                               add.ServersPasswords[i],
                                                                               add.ServersDescriptions[i],
                                                                               add.ServersNotes[i],
                                                                               add.ServersVersions[i],
                                                                               add.ServersAvailable[i]
                                                                               );
                        serversList.Add(server);
                    }

                    // Monitor data is jagged: WorkplaceMonitorNumbers[i] gives the monitor count
                    // for workplace i, and the description and enabled arrays at [i] must have at
                    // least that many entries.
                    for(int i = 0; i < add.WorkplaceIP.Length; i++)
                    {
                        MacroscopWorkplaceMonitorModel[] mons = new MacroscopWorkplaceMonitorModel[add.WorkplaceMonitorNumbers[i].Length];
                        for(int j = 0; j < mons.Length; j++)
                        {
                            mons[j] = new MacroscopWorkplaceMonitorModel(add.WorkplaceMonitorNumbers[i][j],
                                                                         add.WorkplaceMonitorDescriptions[i][j],
                                                                         add.WorkplaceMonitorEnabled[i][j]
                                                                         );
                        }

                        MacroscopWorkplaceModel wp = new MacroscopWorkplaceModel(
                            add.WorkplacesID[i],
                            add.WorkplaceIP[i],
                            add.WorkplaceLogins[i],
                            add.WorkplaceDescriptions[i],
                            add.WorkplaceUseLoginToRequest[i],
                            add.WorkplaceAutoIncrementMonitor[i],
                            mons
                            
                            );

                        workplacesList.Add(wp);
                    }

                    // Each profile arrives as an array whose first two elements are passed to
                    // MacroscopClusterProfileModel. The final false is a constructor flag passed
                    // as a literal.
                    _appController.MacroscopClusters.Add(new MacroscopClusterModel(
                        add.ID,
                        add.ProtocolType,
                        add.Type,
                        add.IsStarted,
                        add.Description,
                        add.IsUsed,
                        serversList,
                        workplacesList,
                        add.ClusterProfiles.Select(p => new MacroscopClusterProfileModel(p[0], p[1])).ToArray(),
                        false
                        ));
                    _appController.OnMacroscopConnectionsChanged();
                    break;
                    
                }
            }


            // The plain ConnectionInfoModel is added for every protocol, including Macroscop, so
            // Connections always holds an entry with this ID; DeleteConnection relies on that to
            // find the cluster.
            _appController.Connections.Add(connection);

        }

        /// <summary>
        /// Updates the connection with the message's ID and logs an unknown ID. Notifications are
        /// suspended, common fields are copied, and the protocol-specific fields follow through
        /// casts to the matching Change subtypes. Notifications are then raised once. For Macroscop
        /// the cluster in MacroscopClusters is refreshed from the message's parallel arrays.
        /// </summary>
        private void ChangeConnection(IClientPcMessage configMsg)
        {

                if(!(configMsg is TordeMex.ConfigurationMessages.Connections.Change receiveCommand))
                {
                    Log.WriteLine($"Не поддерживаемая команда. {configMsg.SerializeMessage()}");
                    return;
                }

                uint id = receiveCommand.ID;
                ConnectionInfoModel connection = _appController.Connections.FirstOrDefault(c => c.ID == id);
                if(connection == null)
                {
                    Log.WriteLine($"Подключение с данным ID={id} не найдено");
                    return;
                }
                // Notifications stay suspended for the whole update, including the Macroscop
                // branch, and are raised once at the end of the method.
                connection.StopNotifyChanged();
                connection.Type = receiveCommand.Type;
                connection.ProtocolType = receiveCommand.ProtocolType;
                connection.IsUsed = receiveCommand.IsUsed;
                connection.Description = receiveCommand.Description;
                connection.IsStarted = receiveCommand.IsStarted;

            // The switch uses the ProtocolType just copied from the message, so a change of
            // protocol is handled according to the new protocol.
            switch(connection.ProtocolType)
            {
                case ProtocolTypes.IGuard:
                {
                    // ChangeIGuard holds the fields shared by both IGuard transports; the port is
                    // then read from the concrete TCPServer or CSDReceiver message.
                    ChangeIGuard specMsg = (ChangeIGuard)configMsg;
                    connection.ReconnectTimeout = specMsg.ReconnectTimeout;
                    connection.SendConnectedAtStartedServer = specMsg.SendConnectedAtStart;
                    connection.SendLostConnectionTimeout = specMsg.SendLostConnectTimeout;

                    switch(connection.Type)
                    {
                        case ConnectionTypes.TCPServer:
                            connection.TCPPort = ((ChangeIGuardTCPServer)specMsg).Port;
                            break;
                        case ConnectionTypes.CSDReceiver:
                            connection.ComPort = ((ChangeIGuardCSDReceiver)specMsg).Port;
                            break;
                    }
                    break;
                }
                case ProtocolTypes.Surgard:
                {
                    // ChangeSurgard holds the shared keep-alive timeout; the TCP and COM subtypes
                    // add their transport fields.
                    ChangeSurgard specMsg = (ChangeSurgard)configMsg;
                    connection.KeepAliveTimeout = specMsg.KeepAliveTimeout;
                    switch(connection.Type)
                    {
                        case ConnectionTypes.TCPClient:
                            ChangeSurgardTcpClient tcpClient = (ChangeSurgardTcpClient)specMsg;
                            connection.TCPPort = tcpClient.Port;
                            connection.IP = tcpClient.IP;
                            break;
                        case ConnectionTypes.COMClient:
                            ChangeSurgardComClient comClient = (ChangeSurgardComClient)specMsg;
                            connection.ComPort = comClient.Port;
                            connection.COMBaudRate = comClient.BaudRate;
                            connection.DataBits = comClient.DataBits;
                            connection.StopBits = comClient.StopBits;
                            break;
                    }
                    break;
                }
                case ProtocolTypes.Macroscop:
                {
                    // The server and workplace arrays are rebuilt in the same way as in
                    // AddConnection and have the same requirement of equal lengths.
                    ChangeMacroscop msg = (ChangeMacroscop)configMsg;


                    List<MacroscopServerModel> serversList = new List<MacroscopServerModel>(msg.ServersIP.Length);
                    List<MacroscopWorkplaceModel> workplacesList = new List<MacroscopWorkplaceModel>(msg.WorkplaceIP.Length);

                    for(int i = 0; i < msg.ServersIP.Length; i++)
                    {
                        MacroscopServerModel server = new MacroscopServerModel(msg.ServersID[i],
                                                                               msg.ServersIP[i],
                                                                               msg.ServersPorts[i],
                                                                               msg.ServersLogins[i],
                                                                               msg.ServersPasswords[i],
                                                                               msg.ServersDescriptions[i],
                                                                               msg.ServersNotes[i],
                                                                               msg.ServersVersions[i],
                                                                               msg.ServersAvailable[i]
                                                                               );
                        serversList.Add(server);
                    }

                    for(int i = 0; i < msg.WorkplaceIP.Length; i++)
                    {
                        MacroscopWorkplaceMonitorModel[] mons = new MacroscopWorkplaceMonitorModel[msg.WorkplaceMonitorNumbers[i].Length];
                        for(int j = 0; j < mons.Length; j++)
                        {
                            mons[j] = new MacroscopWorkplaceMonitorModel(msg.WorkplaceMonitorNumbers[i][j],
                                                                         msg.WorkplaceMonitorDescriptions[i][j],
                                                                         msg.WorkplaceMonitorEnabled[i][j]
                                                                         );
                        }

                        MacroscopWorkplaceModel wp = new MacroscopWorkplaceModel(
                            msg.WorkplacesID[i],
                            msg.WorkplaceIP[i],
                            msg.WorkplaceLogins[i],
                            msg.WorkplaceDescriptions[i],
                            msg.WorkplaceUseLoginToRequest[i],
                            msg.WorkplaceAutoIncrementMonitor[i],
                            mons

                            );

                        workplacesList.Add(wp);
                    }

                    // The cluster is looked up after the lists are built, so a missing cluster
                    // still costs the full parse before it is logged.
                    MacroscopClusterModel existingCluster = (from m in _appController.MacroscopClusters
                                                  where m.ID == msg.ID
                                                  select m).FirstOrDefault();
                    // When no cluster has this ID the break skips Refresh, but the plain
                    // connection fields above are still applied and notified.
                    if (existingCluster == null)
                    {
                        Log.WriteLine($"Подключение Macroscop с данным ID={id} не найдено");
                        break;
                    }

                    // Profiles are built the same way as in AddConnection, from the first two
                    // elements of each received array.
                    MacroscopClusterProfileModel[] profiles = msg.ClusterProfiles.Select(p => new MacroscopClusterProfileModel(p[0], p[1])).ToArray();

                    existingCluster.Refresh(msg.IsStarted, msg.Description, msg.IsUsed, serversList, workplacesList, profiles);
                    _appController.OnMacroscopConnectionsChanged();


                    break;
                }
            }

                // Runs for every protocol, including the Macroscop case where the cluster was
                // missing.
                connection.ResumeNotifyChangedAndRaise();
            
        }

        /// <summary>
        /// Removes the connection with the message's ID. When it is a Macroscop connection, the
        /// cluster with the same ID is removed from MacroscopClusters as well and listeners are
        /// told. An unknown ID does nothing.
        /// </summary>
        private void DeleteConnection(IClientPcMessage configMsg)
        {
            if(!(configMsg is TordeMex.ConfigurationMessages.Connections.Delete receiveCommand))
            {
                Log.WriteLine($"Не поддерживаемая команда. {configMsg.SerializeMessage()}");
                return;
            }
            uint id = receiveCommand.ID;
            ConnectionInfoModel connection =_appController.Connections.FirstOrDefault(conn => conn.ID == id);
            if(connection!=null)
            {

                _appController.Connections.Remove(connection);
            }
            // With an unknown ID, connection is null, the ?. makes the protocol comparison false,
            // and no cluster is touched.
            if(connection?.ProtocolType == ProtocolTypes.Macroscop)
            {
                _appController.MacroscopClusters.Remove(m=>m.ID == id);
                _appController.OnMacroscopConnectionsChanged();
            }

        }

        /// <summary>
        /// Records a live alarm, keyed by its ID. An unknown ID adds a new AlarmViewModel to the
        /// collection before its fields are filled; a known ID is overwritten in place. Its
        /// description is then taken from the first alarm colour whose Code and Attribute match.
        /// </summary>
        private void  ReceiveAlarm(IClientPcMessage configMsg)
        {
            if(!(configMsg is Receive receiveCommand))
            {
                Log.WriteLine($"Не поддерживаемая команда. {configMsg.SerializeMessage()}");
                return;
            }
            AlarmViewModel alarmView;
            AlarmViewModel existingAlarm = _appController.Alarms.FirstOrDefault(m => m.ID == receiveCommand.ID);
            // A send report handled by SendedAlarm may already have created an alarm holding only
            // this ID; it is then completed here instead of being duplicated.
            if (existingAlarm == null)
            {
                alarmView = new AlarmViewModel();
                _appController.Alarms.Add(alarmView);
            }
            else
            {
                alarmView = existingAlarm;
            }

            alarmView.ID = receiveCommand.ID;
            alarmView.ObjectID = receiveCommand.ObjectID;
            alarmView.ObjectNumber = receiveCommand.ObjectNum;
            alarmView.AlarmTime = receiveCommand.EventTime;
            alarmView.ReceiveTime = receiveCommand.ReceiveTime;
            alarmView.Code = receiveCommand.Code;
            alarmView.Attribute = receiveCommand.Attribute;
            alarmView.SectionNumber = receiveCommand.SectionNum;
            alarmView.ZoneNumber = receiveCommand.ZoneNumber;

            // The lookup uses the values just copied into alarmView, so the match depends on the
            // received Code and Attribute.
            AlarmColor alarmColor = _appController.AlarmsColors.FirstOrDefault(ac => ac.Code == alarmView.Code && ac.Attribute == alarmView.Attribute);

            // With no matching colour, an existing alarm keeps its previous description instead of
            // being reset.
            if (alarmColor != null)
            {
                alarmView.AlarmDescription = alarmColor;
            }

        }

        /// <summary>
        /// Records that an alarm was forwarded over a connection. An unknown alarm ID creates an
        /// alarm holding only that ID, which a later ReceiveAlarm completes. The per-connection
        /// entry is updated if one exists for the connection ID, otherwise a new one is added.
        /// </summary>
        private void SendedAlarm(IClientPcMessage configMsg)
        {
            if(!(configMsg is Sended receiveCommand))
            {
                Log.WriteLine($"Не поддерживаемая команда. {configMsg.SerializeMessage()}");
                return;
            }
            AlarmViewModel alarm = _appController.Alarms.FirstOrDefault(m => m.ID == receiveCommand.ID);
            // A placeholder is created so the report is not lost; ReceiveAlarm fills in the rest
            // later.
            if (alarm == null)
            {
                alarm = new AlarmViewModel() { ID = receiveCommand.ID };
                _appController.Alarms.Add(alarm);
            }

            // Only one entry is kept per connection, so a repeated report for the same connection
            // overwrites its time and status.
            InfoAboutSendAlarmModel exInfo = alarm.SendedInfo.FirstOrDefault(inf => inf.Connection.ID == receiveCommand.SendedConnectionID);

            if(exInfo != null)
            {
                exInfo.SendedTime = receiveCommand.SendedTime;
                exInfo.Status = receiveCommand.Status;
                return;
            }
            // The connection is resolved by ID and can be null when no known connection matches;
            // the entry is still added.
            InfoAboutSendAlarmModel info = new InfoAboutSendAlarmModel(_appController.Connections.FirstOrDefault(c => c.ID == receiveCommand.SendedConnectionID),
                                                        receiveCommand.SendedTime, receiveCommand.Status);
            alarm.SendedInfo.Add(info);
        }

        /// <summary>
        /// Handles failed forwards exactly like SendedAlarm: same placeholder creation, the same
        /// per-connection update-or-add, with the failure carried in Status.
        /// </summary>
        private void ErrorSendedAlarm(IClientPcMessage configMsg)
        {
            if(!(configMsg is ErrorSended receiveCommand))
            {
                Log.WriteLine($"Не поддерживаемая команда. {configMsg.SerializeMessage()}");
                return;
            }
            // An alarm the client has not yet seen gets a placeholder with only its ID, as in
            // SendedAlarm.
            AlarmViewModel alarm = _appController.Alarms.FirstOrDefault(m => m.ID == receiveCommand.ID);
            if(alarm == null)
            {
                alarm = new AlarmViewModel() {ID = receiveCommand.ID};
                _appController.Alarms.Add(alarm);
            }

            InfoAboutSendAlarmModel exInfo = alarm.SendedInfo.FirstOrDefault(inf => inf.Connection.ID == receiveCommand.SendedConnectionID);

            if (exInfo != null)
            {
                exInfo.SendedTime = receiveCommand.SendedTime;
                exInfo.Status = receiveCommand.Status;
                return;
            }

            InfoAboutSendAlarmModel info = new InfoAboutSendAlarmModel(_appController.Connections.FirstOrDefault(c => c.ID == receiveCommand.SendedConnectionID),
                                                                       receiveCommand.SendedTime, receiveCommand.Status);
            alarm.SendedInfo.Add(info);
        }

        /// <summary>
        /// Adds a colour and description rule for one protocol, code and attribute. Group IDs are
        /// resolved against the known AlarmsGroups and unknown IDs are dropped. No check is made
        /// for an existing rule with the same ID.
        /// </summary>
        private void AddAlarmColor(IClientPcMessage configMsg)
        {
            if(!(configMsg is TordeMex.ConfigurationMessages.AlarmInfo.Add receiveCommand))
            {
                Log.WriteLine($"Не поддерживаемая команда. {configMsg.SerializeMessage()}");
                return;
            }

            // Groups must already have been received through AlarmsGroupsReceived, or they are
            // missing from the new colour's list.
            AlarmColor color = new AlarmColor(receiveCommand.ID,
                                              receiveCommand.Protocol,
                                              receiveCommand.Code,
                                              receiveCommand.Attribute,
                                              receiveCommand.Description,
                                              receiveCommand.Color,
                                              _appController.AlarmsGroups.Where(ag => receiveCommand.GroupsID.Contains(ag.ID)).ToList());

            _appController.AlarmsColors.Add(color);
        }

        /// <summary>
        /// Updates only Color, Description and Groups of the rule with this ID. Protocol, Code and
        /// Attribute stay as they were, and an unknown ID does nothing.
        /// </summary>
        private void ChangeAlarmColor(IClientPcMessage configMsg)
        {
            if(!(configMsg is TordeMex.ConfigurationMessages.AlarmInfo.Change receiveCommand))
            {
                Log.WriteLine($"Не поддерживаемая команда. {configMsg.SerializeMessage()}");
                return;
            }

            // The first colour with the ID is changed; colours are matched by ID here but by Code
            // and Attribute when alarms look them up.
            AlarmColor color = _appController.AlarmsColors.FirstOrDefault(ac => ac.ID == receiveCommand.ID);
            if(color != null)
            {
                color.Color = receiveCommand.Color;
                color.Description = receiveCommand.Description;
                color.Groups = _appController.AlarmsGroups.Where(ag => receiveCommand.GroupsID.Contains(ag.ID)).ToList();
            }

        }

        /// <summary>
        /// Removes the rule with this ID if it exists. Alarms that already reference the colour
        /// keep their AlarmDescription.
        /// </summary>
        private void DeleteAlarmColor(IClientPcMessage configMsg)
        {
            if(!(configMsg is TordeMex.ConfigurationMessages.AlarmInfo.Delete receiveCommand))
            {
                Log.WriteLine($"Не поддерживаемая команда. {configMsg.SerializeMessage()}");
                return;
            }

            AlarmColor colorToDelete = _appController.AlarmsColors.FirstOrDefault(ac => ac.ID == receiveCommand.ID);
            if(colorToDelete !=null)
            {
                _appController.AlarmsColors.Remove(colorToDelete);
            }
        }

        /// <summary>
        /// Builds one archive entry as a new AlarmViewModel and appends it to AlarmsArchive, not to
        /// the live alarm list, so archive loads never disturb current alarms. The object number is
        /// looked up locally, the send reports are copied, and a description is attached when a
        /// colour matches.
        /// </summary>
        private void ArchiveItemReceived(IClientPcMessage configMsg)
        {
            if(!(configMsg is TordeMex.ConfigurationMessages.Events.ArchiveItem receiveCommand))
            {
                Log.WriteLine($"Не поддерживаемая команда. {configMsg.SerializeMessage()}");
                return;
            }
            // ObjectNumber falls back to 0 when no known object has the received ObjectID, for
            // example an object deleted after the event.
            AlarmViewModel alarmView = new AlarmViewModel()
            {
                ID = receiveCommand.ID,
                ObjectID = receiveCommand.ObjectID,
                ObjectNumber = _appController.Objects.FirstOrDefault(obj => obj.IDDB == receiveCommand.ObjectID)?.Number ?? 0,
                AlarmTime = receiveCommand.EventTime,
                ReceiveTime = receiveCommand.ReceiveTime,
                Code = receiveCommand.Code,
                Attribute = receiveCommand.Attribute,
                SectionNumber = receiveCommand.SectionNum,
                ZoneNumber = receiveCommand.ZoneNumber
            };

            // A null SendedInfo is accepted and leaves the entry without send reports.
            if(receiveCommand.SendedInfo != null)
            {
                for(int i = 0; i < receiveCommand.SendedInfo.Count; i++)
                {
                    Sended sendInfo = receiveCommand.SendedInfo[i];
                    InfoAboutSendAlarmModel info = new InfoAboutSendAlarmModel(_appController.Connections.FirstOrDefault(c => c.ID == sendInfo.SendedConnectionID),
                                                                sendInfo.SendedTime, sendInfo.Status);
                    alarmView.SendedInfo.Add(info);
                }
            }

            // Same lookup as in ReceiveAlarm: the first colour with equal Code and Attribute.
            AlarmColor alarmColor = _appController.AlarmsColors.FirstOrDefault(ac => ac.Code == alarmView.Code && ac.Attribute == alarmView.Attribute);

            if(alarmColor != null)
            {
                alarmView.AlarmDescription = alarmColor;
            }

            // The entry becomes visible to the caller only when EndSendAlarmsArchive passes the
            // whole list to the stored callback.
            AlarmsArchive.Add(alarmView);
        }

        /// <summary>
        /// Appends the received group ID and name pairs to AlarmsGroups without clearing it first;
        /// Reinitialize is what empties the list before a fresh transfer.
        /// </summary>
        private void AlarmsGroupsReceived(IClientPcMessage configMsg)
        {
            if(!(configMsg is TordeMex.ConfigurationMessages.AlarmInfo.AlarmsGroups receiveCommand))
            {
                Log.WriteLine($"Не поддерживаемая команда. {configMsg.SerializeMessage()}");
                return;
            }

            _appController.AlarmsGroups.AddRange(receiveCommand.Groups.Select(pair=> new AlarmGroup(pair.Key, pair.Value)));
        }

        /// <summary>
        /// Sends one message: the serialized JSON is encoded as UTF-8 and prefixed with its length
        /// as a two-byte unsigned value in the machine's byte order. For example, a 300-byte
        /// payload (0x012C) is sent as 0x2C 0x01 and then the 300 bytes on a little-endian machine.
        /// The (ushort) cast keeps only the low 16 bits, so the prefix wraps above 65535 bytes.
        /// </summary>
        private void Write(IClientPcMessage command)
        {
            Log.Debug($"Write : {command.MsgType}");
            

            // The message is fully serialized and framed before the lock is taken, so the lock
            // only covers the stream write itself.
            byte[] data = Encoding.UTF8.GetBytes(command.SerializeMessage());
            byte[] d = new byte[data.Length + 2];
            Array.Copy(BitConverter.GetBytes((ushort)data.Length), d, 2);
            Array.Copy(data, 0, d, 2, data.Length);
            // Prevents two threads, such as the keep-alive timer and a UI request, from
            // interleaving the bytes of their frames.
            lock(WriteLock)
            {
                StreamResource.Write(d);
            }
        }
        
        /// <summary>
        /// Sends a command and waits up to ReadTimeout milliseconds for the first frame whose
        /// message implements IClientPcMessageAnswer. Other messages that arrive meanwhile, such as
        /// a MessagesList with the users a request triggered, are dispatched inline through
        /// ReceiveMessagesHandler and the wait goes on. The result is null on timeout, on an empty
        /// frame and on any exception.
        /// </summary>
        private IClientPcMessage WriteWaitAnswer(IClientPcMessage command, int keepAliveTimeout = 0)
        {
            try
            {
                // Raised before the lock so ReadAsync stops taking new frames; if it is in the
                // middle of one, the lock below waits for it to finish.
                _readWait = true;
                // Moves the next keep-alive tick away for the length of the request; callers pass
                // 60000 for the long start and stop operations.
                ResetKeepAliveTimer(keepAliveTimeout);
                // Write and the read loop run under this lock together, so no other thread can
                // take the reply between sending and receiving.
                lock(ReadWriteLock)
                {
                    Write(command);
                    Stopwatch sw = Stopwatch.StartNew();
                    // ReadTimeout is read on every pass, and the elapsed time is only checked
                    // between reads, so a blocking Read can stretch the total wait.
                    while(sw.ElapsedMilliseconds < ReadTimeout)
                    {
                        // An empty delegate invoked at Background priority lets the dispatcher
                        // first run pending work of higher priority, which keeps a calling UI
                        // thread responsive while it polls. Without a WPF Application, Current is
                        // null and the exception ends the call with null.
                        Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate
                        {
                        }));

                        // Reading starts only when bytes are already waiting; otherwise the loop
                        // polls again.
                        if(StreamResource.Available != 0)
                        {
                            string resultJson = Read();
                            // Read returns an empty string when the frame produced no bytes, which
                            // is treated as a lost connection for this request.
                            if(resultJson.Length == 0)
                            {
                                //read error
                                return null;
                            }
                            // Replies count as traffic for the keep-alive callback just like
                            // frames handled by ReadAsync.
                            _messageReceived = true;
                            IClientPcMessage resultMsg = resultJson.DeserializeMessage();

                            // Non-answer messages are handled here because ReadAsync is paused;
                            // they may throw, and then the whole wait ends with null through the
                            // catch below.
                            if (!(resultMsg is IClientPcMessageAnswer))
                            {
                                ReceiveMessagesHandler(resultMsg);
                                continue;
                            }
                            // The first answer ends the wait whatever its type; callers tell
                            // Success and Error apart by MsgType.
                            return resultMsg;
                        }
                    }
                }
            }
            catch (Exception )
            {
            }
            finally
            {
                // Cleared on every exit path, so the background loop resumes even after a timeout
                // or exception.
                _readWait = false;
            }
            return null;
        }

        /// <summary>
        /// Reads one incoming frame: a four-byte length read as a signed int, then exactly that
        /// many bytes into ReceiveBuffer, each read limited by ReadTimeout. The bytes are decoded
        /// as UTF-8. A read returning 0 stops early, and only the bytes actually received are
        /// decoded. For example, a 512-byte frame arriving in reads of 300 and 212 gives totalRead
        /// 512 after two passes.
        /// </summary>
        private string Read()
        {
            byte[] lenRaw = new byte[4];
            // The count returned by this read is not checked; the four bytes are used as they are.
            StreamResource.Read(lenRaw, 4, ReadTimeout);


            int len = BitConverter.ToInt32(lenRaw, 0);
            int totalRead = 0;
            // Loops because a single stream read may return fewer bytes than asked for; each pass
            // asks only for the remaining len - totalRead bytes, written at offset totalRead.
            while(totalRead < len)
            {
                int read = StreamResource.Read(ReceiveBuffer, totalRead, len - totalRead, ReadTimeout);
                // The comment says the connection was closed in the middle of a frame; the partial
                // data read so far is still decoded and returned.
                if (read == 0)
                    break; // соединение закрыто посреди кадра
                totalRead += read;
            }

            // Decoding covers only totalRead bytes, so leftovers from an earlier, longer frame in
            // the reused buffer are never included.
            string json = Encoding.UTF8.GetString(ReceiveBuffer, 0, totalRead);
            Log.Debug($"Read : {totalRead} bytes");
            // Every completed frame delays the next keep-alive tick, on top of the
            // _messageReceived flag set by the callers.
            ResetKeepAliveTimer();
            return json;
        }

        /// <summary>
        /// Background loop for messages the server sends on its own. Every millisecond it checks
        /// for waiting bytes. When no request is waiting and the stream is started, it reads and
        /// dispatches one frame under ReadWriteLock. Read failures end the session when the stream
        /// has stopped. Errors from handling a message are only logged.
        /// </summary>
        private void ReadAsync()
        {
            Log.WriteLine("ReadAsync start");
            // Close sets ConnectionClosing, so the loop ends on its next check after a disconnect
            // from any thread.
            while (!ConnectionClosing && !Restarting)
            {
                try
                {
                    // _readWait hands the stream to WriteWaitAnswer; checking Available first
                    // avoids taking the lock when there is nothing to read.
                    if (!_readWait && StreamResource.Available > 0 && StreamResource.IsStarted)
                    {
                        try
                        {
                            // Held across both Read and message handling, so a WriteWaitAnswer
                            // that starts meanwhile waits until the frame has been fully applied.
                            lock (ReadWriteLock)
                            {
                                string receivedJson;
                                try
                                {
                                    receivedJson = Read();
                                    // A stream that stopped during the read means the server side
                                    // dropped the link, and the partially read frame is discarded.
                                    if(!StreamResource.IsStarted)
                                    {
                                        Log.WriteLine("Подключение разорвано со стороны сервера");
                                        Close("Сервер не отвечает. Соединение разорвано");
                                        return;
                                    }
                                }
                                catch(Exception e)
                                {
                                    // With the stream still started, a read exception only drops
                                    // this frame and the loop tries again; the continue also skips
                                    // the one-millisecond sleep.
                                    if(StreamResource.IsStarted)
                                        continue;
                                    Log.WriteLine($"Подключение разорвано со стороны сервера {e}");
                                    Close("Сервер не отвечает. Соединение разорвано");
                                    return;
                                }
                                
                                // The keep-alive tick is pushed back once more after the frame is
                                // complete, just before it is handled.
                                ResetKeepAliveTimer();
                                ReceiveMessagesHandler(receivedJson.DeserializeMessage());
                            }
                        }
                        catch(Exception e)
                        {
                            Log.WriteLine($"ReadAsync error. {e}");
                        }
                    }
                    // Short pause between polls so the loop does not keep a core busy while the
                    // stream is idle.
                    Thread.Sleep(1);
                }
                catch (Exception e)
                {
                    // Anything that escapes the inner handlers, for example from the Available or
                    // IsStarted checks, ends the session and the loop.
                    Log.WriteLine($"Error in ReadAsync {e}");
                    Close("Ошибка при чтении данных. Соединение разорвано");
                    break;
                }
            }

            Log.WriteLine("ReadAsync stop");
        }

        /// <summary>
        /// Ends the session. ConnectionClosing stops ReadAsync, the stream is stopped if it is
        /// running, and Disconnected is raised with the cause. It is raised even when stopping the
        /// stream throws. Nothing here tracks an earlier call, so every call raises Disconnected
        /// again.
        /// </summary>
        public void Close(string cause = "")
        {
            // Set first so the read loop winds down even if stopping the stream fails below.
            ConnectionClosing = true;

            Log.WriteLine("Disconnecting");
            try
            {
                // Checking IsStarted first skips Stop on a stream that is already stopped, for
                // example when the server dropped the link.
                if(StreamResource.IsStarted)
                {
                    StreamResource.Stop();
                }
            }
            catch(Exception e)
            {
                Log.WriteLine($"Ошибка при закрытии соединения. {e}");
            }
            finally
            {
                Log.WriteLine("Disconnected");
                // Raised from finally, so subscribers always learn of the disconnect along with
                // its cause.
                Disconnected.Invoke(cause);
            }
        }

        /// <summary>
        /// Asks the server to create an object and returns true on a Success answer. An Error
        /// answer fills error from its Description, and any other answer gives a generic message.
        /// No answer closes the session and leaves error empty. Local collections are not touched
        /// here.
        /// </summary>
        public bool ObjectAdded(ObjectModel newObj, out string error)
        {
            error = null;
            ObjectMessages.Add addCommand = new ObjectMessages.Add
            {
                Number = newObj.Number,
                TransmitterID = newObj.Transmitter.ID,
                Description = newObj.Description,
                Handled = newObj.Handled,
                Type = newObj.Type,
                Routes = newObj.Routes.Select(c => c.ID).ToArray(),
                MacroscopEnable = false
            };


            // Macroscop data is sent only when the server enabled it during Auth and the object
            // has a route; otherwise MacroscopEnable stays false.
            if (AppSettings.Instance.MacroscopEnabled && newObj.MacroscopRoute != null)
            {
                addCommand.MacroscopEnable = true;
                addCommand.MacroscopConnectionID = newObj.MacroscopRoute.ConnectionID;
                addCommand.MacroscopWorkplaceID = newObj.MacroscopRoute.WorkplaceID;
                addCommand.MacroscopDuplicationWorkplaceID = newObj.MacroscopRoute.DuplicationWorkplaceID;
                addCommand.MacroscopReserveWorkplaceID = newObj.MacroscopRoute.ReserveWorkplaceID;
                addCommand.MacroscopProfileID = newObj.MacroscopRoute.ProfileID;
            }
            // Uses the default ReadTimeout and keep-alive interval.
            IClientPcMessage answer = WriteWaitAnswer(addCommand);
            
            if(answer != null)
            {
                if(answer.MsgType == ClientPcMessageType.SuccessAnswer)
                {
                    return true;
                }
                // An answer that is neither Success nor Error still yields a readable message
                // instead of leaving error null.
                if(answer is Error errAnswer)
                {
                    error = errAnswer.Description;
                }
                else
                {
                    error = "Неизвестная ошибка.";
                }
                
                return false;
            }

            // A missing answer is treated as a dead server, so the whole session is closed and not
            // only this request.
            Log.WriteLine("Ошибка при добавлении объекта");
            Close("Сервер не отвечает. Соединение разорвано");
            error = "";
            return false;
        }

        /// <summary>
        /// Sends the object's full current state, keyed by IDDB, and returns true on Success or the
        /// Error description otherwise. No answer closes the session. The Macroscop fields are
        /// filled only when the server enabled Macroscop and the object's route reports
        /// IsConfigured.
        /// </summary>
        public bool ObjectChanged(ObjectModel changeObj, out string error)
        {
            error = null;
            ObjectMessages.Change changeCommand = new ObjectMessages.Change
            {
                IDDB = changeObj.IDDB,
                Number = changeObj.Number,
                TransmitterID = changeObj.Transmitter.ID,
                Description = changeObj.Description,
                Handled = changeObj.Handled,
                Type = changeObj.Type,
                Routes = changeObj.Routes.Select(c => c.ID).ToArray(),
                MacroscopEnable = false
                
            };

            // A null route counts as not configured through the ?? false.
            if (AppSettings.Instance.MacroscopEnabled &&
                (changeObj.MacroscopRoute?.IsConfigured ?? false))
            {
                changeCommand.MacroscopEnable = true;
                changeCommand.MacroscopConnectionID = changeObj.MacroscopRoute.ConnectionID;
                changeCommand.MacroscopWorkplaceID = changeObj.MacroscopRoute.WorkplaceID;
                changeCommand.MacroscopDuplicationWorkplaceID = changeObj.MacroscopRoute.DuplicationWorkplaceID;
                changeCommand.MacroscopReserveWorkplaceID = changeObj.MacroscopRoute.ReserveWorkplaceID;
                changeCommand.MacroscopProfileID = changeObj.MacroscopRoute.ProfileID;
            }

            // The answer handling from here on is the same for most of the request methods below:
            // Success returns true, any other answer is read as Error, and null closes the
            // session.
            IClientPcMessage answer = WriteWaitAnswer(changeCommand);
            
            if (answer != null)
            {
                if (answer.MsgType == ClientPcMessageType.SuccessAnswer)
                {
                    return true;
                }

                Error errAnswer = answer as Error;
                error = errAnswer.Description;
                return false;
            }

            Log.WriteLine("Ошибка при изменении объекта");
            Close("Сервер не отвечает. Соединение разорвано");
            error = "";
            return false;
        }

        /// <summary>
        /// Asks the server to delete an object, identified by IDDB together with its transmitter ID
        /// and number. It returns true on Success, fills error from the Error answer, and closes
        /// the session when no answer arrives.
        /// </summary>
        public bool ObjectDeleted(ObjectModel delObj, out string error)
        {
            error = null;
            ObjectMessages.Delete deleteCommand = new ObjectMessages.Delete
            {
                IDDB = delObj.IDDB,
                TransmitterID = delObj.Transmitter.ID,
                Number = delObj.Number
            };
            IClientPcMessage answer = WriteWaitAnswer(deleteCommand);
            
            if(answer != null)
            {
                if(answer.MsgType == ClientPcMessageType.SuccessAnswer)
                {
                    return true;
                }
                Error errAnswer = answer as Error;
                error = errAnswer.Description;
                return false;
            }
            Log.WriteLine("Ошибка при удалении объекта");
            Close("Сервер не отвечает. Соединение разорвано");
            error = "";
            return false;
        }

        /// <summary>
        /// Sends the user-editable transmitter fields: ID, Handled, password, description and both
        /// SIM numbers. Status fields such as voltage or GSM level are not part of the request.
        /// </summary>
        public bool TransmitterAdded(TransmitterInfoModel newTransmitter, out string error)
        {
            error = null;
            TransmitterMessages.Add addCommand = new TransmitterMessages.Add
            {
                ID = newTransmitter.ID,
                Handled = newTransmitter.Handled,
                Password = newTransmitter.Password,
                Description = newTransmitter.Description,
                SimNumOne = newTransmitter.SimNumOne,
                SimNumTwo = newTransmitter.SimNumTwo
            };
            // The transmitter is not added locally here.
            IClientPcMessage answer = WriteWaitAnswer(addCommand);
            
            if(answer != null)
            {
                if(answer.MsgType == ClientPcMessageType.SuccessAnswer)
                {
                    return true;
                }
                Error err = answer as Error;
                error = err.Description;
                return false;
            }

            Log.WriteLine("Ошибка при добавлении передатчика");
            Close("Сервер не отвечает. Соединение разорвано");
            error = "";
            return false;
        }

        /// <summary>
        /// Sends the same editable fields as TransmitterAdded, keyed by ID; the answer is handled
        /// in the same way.
        /// </summary>
        public bool TransmitterChanged(TransmitterInfoModel changeTransmitter, out string error)
        {
            error = null;
            TransmitterMessages.Change changeCommand = new TransmitterMessages.Change
            {
                ID = changeTransmitter.ID,
                Handled = changeTransmitter.Handled,
                Password = changeTransmitter.Password,
                Description = changeTransmitter.Description,
                SimNumOne = changeTransmitter.SimNumOne,
                SimNumTwo = changeTransmitter.SimNumTwo
            };
            IClientPcMessage answer = WriteWaitAnswer(changeCommand);
            
            if(answer != null)
            {
                if(answer.MsgType == ClientPcMessageType.SuccessAnswer)
                {
                    return true;
                }

                Error err = answer as Error;
                error = err.Description;
                return false;
            }

            Log.WriteLine("Ошибка при изменении передатчика");
            Close("Сервер не отвечает. Соединение разорвано");
            error = "";
            return false;
        }

        /// <summary>
        /// Only the transmitter ID is sent; which objects go with it is left to the server.
        /// </summary>
        public bool TransmitterDeleted(TransmitterInfoModel delTransmitter, out string error)
        {
            error = null;
            TransmitterMessages.Delete deleteCommand = new TransmitterMessages.Delete
            {
                ID = delTransmitter.ID
            };

            IClientPcMessage answer = WriteWaitAnswer(deleteCommand);

            if(answer != null)
            {
                if(answer.MsgType == ClientPcMessageType.SuccessAnswer)
                {
                    return true;
                }
                
                Error err = answer as Error;
                error = err.Description;
                return false;
            }

            Log.WriteLine("Ошибка при удалении передатчика");
            Close("Сервер не отвечает. Соединение разорвано");
            error = "";
            return false;
        }

        /// <summary>
        /// Builds the add message that matches the connection's protocol and transport and sends
        /// it. On Success the server's first argument becomes the local ID of the connection. A
        /// protocol or transport combination not handled below leaves answer null, which is then
        /// treated as no response and closes the session.
        /// </summary>
        public bool ConnectionAdded(Model.Connections.IConnectionInfoModel newConnection, out string error)
        {
            error = null;

            IClientPcMessage answer = null;
            // IGuard and Surgard connections are ConnectionInfoModel instances, while Macroscop
            // ones are MacroscopClusterModel; the casts rely on this pairing of protocol and model
            // type.
            switch (newConnection.ProtocolType)
            {
                case ProtocolTypes.IGuard:
                {
                    ConnectionInfoModel newIguardInfo = (ConnectionInfoModel)newConnection;

                    if(newConnection.Type == ConnectionTypes.TCPServer)
                    {
                        AddIGuardTCPServer addCommand = new AddIGuardTCPServer(newConnection.Description, newConnection.IsUsed)
                        {
                            Port = newIguardInfo.TCPPort,
                            ReconnectTimeout = newIguardInfo.ReconnectTimeout,
                            SendConnectedAtStart = newIguardInfo.SendConnectedAtStartedServer,
                            SendLostConnectTimeout = newIguardInfo.SendLostConnectionTimeout
                        };

                        answer = WriteWaitAnswer(addCommand);
                    }

                    else if(newConnection.Type == ConnectionTypes.CSDReceiver)
                    {

                        AddIGuardCSDReceiver addCommand = new AddIGuardCSDReceiver(newConnection.Description, newConnection.IsUsed)
                        {
                            Port = newIguardInfo.ComPort,
                            ReconnectTimeout = newIguardInfo.ReconnectTimeout,
                            SendConnectedAtStart = newIguardInfo.SendConnectedAtStartedServer,
                            SendLostConnectTimeout = newIguardInfo.SendLostConnectionTimeout
                        };

                        answer = WriteWaitAnswer(addCommand);
                    }
                    break;
                }
                case ProtocolTypes.Surgard:
                {
                    ConnectionInfoModel newSurgardInfo = (ConnectionInfoModel)newConnection;

                    switch(newConnection.Type)
                    {
                        case ConnectionTypes.TCPClient:
                            AddSurgardTCPClient addTCP = new AddSurgardTCPClient(newConnection.Description, newConnection.IsUsed)
                            {
                                Port = newSurgardInfo.TCPPort,
                                IP = newSurgardInfo.IP,
                                KeepAliveTimeout = newSurgardInfo.KeepAliveTimeout
                            };
                            answer = WriteWaitAnswer(addTCP);
                            break;

                        case ConnectionTypes.COMClient:
                            AddSurgardCOMClient addCom = new AddSurgardCOMClient(newConnection.Description, newConnection.IsUsed)
                            {
                                Port = newSurgardInfo.ComPort,
                                BaudRate = newSurgardInfo.COMBaudRate,
                                DataBits = newSurgardInfo.DataBits,
                                StopBits = newSurgardInfo.StopBits,
                                KeepAliveTimeout = newSurgardInfo.KeepAliveTimeout
                            }; answer = WriteWaitAnswer(addCom);
                            break;
                    }

                    break;
                }
                case ProtocolTypes.Macroscop:
                {
                    MacroscopClusterModel newMacroscopInfo = (MacroscopClusterModel)newConnection;
                    AddMacroscop clusterAdd = new AddMacroscop(newMacroscopInfo.Description,
                                                               newMacroscopInfo.IsUsed,
                                                               newMacroscopInfo.Servers.Count,
                                                               newMacroscopInfo.Workplaces.Count)
                    {
                        ServersIP = newMacroscopInfo.Servers.Select(s => s.IP).ToArray(),
                        ServersPorts = newMacroscopInfo.Servers.Select(s => s.Port).ToArray(),
                        ServersLogins = newMacroscopInfo.Servers.Select(s => s.Login).ToArray(),
                        ServersPasswords = newMacroscopInfo.Servers.Select(s => s.Password).ToArray(),
                        ServersDescriptions = newMacroscopInfo.Servers.Select(s => s.Description).ToArray(),
                        ServersNotes = newMacroscopInfo.Servers.Select(s => s.Note).ToArray(),
                        WorkplaceIP = newMacroscopInfo.Workplaces.Select(w => w.IP).ToArray(),
                        WorkplaceLogins = newMacroscopInfo.Workplaces.Select(w => w.Login).ToArray(),
                        WorkplaceDescriptions = newMacroscopInfo.Workplaces.Select(w => w.Description).ToArray(),
                        WorkplaceUseLoginToRequest = newMacroscopInfo.Workplaces.Select(w => w.UseLoginToRequest).ToArray(),
                        WorkplaceAutoIncrementMonitor = newMacroscopInfo.Workplaces.Select(w => w.AutoincrementMonitor).ToArray(),
                        WorkplaceMonitorNumbers = newMacroscopInfo.Workplaces.Select(w => w.Monitors.Select(m => m.Number).ToArray()).ToArray(),
                        WorkplaceMonitorDescriptions = newMacroscopInfo.Workplaces.Select(w => w.Monitors.Select(m => m.Description).ToArray()).ToArray(),
                        WorkplaceMonitorEnabled = newMacroscopInfo.Workplaces.Select(w => w.Monitors.Select(m => m.IsEnabled).ToArray()).ToArray()
                    };
                    answer = WriteWaitAnswer(clusterAdd);
                    break;
                }
            }

            // The Success answer is cast with as, so it must be a Success message carrying Args
            // for the ID assignment below.
            if(answer != null)
            {
                if(answer.MsgType == ClientPcMessageType.SuccessAnswer)
                {
                    Success answerSuccess = answer as Success;
                    // Args[0] has to be a boxed long; it is unboxed and then narrowed to uint. For
                    // example, 17L becomes ID 17, while any other boxed type throws
                    // InvalidCastException.
                    newConnection.ID = (uint) (long)answerSuccess.Args[0];
                    return true;
                }
                Error err = answer as Error;
                error = err.Description;
                return false;
            }

            // Reached both when the server did not answer and when no branch above sent anything.
            Log.WriteLine("Ошибка при добавлении подключения");
            Close("Сервер не отвечает. Соединение разорвано");
            error = "";
            return false;
        }

        /// <summary>
        /// Sends the edited connection with the add-message fields plus its ID, and for Macroscop
        /// also the server and workplace IDs. The answer is handled in the same way as in
        /// ConnectionAdded, except that no ID is read from it. ReadTimeout is set to 5000 for the
        /// request and then restored.
        /// </summary>
        public bool ConnectionChanged(Model.Connections.IConnectionInfoModel changeConnection, out string error)
        {
            error = null;

            // The previous timeout is saved so that a value raised elsewhere is restored
            // afterwards.
            int defTimeout = ReadTimeout;

            ReadTimeout = 5000;
            
            IClientPcMessage answer = null;
            switch(changeConnection.ProtocolType)
            {
                case ProtocolTypes.IGuard:
                {
                    ConnectionInfoModel chConn = (ConnectionInfoModel)changeConnection;
                    if(changeConnection.Type == ConnectionTypes.TCPServer)
                    {
                        ChangeIGuardTCPServer ch = new ChangeIGuardTCPServer
                        {
                            ID = changeConnection.ID,
                            Port = chConn.TCPPort,
                            IsUsed = changeConnection.IsUsed,
                            ReconnectTimeout = chConn.ReconnectTimeout,
                            SendConnectedAtStart = chConn.SendConnectedAtStartedServer,
                            SendLostConnectTimeout = chConn.SendLostConnectionTimeout,
                            Description = changeConnection.Description
                        };
                        answer = WriteWaitAnswer(ch);
                    }
                    else if(changeConnection.Type == ConnectionTypes.CSDReceiver)
                    {
                        ChangeIGuardCSDReceiver ch = new ChangeIGuardCSDReceiver
                        {
                            ID = changeConnection.ID,
                            Port = chConn.ComPort,
                            IsUsed = changeConnection.IsUsed,
                            ReconnectTimeout = chConn.ReconnectTimeout,
                            SendConnectedAtStart = chConn.SendConnectedAtStartedServer,
                            SendLostConnectTimeout = chConn.SendLostConnectionTimeout,
                            Description = changeConnection.Description
                        };
                        answer = WriteWaitAnswer(ch);
                    }

                    break;
                }
                case ProtocolTypes.Surgard:
                {
                    ConnectionInfoModel chConn = (ConnectionInfoModel)changeConnection;
                    switch(changeConnection.Type)
                    {
                        case ConnectionTypes.TCPClient:
                            ChangeSurgardTcpClient tcpCh = new ChangeSurgardTcpClient
                            {
                                ID = changeConnection.ID,
                                IP = chConn.IP,
                                Port = chConn.TCPPort,
                                IsUsed = changeConnection.IsUsed,
                                KeepAliveTimeout = chConn.KeepAliveTimeout,
                                Description = changeConnection.Description
                            };

                            answer = WriteWaitAnswer(tcpCh);
                            break;
                        case ConnectionTypes.COMClient:
                            ChangeSurgardComClient comCh = new ChangeSurgardComClient
                            {
                                ID = changeConnection.ID,
                                Port = chConn.ComPort,
                                BaudRate = chConn.COMBaudRate,
                                DataBits = chConn.DataBits,
                                StopBits = chConn.StopBits,
                                IsUsed = changeConnection.IsUsed,
                                KeepAliveTimeout = chConn.KeepAliveTimeout,
                                Description = changeConnection.Description
                            };
                            answer = WriteWaitAnswer(comCh);
                            break;
                    }

                    break;
                }
                case ProtocolTypes.Macroscop:
                {
                    MacroscopClusterModel chConn = (MacroscopClusterModel)changeConnection;

                    // Every parallel array is allocated to the current server or workplace count
                    // before filling, so lengths within each group always match, which
                    // AddConnection and ChangeConnection on the receiving side require.
                    ChangeMacroscop chClstr = new ChangeMacroscop
                    {
                        ID = chConn.ID,
                        Description = chConn.Description,
                        IsUsed = chConn.IsUsed,
                        ServersID = new uint[chConn.Servers.Count],
                        ServersIP =  new string[chConn.Servers.Count],
                        ServersPorts =  new ushort[chConn.Servers.Count],
                        ServersLogins =  new string[chConn.Servers.Count],
                        ServersPasswords =  new string[chConn.Servers.Count],
                        ServersDescriptions =  new string[chConn.Servers.Count],
                        ServersNotes =  new string[chConn.Servers.Count],
                        WorkplacesID = new uint[chConn.Workplaces.Count],
                        WorkplaceIP = new string[chConn.Workplaces.Count],
                        WorkplaceLogins = new string[chConn.Workplaces.Count],
                        WorkplaceDescriptions = new string[chConn.Workplaces.Count],
                        WorkplaceMonitorNumbers = new ushort[chConn.Workplaces.Count][],
                        WorkplaceMonitorDescriptions = new string[chConn.Workplaces.Count][],
                        WorkplaceMonitorEnabled = new bool[chConn.Workplaces.Count][],
                        WorkplaceUseLoginToRequest = new bool[chConn.Workplaces.Count],
                        WorkplaceAutoIncrementMonitor = new bool[chConn.Workplaces.Count],

                    };


                    // Fills the server arrays by index; versions and availability are not sent in
                    // this message.
                    for(int i = 0; i < chConn.Servers.Count; i++)
                    {
                        MacroscopServerModel exSrv = chConn.Servers[i];
                        chClstr.ServersID[i] = exSrv.ID;
                        chClstr.ServersIP[i] = exSrv.IP;
                        chClstr.ServersPorts[i] = exSrv.Port;
                        chClstr.ServersLogins[i] = exSrv.Login;
                        chClstr.ServersPasswords[i] = exSrv.Password;
                        chClstr.ServersDescriptions[i] = exSrv.Description;
                        chClstr.ServersNotes[i] = exSrv.Note;
                    }

                    for(int i = 0; i < chConn.Workplaces.Count; i++)
                    {
                        MacroscopWorkplaceModel exWp = chConn.Workplaces[i];
                        chClstr.WorkplacesID[i] = exWp.ID;
                        chClstr.WorkplaceIP[i] = exWp.IP;
                        chClstr.WorkplaceLogins[i] = exWp.Login;
                        chClstr.WorkplaceDescriptions[i] = exWp.Description;
                        chClstr.WorkplaceMonitorNumbers[i] = exWp.Monitors.Select(m => m.Number).ToArray();
                        chClstr.WorkplaceMonitorDescriptions[i] = exWp.Monitors.Select(m => m.Description).ToArray();
                        chClstr.WorkplaceMonitorEnabled[i] = exWp.Monitors.Select(m => m.IsEnabled).ToArray();
                        chClstr.WorkplaceUseLoginToRequest[i] = exWp.UseLoginToRequest;
                        chClstr.WorkplaceAutoIncrementMonitor[i] = exWp.AutoincrementMonitor;
                    }
                    answer = WriteWaitAnswer(chClstr);
                    break;
                }
            }
            // Restored before the answer is examined, so the default timeout is back even on the
            // failure path that calls Close.
            ReadTimeout = defTimeout;
            if(answer != null)
            {
                if(answer.MsgType == ClientPcMessageType.SuccessAnswer)
                {
                    return true;
                }
                Error err = answer as Error;
                error = err.Description;
                return false;
            }

            Log.WriteLine("Ошибка при изменении подключения");
            Close("Сервер не отвечает. Соединение разорвано");
            error = "";
            return false;
        }

        /// <summary>
        /// Sends only the connection ID; local removal happens when the server sends
        /// DeleteConnection back through MessagesListReceived.
        /// </summary>
        public bool ConnectionDeleted(Model.Connections.IConnectionInfoModel delConnection, out string error)
        {
            error = null;
            int defTimeout = ReadTimeout;

            ReadTimeout = 5000;
            Delete deleteCommand = new Delete
            {
                ID = delConnection.ID
            };
            IClientPcMessage answer = WriteWaitAnswer(deleteCommand);

            ReadTimeout = defTimeout;
            if(answer != null)
            {
                if(answer.MsgType == ClientPcMessageType.SuccessAnswer)
                {
                    return true;
                }
                Error err = answer as Error;
                error = err.Description;
                return false;
            }

            Log.WriteLine("Ошибка при удалении подключения");
            Close("Сервер не отвечает. Соединение разорвано");
            error = "";
            return false;
        }

        /// <summary>
        /// Asks the server to start a connection and allows up to 40 s for the answer, since
        /// starting can take long. The keep-alive tick is pushed to 60 s for the same request, so
        /// the timer does not fire during the wait. No answer closes the session and returns a
        /// non-empty error text.
        /// </summary>
        public bool ConnectionStarting(ConnectionInfoModel stConnection, out string error)
        {
            error = null;
            int defTimeout = ReadTimeout;
            
            // 40000 ms covers both each stream read and the total wait in WriteWaitAnswer for this
            // call only.
            ReadTimeout = 40000;
            Start startCommand = new Start
            {
                ID = stConnection.ID
            };
            // The 60000 ms keep-alive delay is longer than the 40000 ms read window, so no ping or
            // silence count starts while the request is pending.
            IClientPcMessage answer = WriteWaitAnswer(startCommand, 60000);
            ReadTimeout = defTimeout;
            if(answer != null)
            {
                if(answer.MsgType == ClientPcMessageType.SuccessAnswer)
                {
                    return true;
                }
                Error err = answer as Error;
                error = err.Description;
                return false;
            }

            Log.WriteLine("Ошибка при запуске подключения");
            Close("Сервер не отвечает. Соединение разорвано");
            error = "Сервер не отвечает.Соединение разорвано";
            return false;
        }

        /// <summary>
        /// Stop counterpart of ConnectionStarting, with the same 40 s answer window, 60 s
        /// keep-alive delay and error handling.
        /// </summary>
        public bool ConnectionStopping(ConnectionInfoModel stConnection, out string error)
        {
            error = null;
            int defTimeout = ReadTimeout;

            ReadTimeout = 40000;

            Stop stopCommand = new Stop
            {
                ID = stConnection.ID
            };

            IClientPcMessage answer = WriteWaitAnswer(stopCommand, 60000);
            ReadTimeout = defTimeout;
            if(answer != null)
            {
                if(answer.MsgType == ClientPcMessageType.SuccessAnswer)
                {
                    return true;
                }
                Error err = answer as Error;
                error = err.Description;
                return false;
            }

            Log.WriteLine("Ошибка при остановке подключения");
            Close("Сервер не отвечает. Соединение разорвано");
            error = "Сервер не отвечает.Соединение разорвано";
            return false;
        }

        /// <summary>
        /// Sends a new colour rule with its group IDs. The rule's ID is not sent, and nothing is
        /// added locally here.
        /// </summary>
        public bool AlarmColorAdded(AlarmColor newColor, out string error)
        {
            error = null;
            int defTimeout = ReadTimeout;

            ReadTimeout = 5000;
            TordeMex.ConfigurationMessages.AlarmInfo.Add addCommand = new TordeMex.ConfigurationMessages.AlarmInfo.Add
            {
                Attribute = newColor.Attribute,
                Code = newColor.Code,
                Color = newColor.Color,
                Description = newColor.Description,
                Protocol = newColor.Protocol,
                GroupsID = newColor.Groups.Select(g => g.ID).ToArray()
            };

            IClientPcMessage answer = WriteWaitAnswer(addCommand);
            ReadTimeout = defTimeout;
            if(answer != null)
            {
                if(answer.MsgType == ClientPcMessageType.SuccessAnswer)
                {
                    return true;
                }
                Error err = answer as Error;
                error = err.Description;
                return false;
            }

            Log.WriteLine("Ошибка при добавлении информации о тревоге");
            Close("Сервер не отвечает. Соединение разорвано");
            error = "";
            return false;
        }

        /// <summary>
        /// Sends the rule's current values keyed by its ID. The old protocol, code and attribute
        /// passed in are not part of the message.
        /// </summary>
        public bool AlarmColorChanged(AlarmColor changeColor, ProtocolTypes oldProtocol, uint oldCode, uint oldAttr, out string error)
        {
            error = null;
            int defTimeout = ReadTimeout;

            ReadTimeout = 5000;
            TordeMex.ConfigurationMessages.AlarmInfo.Change changeCommand = new TordeMex.ConfigurationMessages.AlarmInfo.Change
            {
                ID = changeColor.ID,
                Attribute = changeColor.Attribute,
                Code = changeColor.Code,
                Color = changeColor.Color,
                Description = changeColor.Description,
                Protocol = changeColor.Protocol,
                GroupsID = changeColor.Groups.Select(g => g.ID).ToArray()
            };

            IClientPcMessage answer = WriteWaitAnswer(changeCommand);
            ReadTimeout = defTimeout;
            if(answer != null)
            {
                if(answer.MsgType == ClientPcMessageType.SuccessAnswer)
                {
                    return true;
                }

                Error err = answer as Error;
                error = err.Description;

                return false;
            }

            Log.WriteLine("Ошибка при изменении информации о тревоге");
            Close("Сервер не отвечает. Соединение разорвано");
            error = "";
            return false;
        }

        /// <summary>
        /// Deletes the rule by ID only; the answer is handled like the other requests.
        /// </summary>
        public bool AlarmColorDeleted(AlarmColor delColor, out string error)
        {
            error = null;
            int defTimeout = ReadTimeout;

            ReadTimeout = 5000;
            TordeMex.ConfigurationMessages.AlarmInfo.Delete deleteCommand = new TordeMex.ConfigurationMessages.AlarmInfo.Delete
            {
                ID = delColor.ID
            };
            IClientPcMessage answer = WriteWaitAnswer(deleteCommand);
            ReadTimeout = defTimeout;

            if(answer != null)
            {
                if(answer.MsgType == ClientPcMessageType.SuccessAnswer)
                {
                    return true;
                }

                Error err = answer as Error;
                error = err.Description;

                return false;
            }

            Log.WriteLine("Ошибка при удалении информации о тревоге");
            Close("Сервер не отвечает. Соединение разорвано");
            error = "";
            return false;
        }

        /// <summary>
        /// Starts loading the user list. The callback is stored before the request because the
        /// users may arrive inside WriteWaitAnswer itself, as a MessagesList with Begin, UserInfo
        /// and End entries. The Success answer only acknowledges the request, so the callback may
        /// run before or after this method returns.
        /// </summary>
        public bool LoadUsersInfo(Action<List<UserInfoModel>> callback, out string error)
        {
            // Storing the callback before sending lets an EndSendUsersInfo handled while waiting
            // find it.
            UsersInfoLoadedCallback = callback;
            error = null;
            int defTimeout = ReadTimeout;

            ReadTimeout = 5000;
            GetInfo getInfoCommand = new GetInfo();
            IClientPcMessage answer = WriteWaitAnswer(getInfoCommand);
            ReadTimeout = defTimeout;

            if(answer != null)
            {
                if(answer.MsgType == ClientPcMessageType.SuccessAnswer)
                {
                    return true;
                }
                Error err = answer as Error;
                error = err.Description;
                return false;
            }

            Log.WriteLine("Ошибка при запросе информации о пользователях");
            Close("Сервер не отвечает. Соединение разорвано");
            error = "";
            return false;
        }

        /// <summary>
        /// Encrypts the password with AES in CBC mode, using as both key and IV the first 16 bytes
        /// of the SHA-256 hash of the login in the system default encoding. The same password under
        /// a different login therefore gives different ciphertext. Setting the 16-byte Key sets the
        /// effective key size to 128 bits, despite the KeySize of 256 given first.
        /// </summary>
        private byte[] GetCipheredPass(string login, SecureString pass)
        {
            RijndaelManaged aes = new RijndaelManaged()
            {
                Padding = PaddingMode.ISO10126,
                Mode = CipherMode.CBC,
                KeySize = 256,
                BlockSize = 128
            };

            aes.IV = aes.Key = new SHA256Managed().ComputeHash(Encoding.Default.GetBytes(login)).ToList().GetRange(0, 16).ToArray();
            // Unlike Auth, this method does not clear the password byte array after use.
            return aes.CreateEncryptor().TransformFinalBlock(TordeMex.Domain.SecureStringExtensions.GetBytes(pass), 0, pass.Length);
        }

        /// <summary>
        /// Sends the login with the Base64 ciphertext from GetCipheredPass; the answer is handled
        /// like the other requests.
        /// </summary>
        public bool SetUserPassword(string login, SecureString pass, out string error)
        {
            error = null;
            int defTimeout = ReadTimeout;

            ReadTimeout = 5000;
            SetUserPassword changePassword = new SetUserPassword
            {
                Login = login,
                Password = Convert.ToBase64String(GetCipheredPass(login, pass))
            };

            IClientPcMessage answer = WriteWaitAnswer(changePassword);
            ReadTimeout = defTimeout;

            if(answer != null)
            {
                if(answer.MsgType == ClientPcMessageType.SuccessAnswer)
                {
                    return true;
                }
                Error err = answer as Error;
                error = err.Description;
                return false;
            }

            Log.WriteLine("Ошибка при смене пароля");
            Close("Сервер не отвечает. Соединение разорвано");
            error = "";
            return false;
        }

        /// <summary>
        /// Creates a user with the same password encryption as SetUserPassword; permissions are set
        /// separately through ChangeUserInfo.
        /// </summary>
        public bool AddUser(string login, SecureString pass, out string error)
        {
            error = null;
            int defTimeout = ReadTimeout;

            ReadTimeout = 5000;
            AddUser addUserCommand = new AddUser
            {
                Login = login,
                Password = Convert.ToBase64String(GetCipheredPass(login, pass))
            };

            IClientPcMessage answer = WriteWaitAnswer(addUserCommand);
            ReadTimeout = defTimeout;

            if(answer != null)
            {
                if(answer.MsgType == ClientPcMessageType.SuccessAnswer)
                {
                    return true;
                }
                Error err = answer as Error;
                error = err.Description;
                return false;
            }

            Log.WriteLine("Ошибка добавлении пользователя");
            Close("Сервер не отвечает. Соединение разорвано");
            error = "";
            return false;
        }

        /// <summary>
        /// Sends the login with the permission value from UserPermissions.GetPermissions. Unlike
        /// the other requests, an exception here is logged and rethrown to the caller instead of
        /// being turned into a false result.
        /// </summary>
        public bool ChangeUserInfo(UserInfoModel user, out string error)
        {
            error = null;
            int defTimeout = ReadTimeout;

            ReadTimeout = 5000;

            // If building the message throws, the rethrow skips restoring ReadTimeout, but the
            // timeout was only changed to 5000 at that point.
            try
            {
                ChangeUser changeUserCommand = new ChangeUser
                {
                    Login = user.Login,
                    Permissions = user.UserPermissions.GetPermissions()
                };

                IClientPcMessage answer = WriteWaitAnswer(changeUserCommand);
                ReadTimeout = defTimeout;

                if (answer != null)
                {
                    if (answer.MsgType == ClientPcMessageType.SuccessAnswer)
                    {
                        return true;
                    }

                    Error err = answer as Error;
                    error = err.Description;

                    return false;
                }
            }
            catch (Exception e)
            {
                // The rethrow keeps the original stack trace for the caller.
                Log.WriteLine($"ChangeUserInfo error. {e}");
                throw;
            }

            Log.WriteLine("Ошибка при изменении прав пользователя");
            Close("Сервер не отвечает. Соединение разорвано");
            error = "";
            return false;
        }

        /// <summary>
        /// Deletes a user by login alone; the answer is handled like the other requests.
        /// </summary>
        public bool DeleteUser(string login, out string error)
        {
            error = null;
            int defTimeout = ReadTimeout;

            ReadTimeout = 5000;
            DeleteUser deleteCommand = new DeleteUser
            {
                Login = login
            };
            IClientPcMessage answer = WriteWaitAnswer(deleteCommand);
            ReadTimeout = defTimeout;

            if(answer != null)
            {
                if(answer.MsgType == ClientPcMessageType.SuccessAnswer)
                {
                    return true;
                }
                Error err = answer as Error;
                error = err.Description;
                return false;
            }

            Log.WriteLine("Ошибка при удалении пользователя");
            Close("Сервер не отвечает. Соединение разорвано");
            error = "";
            return false;
        }

        /// <summary>
        /// Requests server details on the live session. A ServerInfo answer is turned into a
        /// Model.ServerInfo with the database state, server version and COM port list. No answer
        /// closes the session, and any other answer returns null with an error text while leaving
        /// the session open.
        /// </summary>
        public Model.ServerInfo GetServerInfo(out string error)
        {
            error = null;

            IClientPcMessage answer = WriteWaitAnswer(new GetServerInfo());
            if(answer == null)
            {
                Log.WriteLine("Ошибка при получении информации о сервере");
                Close("Сервер не отвечает. Соединение разорвано");
                error = "";
                return null;
            }
            if(answer.MsgType == ClientPcMessageType.ServerInfo)
            {
                ServerInfo info = answer as ServerInfo;
                return new Model.ServerInfo(info.DBConnected, info.ServerVersion, info.COMPorts);
            }
            Log.WriteLine("GetServerInfo : Неверный ответ от сервера");
            error = "Неверный ответ от сервера";
            return null;
        }

        /// <summary>
        /// Requests archived alarms for one object, optionally limited by period and by
        /// code/attribute filters. The entries arrive as a separate message sequence and reach the
        /// callback at EndSendAlarmsArchive. Only a missing answer closes the session; any answer
        /// other than Success returns false with an error text.
        /// </summary>
        public bool GetAlarmsArchive(uint objID, bool usePeriod, DateTime startPeriod, DateTime endPeriod, bool useFilters, List<Tuple<uint, uint>> filters, Action<List<AlarmViewModel>> callback, out string error)
        {
            // Stored before sending, for the same reason as in LoadUsersInfo: the archive items
            // may arrive while WriteWaitAnswer is still waiting.
            AlarmsArchiveLoadedCallback = callback;
            error = string.Empty;
            IClientPcMessage answer = WriteWaitAnswer(new GetAlarmsArchive
            {
                ObjectID = objID,
                UsePeriod = usePeriod,
                BeginPeriod = startPeriod,
                EndPeriod = endPeriod,
                UseFilters = useFilters,
                FiltersOnCodes = filters
            });
            if(answer == null)
            {
                Log.WriteLine("Ошибка при получении архива событий");
                Close("Сервер не отвечает. Соединение разорвано");
                return false;
            }
            // Success here only confirms that the request was accepted; the entries themselves
            // come later.
            if(answer.MsgType == ClientPcMessageType.SuccessAnswer)
            {
                return true;
            }
            Log.WriteLine("GetAlarmsArchive : Неверный ответ от сервера");
            error = "Неверный ответ от сервера";
            return false;
        }

        /// <summary>
        /// Drops every mirrored collection and asks the server to send the full state again. The
        /// sequence that follows is the same BeginInit, MessagesList and EndInit transfer as at
        /// startup. The keep-alive timer is not stopped here.
        /// </summary>
        public void Reinitialize()
        {
            // Everything is cleared before Begin is sent, so Add handlers in the new transfer
            // never meet stale items and skip them as duplicates.
            _appController.Transmitters.Clear();
            _appController.Connections.Clear();
            _appController.AlarmsColors.Clear();
            _appController.AlarmsGroups.Clear();
            _appController.Objects.Clear();
            _appController.AlarmsGroups.Clear();
            _appController.MacroscopClusters.Clear();
            _appController?.OnMacroscopConnectionsChanged();
            // IsInit goes true again so the view treats the following data as a fresh initial load
            // until EndInit arrives.
            IsInit = true;
            // Sent without waiting for an answer; the server's reply is taken by ReadAsync like
            // any other message from the server.
            Write(new Begin());
        }
    }
}

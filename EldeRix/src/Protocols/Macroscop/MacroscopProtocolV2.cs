/*
 * Turns set-profile messages into HTTP requests against the configured servers, and keeps server
 * availability, versions and the profile list current. Send looks up the object's translation
 * config in the database and walks the servers. For each server it tries the main workplace, and
 * falls back to a reserve workplace when the main one fails. It also sends a single duplicate
 * request to a second workplace, on the first server only. SetProfileRequest tries a workplace's
 * enabled monitors and Request parses the text answer. StartReceive arms a one-shot timer whose
 * LoadProfiles callback polls the servers and re-arms itself. ReloadSettings replaces the whole
 * settings object and raises SettingsChanged.
 */
using EldeRix.DataBase;
using EldeRix.Domain;
using EldeRix.Log;
using EldeRix.Protocols.Macroscop.Messages;
using EldeRix.TCP.Web;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace EldeRix.Protocols.Macroscop
{
    public class MacroscopProtocolV2 : IMacroscopProtocol
    {
        public byte Version { get; } = 2;

        public TordeMex.ProtocolTypes Type { get; } = TordeMex.ProtocolTypes.Macroscop;

        public event Action<IMacroscopProtocol> SettingsChanged;
        /// <summary>
        /// Web client that every request goes through; Reconnect replaces it and moves the
        /// IsStartedChanged subscription to the new client.
        /// </summary>
        private WebClientStreamResource _client;

        /// <summary>
        /// Replaced as a whole by ReloadSettings; LoadProfiles writes Profiles, Changed and
        /// per-server availability and version into whichever instance is current.
        /// </summary>
        private MacroscopSettings _settings;
        public MacroscopSettings Settings { get { return _settings; } }

        /// <summary>
        /// Set under the profile write lock when LoadProfiles sees a different profile set, and
        /// cleared after SettingsChanged has been raised for it.
        /// </summary>
        private bool _isProfilesChanged = false;
        /// <summary>
        /// One-shot timer driving LoadProfiles; it is null after the client stops or after Close
        /// until StartReceive creates it again.
        /// </summary>
        private Timer _reloadProfilesTimer = null;


        private readonly ReaderWriterLockSlim _lockerProfiles = new ReaderWriterLockSlim();
        /// <summary>
        /// Makes the compare-then-set of a workplace's CurrentMonitorNumber in SetProfileRequest
        /// atomic, so two concurrent calls on one workplace cannot both claim the monitor the other
        /// has just taken.
        /// </summary>
        private readonly ReaderWriterLockSlim _defaultLocker = new ReaderWriterLockSlim();
        private ILogger _log;
        /// <summary>
        /// The cast means any resource other than WebClientStreamResource throws
        /// InvalidCastException here; settings load at once, but polling waits for StartReceive.
        /// </summary>
        public MacroscopProtocolV2(IStreamResource streamResource)
        {
            _log = Logger.GetLogger(Log.Logger.LoggerTypes.File, this);
            _client = (WebClientStreamResource)streamResource;
            _client.IsStartedChanged += ClientIsStartedChanged;
            // _client must be assigned first, because ReloadSettings looks the connection up by
            // _client.ID.
            ReloadSettings();
        }
        #region Send Message
        /// <summary>
        /// Handles only V2 set-profile messages while the client is started and drops anything else
        /// silently. Stops at the first server whose main or reserve workplace accepts the request,
        /// and logs a failure line otherwise. Exceptions are logged and not rethrown.
        /// </summary>
        public void Send(IMessage data)
        {
            try
            {
                if (!_client.IsStarted) return;
                var concrMsg = ((data as MacroscopMessage)?.ConcreteMessage as IMacroscopConcreteMessage);

                if (concrMsg == null || concrMsg.MsgType != MacroscopMessagesTypes.SetProfile) return;

                var msg = concrMsg as MacroscopV2SetProfileMessage;

                if (msg == null) return;
                // A WorkplaceID of 0, or no config for the object, means there is no route, so the
                // message is dropped.
                var transInfo = DBResource.Instance.GetMacroscopTranslationConfig(msg.ObjectID);

                if (transInfo == null || transInfo.WorkplaceID == 0) return;

                // The profile sent is always the one from the translation config, whatever the
                // message carried.
                msg.ProfileID = transInfo.ProfileID;

                // The flag is set on the first server iteration whether or not the duplicate
                // workplace exists, so the duplicate goes at most once per Send, to the first
                // server only.
                bool duplicationComplete = false;
                for (int i = 0; i < _settings.Servers.Length; i++)
                {
                    var serv = _settings.Servers[i];
                    // Server address and credentials are written into msg for each server; clones
                    // taken later in the iteration carry this server's values.
                    msg.IP = serv.IP;
                    msg.Port = serv.Port;
                    msg.Login = serv.Login;
                    msg.PasswordMd5 = serv.PasswordMd5;

                    // If the main workplace ID matches nothing, this server is skipped entirely,
                    // and neither the main nor the reserve workplace is tried.
                    var generalWp = _settings.Workplaces.FirstOrDefault(w => w.ID == transInfo.WorkplaceID);

                    if (transInfo.DuplicationWpID != 0 && !duplicationComplete)
                    {
                        duplicationComplete = true;
                        var duplicationWp = _settings.Workplaces.FirstOrDefault(w => w.ID == transInfo.DuplicationWpID);

                        if (duplicationWp != null)
                        {
                            // Each task gets its own clone because SetProfileRequest writes the
                            // monitor and client fields into the message it is given; this one is
                            // taken here, before the next server's fields are written into msg.
                            var duplicationMsg = msg.Clone();
                            // Fire-and-forget: the duplicate runs alongside the main request, and
                            // its result and any exception are never examined.
                            Task.Factory.StartNew(() =>
                            {
                                return SetProfileRequest(duplicationMsg, duplicationWp);
                            });
                        }
                    }

                    if (generalWp != null)
                    {
                        // Wait blocks Send until this server's attempt ends, so servers are tried
                        // one after another; an exception escaping SetProfileRequest surfaces from
                        // Wait as AggregateException and ends Send through the outer catch.
                        var generalWPTask = Task.Factory.StartNew(() =>
                        {
                            return SetProfileRequest(msg.Clone(), generalWp);
                        });
                        generalWPTask.Wait();
                        if (generalWPTask.Status == TaskStatus.Running)
                        {
                            try
                            {
                                try
                                {
                                    generalWPTask.Dispose();
                                }
                                catch (Exception e)
                                {
                                    _log.Debug($"GeneralWPTask Disposing exception {e}");
                                }
                                
                            }
                            finally
                            {
                                _log.Debug($"GeneralWPTask Disposed");
                            }
                        }
                        // A non-null answer means some monitor replied with error code 0; that
                        // ends Send without trying later servers.
                        if (generalWPTask.Result != null)
                        {
                            var res = generalWPTask.Result;
                            _log.WriteLine($"Запрос на смену профиля успешно выполнен. {res.Message} {res.Timestamp} \r\n" +
                                                $"{msg}");
                            return;
                        }
                        else
                        {
                            // The reserve is tried only after the main workplace returns null.
                            // With a ReserveWpID of 0 the loop simply moves on to the next server.
                            if (transInfo.ReserveWpID != 0)
                            {
                                // If the reserve ID matches no workplace, reserveWp is null and the
                                // reserve counts as failed.
                                var reserveWp = _settings.Workplaces.FirstOrDefault(w => w.ID == transInfo.ReserveWpID);
                                // Cloned again, so the reserve call fills in its own client and
                                // monitor fields.
                                var reserveWPTask = Task.Factory.StartNew(() =>
                                {
                                    return reserveWp == null ? null : SetProfileRequest(msg.Clone(), reserveWp);
                                });
                                reserveWPTask.Wait();
                                if (reserveWPTask.Status == TaskStatus.Running)
                                {
                                    try
                                    {
                                        try
                                        {
                                            reserveWPTask.Dispose();
                                        }
                                        catch (Exception e)
                                        {
                                            _log.Debug($"ReserveWPTask Disposing exception {e}");
                                        }
                                        
                                    }
                                    finally
                                    {
                                        _log.Debug($"ReserveWPTask Disposed");
                                    }
                                }
                                if (reserveWPTask.Result != null)
                                {
                                    var res = reserveWPTask.Result;
                                    _log.WriteLine($"Запрос на смену профиля успешно выполнен. {res.Message} {res.Timestamp} \r\n" +
                                                        $"{msg}");
                                    return;
                                }
                                continue;
                            }
                            
                        }
                    }
                    

                }
                // Also reached at once when Servers is empty.
                _log.WriteLine($"Запрос на смену профиля не выполнен");
            }
            catch (Exception e)
            {
                _log.WriteLine($"Ошибка при трансляции сообщения {data.ConcreteMessage}.\r\n {e}");
            }
        }

        /// <summary>
        /// Sets the client identity from the workplace, then tries enabled monitors until one
        /// answers with error code 0 and returns that answer. Returns null when the candidates run
        /// out or a WebException occurs. Writes into msg and, when rotating, into
        /// wp.CurrentMonitorNumber.
        /// </summary>
        private MacroscopWebRequestAnswer SetProfileRequest(MacroscopV2SetProfileMessage msg, MacroscopWorkplaceConfig wp)
        {

            // The client is identified either by login with a blank IP, or by IP with a blank
            // login, never both.
            if (wp.UseLoginToRequest)
            {
                msg.ClientIP = string.Empty;
                msg.ClientLogin = wp.Login;
            }
            else
            {
                msg.ClientIP = wp.IP;
                msg.ClientLogin = string.Empty;
            }

            // Keeps monitor numbers whose MonitorEnabled entry at the same position is true.
            // Example: MonitorNumber {3,5,7} with MonitorEnabled {true,false,true} gives {3,7}.
            // MonitorEnabled must be at least as long as MonitorNumber.
            var monNumsIndexes = wp.MonitorNumber.Where((m, n) => { return wp.MonitorEnabled[n]; }).ToList();
            // Rotation needs two or more enabled monitors; a single one is simply tried once.
            bool autoincrement = wp.AutoincrementMonitorNumber && monNumsIndexes.Count > 1;

            // Rotation resumes after the last monitor used. With {3,7} and current 3, IndexOf
            // gives 0 and i is 1, so 7 is sent. A current number not in the list gives IndexOf -1
            // and i is 0.
            int i = autoincrement ? monNumsIndexes.IndexOf(wp.CurrentMonitorNumber) + 1 : 0;

            // The loop ends when failures empty the list, or, without rotation, once every
            // candidate has been tried; with rotation the index wraps to 0 instead.
            while (monNumsIndexes.Count > 0)
            {
                if (i >= monNumsIndexes.Count)
                {
                    if (autoincrement)
                    {
                        i = 0;
                    }
                    else
                    {
                        break;
                    }
                }
                // If the candidate is already the current monitor, for example because a
                // concurrent call just set it, it is skipped. The continue still runs the finally,
                // so the lock is released.
                if (autoincrement)
                {
                    try
                    {
                        _defaultLocker.EnterWriteLock();
                        if (wp.CurrentMonitorNumber == monNumsIndexes[i])
                        {
                            i++;
                            continue;
                        }
                        wp.CurrentMonitorNumber = monNumsIndexes[i];
                    }
                    finally
                    {
                        _defaultLocker.ExitWriteLock();
                    }
                }
                // Example without rotation: with {3,7} and i=0, 3 is sent and i becomes 1. If 3
                // fails it is removed, the list becomes {7}, i drops back to 0, and 7 is sent
                // next.
                msg.MonitorNum = monNumsIndexes[i];
                i++;
                try
                {
                    // Request throws on transport problems. Any non-zero code counts as failure,
                    // including 99, which stays when the answer has no error code line.
                    var ans = Request(msg);
                    if (ans.ErrorCode != 0)
                    {
                        _log.WriteLine($"Ошибка при выполнении запроса ErrorCode={ans.ErrorCode} Message={ans.Message}");
                        // A monitor that returns an error is dropped from this call's candidates,
                        // so it is never retried within the loop; i steps back to the one that takes its place.
                        monNumsIndexes.Remove((ushort)msg.MonitorNum);
                        i--;
                        continue;
                    }
                    else
                    {
                        return ans;
                    }
                }
                catch (WebException e)
                {
                    // Unlike other exceptions, a WebException abandons the remaining monitors and
                    // returns null at once.
                    _log.WriteLine($"Ошибка. {e} \r\n Status={e.Status}");
                    return null;
                }
                catch (Exception e)
                {
                    // Covers failures such as an unparsable timestamp or number in Request's
                    // parsing; the loop then moves on to the next candidate.
                    _log.WriteLine($"Ошибка при выполнении запроса SetProfile IP={msg.IP} Port={msg.Port} Login={msg.Login}. \r\nError: {e}");
                    // A failed request drops the monitor as an error code does, so rotation ends too.
                    monNumsIndexes.Remove((ushort)msg.MonitorNum);
                    i--;
                }
            }
            // Null here means there were no enabled monitors, or none of them succeeded.
            return null;
        }
        #endregion

        #region Connect/Close Methods
        /// <summary>
        /// Moves the stop handler from the old client to the new one, so the old client can no
        /// longer dispose the timer. StartReceive then reloads settings for the new client's ID and
        /// polls at once.
        /// </summary>
        public void Reconnect(IStreamResource resource)
        {
            _client.IsStartedChanged -= ClientIsStartedChanged;
            _client = (WebClientStreamResource)resource;
            _client.IsStartedChanged += ClientIsStartedChanged;
            StartReceive();
        }
        /// <summary>
        /// A stop disposes the polling timer; nothing here restarts polling when the client starts
        /// again, so StartReceive must be called.
        /// </summary>
        private void ClientIsStartedChanged(IConnection connection)
        {
            if (!connection.IsStarted)
            {
                _reloadProfilesTimer?.Dispose();
                _reloadProfilesTimer = null;
            }
        }
        /// <summary>
        /// Change(0, Infinite) fires a single immediate poll; regular polling comes only from
        /// LoadProfiles re-arming the timer.
        /// </summary>
        public void StartReceive()
        {
            ReloadSettings();
            if (_reloadProfilesTimer == null)
            {
                _reloadProfilesTimer = new Timer(LoadProfiles);
            }
            _reloadProfilesTimer?.Change(0, Timeout.Infinite);
        }

        /// <summary>
        /// Fetches the settings for the client's connection ID, or 0 without a client, then fills
        /// in password digests. Carries rotation positions and the profile list over from the
        /// previous settings, swaps the new object in and raises SettingsChanged.
        /// </summary>
        public void ReloadSettings()
        {
            var newSettings = (MacroscopSettings)DBResource.Instance.GetConnectionInfo(_client?.ID ?? 0).Settings;
            for (int i = 0; i < newSettings.Servers.Length; i++)
            {
                // Uppercase hex MD5 of the password bytes: BitConverter gives "0A-1B-…" and
                // Replace turns it into "0A1B…". A null Password throws here and the reload fails.
                newSettings.Servers[i].PasswordMd5 =
                    BitConverter.ToString(MD5.Create().ComputeHash(Encoding.Default.GetBytes(newSettings.Servers[i].Password))).Replace("-", "");
            }

            // On the first load there is no previous object, so every rotation position starts at
            // 0.
            if (_settings != null)
            {
                for (int i = 0; i < newSettings.Workplaces.Length; i++)
                {
                    if (newSettings.Workplaces[i].AutoincrementMonitorNumber)
                    {
                        var wp = newSettings.Workplaces[i];
                        // Positions are matched by workplace ID; a workplace that is new, or
                        // missing from the old settings, starts at 0.
                        wp.CurrentMonitorNumber = _settings.Workplaces.FirstOrDefault(w => w.ID == wp.ID)?.CurrentMonitorNumber ?? 0;
                    }
                }
            }

            // Keeps the profiles fetched by polling, so a reload does not blank them until the
            // next successful poll.
            if (_settings?.Profiles != null)
            {
                newSettings.Profiles = _settings?.Profiles;
            }

            // The new object is fully prepared before it is assigned.
            _settings = newSettings;
            SettingsChanged?.Invoke(this);
        }

        /// <summary>
        /// Timer callback with three passes. The first asks servers in order for profiles and stops
        /// at the first success. The second raises SettingsChanged for availability or profile
        /// changes. The third asks every server for its config and records its version. The finally
        /// always re-arms the timer. Servers after the first success get no profile request, so
        /// their availability comes from the config pass.
        /// </summary>
        private void LoadProfiles(object state)
        {
            try
            {
                for (int i = 0; i < _settings.Servers.Length; i++)
                {
                    var request = new MacroscopV2GetProfiles();
                    var server = _settings.Servers[i];
                    request.IP = server.IP;
                    request.Port = server.Port;
                    request.Login = server.Login;
                    request.PasswordMd5 = server.PasswordMd5;
                    try
                    {
                        var ans = Request(request);
                        if (ans.ErrorCode == 0)
                        {
                            // Changed is raised only when availability flips, not on every
                            // successful poll.
                            if (!server.IsAvailable)
                            {
                                _settings.Changed = true;
                            }
                            server.IsAvailable = true;
                            // The write lock covers parsing, comparing and replacing; the break
                            // inside the try still runs the finally, so the lock is released.
                            _lockerProfiles.EnterWriteLock();
                            try
                            {
                                var profiles = MacroscopV2GetProfilesAnswer.ParseJson(ans.Body).Profiles;

                                // New profiles and removed ones count as a change.
                                if (_settings.Profiles == null || profiles.Except(_settings.Profiles).Count() > 0 || _settings.Profiles.Except(profiles).Count() > 0)
                                {
                                    // Example: stored {A,B} and fetched {B,C}; C is new and A is
                                    // gone, so the list is replaced. The same set in a different
                                    // order is not a change, because Except compares as sets.
                                    _settings.Profiles = profiles;
                                    _isProfilesChanged = true;
                                }
                                break;
                            }
                            finally
                            {
                                _lockerProfiles.ExitWriteLock();
                            }

                        }
                        else
                        {
                            if (server.IsAvailable)
                            {
                                _settings.Changed = true;
                            }
                            server.IsAvailable = false;
                            _log.WriteLine($"Ошибка при выполнении запроса GetProfiles={ans.ErrorCode} Message={ans.Message}");
                        }
                    }
                    catch (Exception e)
                    {
                        if (server.IsAvailable)
                        {
                            _settings.Changed = true;
                        }
                        server.IsAvailable = false;
                        _log.WriteLine($"Error when loading profiles IP={server.IP} Port={server.Port}. \r\n{e}");
                    }

                }

                // Changed is cleared only after the event, so handlers still see it as true. With
                // the profile and config notifications, one poll can raise SettingsChanged up to
                // three times.
                if (_settings.Changed)
                {
                    SettingsChanged?.Invoke(this);
                    _settings.Changed = false;
                }
                try
                {
                    _lockerProfiles.EnterReadLock();
                    if (_isProfilesChanged)
                    {
                        SettingsChanged?.Invoke(this);
                        _isProfilesChanged = false;
                    }
                }
                finally
                {
                    _lockerProfiles.ExitReadLock();
                }

                // The config pass covers every server, whatever the profile pass found.
                for (int i = 0; i < _settings.Servers.Length; i++)
                {
                    var server = _settings.Servers[i];
                    try
                    {
                        var configRequest = new MacroscopV2GetConfig()
                        {
                            IP = server.IP,
                            Port = server.Port,
                            Login = server.Login,
                            PasswordMd5 = server.PasswordMd5
                        };
                        var ans = Request(configRequest);

                        // Any answer without an exception marks the server available. Request
                        // always reports code 0 for config answers, so only exceptions mark a
                        // server unavailable here.
                        if (!server.IsAvailable)
                        {
                            _settings.Changed = true;
                        }
                        server.IsAvailable = true;

                        if (ans.ErrorCode == 0)
                        {
                            var servConfig = MacroscopV2ConfigMessage.ParseJson(ans.Body);
                            // The first version fetched counts as a change, as does any differing
                            // version.
                            if (server.Version == null || server.Version != servConfig.ServerVersion)
                            {
                                server.Version = servConfig.ServerVersion;
                                _settings.Changed = true;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        if (server.IsAvailable)
                        {
                            _settings.Changed = true;
                        }
                        server.IsAvailable = false;
                        _log.WriteLine($"Error when loading config IP={server.IP} Port={server.Port}. \r\n{e}");
                    }
                    finally
                    {
                        // Pauses 100 ms after each server, success or not, so a pass over N
                        // servers takes at least N×100 ms.
                        Thread.Sleep(100);
                    }
                }

                if (_settings.Changed)
                {
                    SettingsChanged?.Invoke(this);
                    _settings.Changed = false;
                }
            }
            catch (Exception e)
            {
                _log.WriteLine($"Error : {e}");
            }
            finally
            {
                // Re-arms a one-shot 5000 ms delay measured from the end of this poll. Three
                // servers, for example, give a period of at least 5.3 s plus request time. Nothing
                // happens if the timer has been removed.
                _reloadProfilesTimer?.Change(5000, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Stops polling and saves the log; the client and its IsStartedChanged subscription are
        /// left as they are.
        /// </summary>
        public void Close()
        {
            if (_reloadProfilesTimer != null)
            {
                _reloadProfilesTimer?.Dispose();
                _reloadProfilesTimer = null;
            }
            _log.Save();
        }
        #endregion

        /// <summary>
        /// Sends the message's request string through DownloadString and parses the text.
        /// Set-profile and get-profiles answers are "Name: value" lines. A config answer is taken
        /// whole as the body and counted as success. Other types return the default failed answer.
        /// </summary>
        private MacroscopWebRequestAnswer Request(IMacroscopConcreteMessage msg)
        {
            string request = msg.GetRequest();
            _log.Debug($"Request: {request}");
            string strAnswer = _client.DownloadString($"{request}");
            MacroscopWebRequestAnswer ans = new MacroscopWebRequestAnswer();
            int bodyBegIndex = 0;
            switch (msg.MsgType)
            {
                case MacroscopMessagesTypes.SetProfile:
                case MacroscopMessagesTypes.GetProfiles:
                    // Multiline makes ^ and $ match per line. A name of word characters, spaces or
                    // hyphens precedes ": ". The value is either digits, dots, spaces and colons,
                    // such as a time or a number, or words and spaces. Example: "Error code: 0"
                    // gives param "Error code" and val "0".
                    Regex reg = new Regex(@"^(?<param>[\w\s-]*):\s(?<val>[\d\.\s:]+|[\w\s]+)$", RegexOptions.Multiline | RegexOptions.Compiled);

                    var matches = reg.Matches(strAnswer);
                    int bodyLen = 0;
                    for (int i = 0; i < matches.Count; i++)
                    {
                        if (matches[i].Success)
                        {
                            switch (matches[i].Groups["param"].Value)
                            {
                                case "Timestamp":
                                    // Parsing depends on the current culture, and a bad value
                                    // throws FormatException. SetProfileRequest treats that as a
                                    // monitor failure and LoadProfiles as a server failure.
                                    ans.Timestamp = DateTime.Parse(matches[i].Groups["val"].Value.Trim());
                                    break;
                                case "Error code":
                                    ans.ErrorCode = uint.Parse(matches[i].Groups["val"].Value.Trim());
                                    break;
                                case "Message":
                                    ans.Message = matches[i].Groups["val"].Value.Trim();
                                    break;
                                case "Body-length":
                                    bodyLen = int.Parse(matches[i].Groups["val"].Value.Trim());
                                    // The body starts right after the Body-length value. Example:
                                    // "Body-length: 42" followed by a line break and JSON yields
                                    // the trimmed JSON. The length is only checked for being above
                                    // zero and is not used to cut the text.
                                    bodyBegIndex = matches[i].Groups["val"].Index + matches[i].Groups["val"].Length;
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                    if (bodyLen > 0)
                    {
                        // Without a Body-length line, or with 0, Body stays null.
                        ans.Body = strAnswer.Substring(bodyBegIndex).Trim();
                    }
                    break;
                case MacroscopMessagesTypes.GetConfig:
                    // No headers are parsed for a config answer, so the code is forced to 0 and
                    // failures show only as exceptions.
                    ans.ErrorCode = 0;
                    ans.Message = "";
                    ans.Body = strAnswer;
                    break;
                default:
                    break;
            }
            return ans;
        }
    }
}

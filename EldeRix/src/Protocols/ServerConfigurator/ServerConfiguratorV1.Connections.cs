/*
 * Handles configurator requests on connections. Each request handler changes the database first,
 * then brings the running ConnectionsCollection in line by loading, replacing, starting or
 * stopping ConnectionInfo objects and rebuilding device listeners, and returns an answer together
 * with an after action that broadcasts the result. The static helpers translate between client
 * messages and stored settings: SettingsFrom builds settings from an Add* message,
 * AddConnectionMessage rebuilds an Add* from a database record plus the running connection, and
 * CopyProperties turns one message kind into another by matching property names.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using TordeMex;
using TordeMex.ConfigurationMessages;
using EldeRix.DataBase.Data;
using EldeRix.Domain;
using EldeRix.Domain.Connections;
using EldeRix.Domain.Devices;
using EldeRix.Protocols.IGuard;
using EldeRix.Protocols.Macroscop;
using EldeRix.Protocols.Macroscop.Messages;
using EldeRix.Protocols.Surgard;
using EldeRix.Serial;
using EldeRix.Serial.CSD;
using EldeRix.TCP.Client;
using EldeRix.TCP.Server;
using Conn = TordeMex.ConfigurationMessages.Connections;

namespace EldeRix.Protocols.ServerConfigurator
{
    /// <summary>
    /// Запросы подключений: изменение в БД и в работающем сервере (ConnectionsCollection).
    /// </summary>
    internal partial class ServerConfiguratorV1
    {
        #region Запросы

        /// <summary>
        /// after stays null whenever an error is returned, so nothing is broadcast for a failed
        /// request.
        /// </summary>
        private IClientPcMessage ConnectionAdd(Conn.Add m, out Action after)
        {
            after = null;
            var settings = SettingsFrom(m, null);
            var db = DB.AddConnection(new DBConnectionInfo(0, m.Type, m.ProtocolType, (byte)(m.ProtocolType == ProtocolTypes.Macroscop ? 2 : 1), settings));
            if (db == null)
                return Error("Не удалось добавить подключение");
            // replace is false: a freshly added ID has no earlier runtime entry.
            var ci = LoadConnection(db.ID, false);
            // Используемое подключение запускается сразу, как при загрузке сервера
            if (ci != null && ci.Connection.IsUsed)
                Task.Factory.StartNew(() => StartRuntime(ci));
            uint id = db.ID;
            // Re-reads the database when run, so clients get the stored settings and the state at
            // broadcast time.
            after = () => Broadcast(AddConnectionMessage(DB.GetConnectionInfo(id)));
            return new Answers.Success { Args = new object[] { id } };
        }

        private IClientPcMessage ConnectionChange(Conn.Change m, out Action after)
        {
            after = null;
            // The type cannot change: the Add* below is built from the stored type, and
            // CopyProperties skips Type and ProtocolType of the Change message.
            var old = DB.GetConnectionInfo(m.ID);
            if (old == null)
                return Error("Подключение не найдено");
            var add = NewAdd(old.Type);
            if (add == null)
                return Error($"Тип подключения {old.Type} не поддерживается");
            CopyProperties(m, add);
            // Old settings are passed so Macroscop ID counters carry over.
            DB.SetConnectionConfig(m.ID, SettingsFrom(add, old.Settings));
            var running = Connections.FirstOrDefault(c => c.Connection.ID == m.ID);
            // Captured before LoadConnection stops the old instance. Example: running before and
            // still IsUsed restarts at once; running but IsUsed switched off stays stopped.
            bool wasStarted = running?.Connection.IsStarted ?? false;
            var ci = LoadConnection(m.ID, true);
            if (ci != null && wasStarted && ci.Connection.IsUsed)
                StartRuntime(ci);
            after = () => ConnectionChangedToAll(m.ID);
            return new Answers.Success();
        }

        private IClientPcMessage ConnectionDelete(Conn.Delete m, out Action after)
        {
            after = null;
            // The database decides existence; when it reports nothing deleted, the runtime is
            // untouched.
            if (!DB.DeleteConnection(m.ID))
                return Error("Подключение не найдено");
            RemoveConnection(m.ID);
            // Rebuilds listeners so devices stop forwarding to the removed protocol.
            ReloadAllListeners();
            after = () => Broadcast(new Conn.Delete { ID = m.ID });
            return new Answers.Success();
        }

        private IClientPcMessage ConnectionStart(uint id, out Action after)
        {
            after = null;
            var ci = Connections.FirstOrDefault(c => c.Connection.ID == id);
            if (ci == null)
                return Error("Подключение не загружено сервером");
            // An already started connection is not started twice, yet the request still succeeds
            // and is broadcast.
            if (!ci.Connection.IsStarted)
            {
                ci.Connection.Start();
                ci.Protocol?.StartReceive();
            }
            after = () => ConnectionChangedToAll(id);
            return new Answers.Success();
        }

        private IClientPcMessage ConnectionStop(uint id, out Action after)
        {
            after = null;
            var ci = Connections.FirstOrDefault(c => c.Connection.ID == id);
            if (ci == null)
                return Error("Подключение не загружено сервером");
            // Closes the protocol first, then stops the connection.
            StopRuntime(ci);
            after = () => ConnectionChangedToAll(id);
            return new Answers.Success();
        }

        #endregion

        #region Работающий сервер

        /// <summary>
        /// Загрузить подключение из БД в ConnectionsCollection (прежнее с тем же ID останавливается и удаляется).
        /// </summary>
        private ConnectionInfo LoadConnection(uint id, bool replace)
        {
            if (replace)
                RemoveConnection(id);
            var db = DB.GetConnectionInfo(id);
            // With no record, or when CreateConnection gives null, nothing is added and null is
            // returned; callers then skip starting.
            var ci = db == null ? null : EldeRixService.CreateConnection(db, Log);
            if (ci != null)
            {
                Connections.Add(ci);
                Watch(ci);
                // Rebuilt for every device so the new protocol appears in their routes.
                ReloadAllListeners();
            }
            return ci;
        }

        private void RemoveConnection(uint id)
        {
            // ToArray because entries are removed inside the loop; every entry with this ID goes,
            // duplicates included.
            foreach (var ci in Connections.Where(c => c.Connection.ID == id).ToArray())
            {
                Unwatch(ci);
                StopRuntime(ci);
                Connections.Remove(ci);
            }
        }

        private void ReloadAllListeners()
        {
            foreach (var device in DevicesCollection.Instance)
                ReloadListeners(device);
        }

        private static void StartRuntime(ConnectionInfo ci)
        {
            try
            {
                ci.Connection.Start();
            }
            catch (Exception ex)
            {
                Log.WriteLine($"Подключение {ci.Connection.ID} не запущено. {ex.Message}");
            }
            ci.Protocol?.StartReceive();
        }

        private static void StopRuntime(ConnectionInfo ci)
        {
            try
            {
                // Protocol is null for incoming servers; a failing Close does not stop the
                // connection from being stopped.
                ci.Protocol?.Close();
            }
            catch (Exception) { }
            // Stop не запущенного COM-порта падает (его лог создается в Start)
            if (ci.Connection.IsStarted)
                ci.Connection.Stop();
        }

        #endregion

        #region Сообщения и настройки

        /// <summary>
        /// Разослать Change* подключения с его настройками из БД и текущим состоянием.
        /// </summary>
        internal static void ConnectionChangedToAll(uint id)
        {
            // Null when the record is missing or its settings pair is not recognised; then nothing
            // is broadcast.
            var add = AddConnectionMessage(DB.GetConnectionInfo(id));
            if (add == null) return;
            var change = NewChange(add.Type);
            // Example: an AddIGuardTCPServer fills a ChangeIGuardTCPServer with Port, timeouts,
            // description and state.
            CopyProperties(add, change);
            Broadcast(change);
        }

        private static Conn.Add NewAdd(ConnectionTypes type)
        {
            // A type without a case gives null, which ConnectionChange reports as unsupported.
            switch (type)
            {
                case ConnectionTypes.TCPServer: return new Conn.AddIGuardTCPServer();
                case ConnectionTypes.CSDReceiver: return new Conn.AddIGuardCSDReceiver();
                case ConnectionTypes.TCPClient: return new Conn.AddSurgardTCPClient();
                case ConnectionTypes.COMClient: return new Conn.AddSurgardCOMClient();
                case ConnectionTypes.WebClient: return new Conn.AddMacroscop();
                default: return null;
            }
        }

        /// <summary>
        /// Same type mapping as NewAdd, for the Change* side.
        /// </summary>
        private static Conn.Change NewChange(ConnectionTypes type)
        {
            switch (type)
            {
                case ConnectionTypes.TCPServer: return new Conn.ChangeIGuardTCPServer();
                case ConnectionTypes.CSDReceiver: return new Conn.ChangeIGuardCSDReceiver();
                case ConnectionTypes.TCPClient: return new Conn.ChangeSurgardTcpClient();
                case ConnectionTypes.COMClient: return new Conn.ChangeSurgardComClient();
                case ConnectionTypes.WebClient: return new Conn.ChangeMacroscop();
                default: return null;
            }
        }

        /// <summary>
        /// Add* и Change* одного вида называют поля одинаково: копируются одноименные свойства того же типа.
        /// </summary>
        private static void CopyProperties(object from, object to)
        {
            // Only public properties are listed, but a non-public setter is still used.
            foreach (var p in to.GetType().GetProperties())
            {
                var setter = p.GetSetMethod(true);
                var source = from.GetType().GetProperty(p.Name);
                // Skipping MsgType, Type and ProtocolType keeps the target's own message kind. A
                // same-named property of another type, say int against ushort, is not copied.
                if (setter == null || source == null || source.PropertyType != p.PropertyType || p.Name == nameof(IClientPcMessage.MsgType)
                    || p.Name == nameof(Conn.Add.Type) || p.Name == nameof(Conn.Add.ProtocolType))
                    continue;
                // Values are assigned directly, so arrays end up shared between the two messages.
                setter.Invoke(to, new[] { source.GetValue(from) });
            }
        }

        /// <summary>
        /// Настройки для БД (connections_params) из Add* клиента; old - прежние настройки (счетчики ID Macroscop).
        /// </summary>
        private static IProtocolSettings SettingsFrom(Conn.Add m, IProtocolSettings old)
        {
            // Chosen by the runtime type of the message; an unknown kind throws
            // NotSupportedException.
            switch (m)
            {
                case Conn.AddIGuardTCPServer a:
                    return new IGuardSettings(a.ReconnectTimeout, a.SendLostConnectTimeout, a.SendConnectedAtStart)
                    {
                        ConnectionSetting = new TCPServerConnectionSetting { IsUsed = a.IsUsed, Description = a.Description, Port = a.Port }
                    };
                case Conn.AddIGuardCSDReceiver a:
                    return new IGuardSettings(a.ReconnectTimeout, a.SendLostConnectTimeout, a.SendConnectedAtStart)
                    {
                        ConnectionSetting = new CSDServerConnectionSetting { IsUsed = a.IsUsed, Description = a.Description, Port = a.Port }
                    };
                case Conn.AddSurgardTCPClient a:
                    return new SurgardSettings(a.KeepAliveTimeout)
                    {
                        ConnectionSetting = new TCPClientConnectionSetting { IsUsed = a.IsUsed, Description = a.Description, IP = a.IP, Port = a.Port }
                    };
                case Conn.AddSurgardCOMClient a:
                    return new SurgardSettings(a.KeepAliveTimeout)
                    {
                        ConnectionSetting = new SerialPortConnectionSetting
                        {
                            IsUsed = a.IsUsed, Description = a.Description, ComPortName = a.Port,
                            ComPortSpeed = a.BaudRate, DataBits = a.DataBits, StopBits = a.StopBits
                        }
                    };
                case Conn.AddMacroscop a:
                    // Reusing old settings keeps the ID counters going; an added connection starts
                    // from fresh settings.
                    var s = old as MacroscopSettings ?? new MacroscopSettings();
                    s.ConnectionSetting = new DefaultConnectionSetting { IsUsed = a.IsUsed, Description = a.Description };
                    // Null IP arrays count as no entries; the other parallel arrays are indexed by
                    // the same position and must be at least that long.
                    var ips = a.ServersIP ?? new string[0];
                    // Новым серверам и рабочим местам (ID = 0) ID выдают счетчики настроек
                    s.Servers = ips.Select((ip, i) => new MacroscopServerConfig(
                        a.ServersID?.ElementAtOrDefault(i) is uint sid && sid != 0 ? sid : s.ServersIDs,
                        ip, a.ServersPorts[i], a.ServersLogins[i], a.ServersPasswords[i], a.ServersDescriptions[i], a.ServersNotes[i])).ToArray();
                    var wps = a.WorkplaceIP ?? new string[0];
                    s.Workplaces = wps.Select((ip, i) => new MacroscopWorkplaceConfig(
                        a.WorkplacesID?.ElementAtOrDefault(i) is uint wid && wid != 0 ? wid : s.WorkplacesIDs,
                        ip, a.WorkplaceLogins[i], a.WorkplaceDescriptions[i], a.WorkplaceMonitorNumbers[i] ?? new ushort[0],
                        a.WorkplaceMonitorDescriptions[i] ?? new string[0], a.WorkplaceMonitorEnabled[i] ?? new bool[0],
                        a.WorkplaceUseLoginToRequest[i], a.WorkplaceAutoIncrementMonitor[i])).ToArray();
                    return s;
                default:
                    throw new NotSupportedException($"Подключение {m.MsgType} не поддерживается");
            }
        }

        /// <summary>
        /// Add* для клиента: настройки из БД, состояние (и данные Macroscop) из работающего сервера.
        /// </summary>
        internal static Conn.Add AddConnectionMessage(DBConnectionInfo db)
        {
            if (db == null) return null;
            // With no watched collection, or the connection not loaded, IsStarted is false and no
            // live Macroscop data is added.
            var running = _watchedCollection?.FirstOrDefault(c => c.Connection.ID == db.ID);
            var setting = db.Settings?.ConnectionSetting;
            Conn.Add m;
            // Each case pairs a protocol settings type with a connection setting type; any other
            // pair returns null.
            switch (db.Settings)
            {
                case IGuardSettings g when setting is TCPServerConnectionSetting t:
                    m = new Conn.AddIGuardTCPServer(t.Description, t.IsUsed)
                    { Port = t.Port, ReconnectTimeout = g.ReconnectTimeout, SendLostConnectTimeout = g.SendLostConnectionTimeout, SendConnectedAtStart = g.SendConnectedAtStarted };
                    break;
                case IGuardSettings g when setting is CSDServerConnectionSetting c:
                    m = new Conn.AddIGuardCSDReceiver(c.Description, c.IsUsed)
                    { Port = c.Port, ReconnectTimeout = g.ReconnectTimeout, SendLostConnectTimeout = g.SendLostConnectionTimeout, SendConnectedAtStart = g.SendConnectedAtStarted };
                    break;
                case SurgardSettings g when setting is TCPClientConnectionSetting t:
                    m = new Conn.AddSurgardTCPClient(t.Description, t.IsUsed) { IP = t.IP, Port = t.Port, KeepAliveTimeout = g.KeepAliveTimeout };
                    break;
                case SurgardSettings g when setting is SerialPortConnectionSetting c:
                    m = new Conn.AddSurgardCOMClient(c.Description, c.IsUsed)
                    { Port = c.ComPortName, BaudRate = c.ComPortSpeed, DataBits = c.DataBits, StopBits = c.StopBits, KeepAliveTimeout = g.KeepAliveTimeout };
                    break;
                case MacroscopSettings g:
                    // Live data comes only from a running protocol that is a Macroscop one.
                    m = MacroscopMessage(g, (running?.Protocol as IMacroscopProtocol)?.Settings);
                    break;
                default:
                    return null;
            }
            m.ID = db.ID;
            m.IsStarted = running?.Connection.IsStarted ?? false;
            return m;
        }

        /// <summary>
        /// Все массивы непустые и одной длины: клиент разыменовывает каждый. Версии, доступность и профили - из работающего протокола.
        /// </summary>
        private static Conn.AddMacroscop MacroscopMessage(MacroscopSettings s, MacroscopSettings live)
        {
            var servers = s.Servers ?? new MacroscopServerConfig[0];
            var wps = s.Workplaces ?? new MacroscopWorkplaceConfig[0];
            // The counts given here are the lengths the loops below index up to.
            var m = new Conn.AddMacroscop(s.ConnectionSetting?.Description, s.ConnectionSetting?.IsUsed ?? false, servers.Length, wps.Length);
            for (int i = 0; i < servers.Length; i++)
            {
                var srv = servers[i];
                m.ServersID[i] = srv.ID;
                m.ServersIP[i] = srv.IP;
                m.ServersPorts[i] = srv.Port;
                m.ServersLogins[i] = srv.Login;
                m.ServersPasswords[i] = srv.Password;
                m.ServersDescriptions[i] = srv.Description;
                m.ServersNotes[i] = srv.Note;
            }
            // Matched by server ID, not position. Example: a stored server missing from the live
            // list gets version "" and available false.
            var liveServers = servers.Select(srv => live?.Servers?.FirstOrDefault(l => l.ID == srv.ID)).ToArray();
            m.ServersVersions = liveServers.Select(l => l?.Version?.ToString() ?? "").ToArray();
            m.ServersAvailable = liveServers.Select(l => l?.IsAvailable ?? false).ToArray();
            // Each profile becomes an [ID, Name] pair; without a running protocol the list is
            // empty.
            m.ClusterProfiles = (live?.Profiles ?? new ProfileInfo[0]).Select(p => new[] { p.ID, p.Name }).ToArray();
            for (int i = 0; i < wps.Length; i++)
            {
                var wp = wps[i];
                m.WorkplacesID[i] = wp.ID;
                m.WorkplaceIP[i] = wp.IP;
                m.WorkplaceLogins[i] = wp.Login;
                m.WorkplaceDescriptions[i] = wp.Description;
                // Null monitor arrays become empty, so every element the client reads is non-null.
                m.WorkplaceMonitorNumbers[i] = wp.MonitorNumber ?? new ushort[0];
                m.WorkplaceMonitorDescriptions[i] = wp.MonitorDescription ?? new string[0];
                m.WorkplaceMonitorEnabled[i] = wp.MonitorEnabled ?? new bool[0];
                m.WorkplaceUseLoginToRequest[i] = wp.UseLoginToRequest;
                m.WorkplaceAutoIncrementMonitor[i] = wp.AutoincrementMonitorNumber;
            }
            return m;
        }

        #endregion
    }
}

/*
 * Handles the configurator's requests for objects, transmitters, alarm descriptions, users and the
 * alarm archive. Each handler checks and writes through DB and returns one Success or Error
 * answer. Object and transmitter handlers, the user list and the archive also hand back an after
 * action. Handle runs that action only once the answer frame is written, so the client sees
 * Success before the broadcast or the bulk list. Object changes also rebuild the in-memory Device
 * and its listeners from the stored routes. Alarm-description changes go out through
 * AlarmsDescNotifier, whose Changed event each subscribed session handles for its own client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TordeMex;
using TordeMex.ConfigurationMessages;
using EldeRix.DataBase;
using EldeRix.DataBase.Data;
using EldeRix.Domain;
using EldeRix.Domain.Devices;
using EldeRix.Domain.Transmitters;

namespace EldeRix.Protocols.ServerConfigurator
{
    /// <summary>
    /// Запросы объектов, передатчиков, описаний тревог, пользователей и архива.
    /// </summary>
    internal partial class ServerConfiguratorV1
    {
        /// <summary>
        /// Read on every use, so each call goes to whatever DBResource.Instance holds at that
        /// moment.
        /// </summary>
        private static IDBResource DB => DBResource.Instance;

        #region Объекты

        /// <summary>
        /// The order is: insert the row, rewrite its routes, rebuild the live device, then
        /// broadcast from the stored state in after. If the insert fails, nothing else runs and
        /// after stays null.
        /// </summary>
        private IClientPcMessage ObjectAdd(Objects.Add m, out Action after)
        {
            after = null;
            // The id is passed as 0. obj.ID is read after AddDevice, so SaveRoutes and LoadDevice
            // depend on the id that obj holds once the insert returns.
            var obj = new DBObject(0, m.Number, m.TransmitterID, m.Description, m.Type, m.Handled);
            if (!DB.AddDevice(obj))
                return Error("Не удалось добавить объект");
            // Routes are saved before LoadDevice because ReloadListeners reads them back from the
            // database to choose the device's listeners.
            SaveRoutes(obj.ID, m);
            LoadDevice(obj);
            // The broadcast message is built when after runs, not now, so it carries the routes as
            // stored at that time.
            after = () => Broadcast(ObjectMessage(new Objects.Add(), obj));
            return new Answers.Success();
        }

        private IClientPcMessage ObjectChange(Objects.Change m, out Action after)
        {
            after = null;
            // Existence is checked up front because ChangeDevice's result cannot tell a missing
            // row from one whose values did not change.
            if (DB.GetDevice(m.IDDB) == null)
                return Error("Объект не найден");
            var obj = new DBObject(m.IDDB, m.Number, m.TransmitterID, m.Description, m.Type, m.Handled);
            // Те же значения дают 0 измененных строк - это не ошибка
            DB.ChangeDevice(obj);
            SaveRoutes(obj.ID, m);
            LoadDevice(obj);
            after = () => Broadcast(ObjectMessage(new Objects.Change(), obj));
            return new Answers.Success();
        }

        private IClientPcMessage ObjectDelete(Objects.Delete m, out Action after)
        {
            after = null;
            if (!DB.DeleteDevice(m.IDDB))
                return Error("Объект не найден");
            // Only the in-memory device with the same database id is removed; transmitters and
            // routes are left in place.
            RemoveDevices(d => d.ID == m.IDDB);
            // Built from the request's own fields because the row no longer exists and
            // ObjectMessage could not read it back.
            after = () => Broadcast(new Objects.Delete { IDDB = m.IDDB, Number = m.Number, TransmitterID = m.TransmitterID });
            return new Answers.Success();
        }

        /// <summary>
        /// Маршруты объекта: пересылка в подключения (translations_configurations) и маршрут Macroscop.
        /// </summary>
        private static void SaveRoutes(uint objectId, Objects.Add m)
        {
            // Routes are replaced, not merged: every stored route of the object is deleted, then
            // the requested set is written again.
            DB.DeleteRetranslationsConfig(objectId);
            // Null Routes means no routes. Duplicates are collapsed and unknown connection ids are
            // skipped without error. For example, Routes {3, 3, 7} with no connection 7 stores a
            // single route to connection 3.
            foreach (var connId in (m.Routes ?? new uint[0]).Distinct())
            {
                var conn = DB.GetConnectionInfo(connId);
                if (conn != null)
                    DB.AddRetranslationsConfig(new DBTranslationInfo(objectId, conn));
            }
            // When the feature is off in settings, the stored route of this kind is left
            // untouched.
            if (AppSettings.Instance.MacroscopEnabled)
            {
                // A disabled route is written as an all-zero entry rather than deleted.
                // ReloadListeners and ObjectMessage treat ConnectionID 0 as no route.
                DB.AddOrChangeMacroscopRetranslationConfig(m.MacroscopEnable
                    ? new DBMacroscopTranslationInfo(objectId, m.MacroscopConnectionID, m.MacroscopWorkplaceID,
                        m.MacroscopDuplicationWorkplaceID, m.MacroscopReserveWorkplaceID, m.MacroscopProfileID)
                    : new DBMacroscopTranslationInfo(objectId, 0, 0, 0, 0, ""));
            }
        }

        /// <summary>
        /// Заменить объект в работающем сервере; получатели - как в EldeRixService.Init.
        /// </summary>
        private void LoadDevice(DBObject obj)
        {
            // The existing Device with this id is dropped first, so the collection never holds two
            // devices for one object.
            RemoveDevices(d => d.ID == obj.ID);
            // The transmitter comes from the live TransmittersCollection, not from the database
            // row.
            var device = new Device(obj.ID, obj.Number, obj.Handled, TransmittersCollection.Instance.GetTransmitter(obj.TransmitterID));
            ReloadListeners(device);
            DevicesCollection.Instance.Add(device);
        }

        private void ReloadListeners(Device device)
        {
            // Collects the connection ids that should receive this device's events. Null from the
            // database gives an empty set.
            uint[] retr = DB.GetRetranslationsConfig(device.ID)?.Select(info => info.ToDBConnection.ID).ToArray() ?? new uint[0];
            // Маршрут Macroscop - как в EldeRixService.Init
            var macroscopRoute = DB.GetMacroscopTranslationConfig(device.ID);
            // The extra route is added only when its connection id is non-zero. For example,
            // stored routes {2, 5} plus a route on connection 9 give {2, 5, 9}.
            if (macroscopRoute != null && macroscopRoute.ConnectionID != 0)
                retr = retr.Concat(new[] { macroscopRoute.ConnectionID }).ToArray();
            // Only connections currently in Connections are used, so an id with no live connection
            // simply contributes no listener.
            device.ReLoadListeners(Connections.Where(c => retr.Contains(c.Connection.ID)).Select(c => c.Protocol));
        }

        private static void RemoveDevices(Func<Device, bool> match)
        {
            // ToArray takes a snapshot first, so removal does not change the sequence while it is
            // being enumerated.
            foreach (var d in DevicesCollection.Instance.Where(match).ToArray())
                DevicesCollection.Instance.Remove(d);
        }

        internal static Objects.Add ObjectMessage(Objects.Add m, DBObject o)
        {
            m.IDDB = o.ID;
            m.Number = o.Number;
            m.TransmitterID = o.TransmitterID;
            m.Description = o.Description;
            m.Handled = o.Handled;
            m.Type = o.Type;
            // Route ids are read fresh from the database, so the message reflects what is stored,
            // not what was requested.
            m.Routes = DB.GetRetranslationsConfig(o.ID)?.Select(r => r.ToDBConnection.ID).ToArray() ?? new uint[0];
            // The Macroscop fields are filled only when the setting is on and a non-zero
            // connection is stored. Otherwise they keep the values the passed message already had.
            var macroscop = AppSettings.Instance.MacroscopEnabled ? DB.GetMacroscopTranslationConfig(o.ID) : null;
            if (macroscop != null && macroscop.ConnectionID != 0)
            {
                m.MacroscopEnable = true;
                m.MacroscopConnectionID = macroscop.ConnectionID;
                m.MacroscopWorkplaceID = macroscop.WorkplaceID;
                m.MacroscopDuplicationWorkplaceID = macroscop.DuplicationWpID;
                m.MacroscopReserveWorkplaceID = macroscop.ReserveWpID;
                m.MacroscopProfileID = macroscop.ProfileID;
            }
            return m;
        }

        #endregion

        #region Передатчики

        private IClientPcMessage TransmitterAdd(Transmitters.Add m, out Action after)
        {
            after = null;
            // Transmitter ids come from the client, so a duplicate is rejected here before the
            // insert is tried.
            if (DB.GetTransmitterInfo(m.ID) != null)
                return Error($"Передатчик с номером {m.ID} уже существует");
            // The three connection-time fields start as null for a new transmitter.
            if (!DB.AddTransmitter(new DBTransmitter(m.ID, m.Password, m.Description, m.Handled, null, null, null, m.SimNumOne, m.SimNumTwo)))
                return Error("Не удалось добавить передатчик");
            // The live transmitter is added only if absent, so a leftover entry with the same id
            // is reused.
            if (TransmittersCollection.Instance.GetTransmitter(m.ID) == null)
                TransmittersCollection.Instance.Add(new Transmitter(m.ID));
            // The message is read back from the database when after runs, so server-filled fields
            // appear in the broadcast.
            after = () => Broadcast(TransmitterMessage(new Transmitters.Add(), DB.GetTransmitterInfo(m.ID)));
            return new Answers.Success();
        }

        private IClientPcMessage TransmitterChange(Transmitters.Change m, out Action after)
        {
            after = null;
            if (DB.GetTransmitterInfo(m.ID) == null)
                return Error("Передатчик не найден");
            // Existence is checked first, so AddOrSetTransmitter here only updates and never
            // creates a transmitter.
            DB.AddOrSetTransmitter(new DBTransmitter(m.ID, m.Password, m.Description, m.Handled, null, null, null, m.SimNumOne, m.SimNumTwo));
            after = () => Broadcast(TransmitterMessage(new Transmitters.Change(), DB.GetTransmitterInfo(m.ID)));
            return new Answers.Success();
        }

        private IClientPcMessage TransmitterDelete(Transmitters.Delete m, out Action after)
        {
            after = null;
            // The in-memory cleanup below runs only when the database delete succeeds.
            if (!DB.DeleteTransmitter(m.ID))
                return Error("Передатчик не найден");
            // В БД удалены и объекты передатчика
            RemoveDevices(d => d.Transmitter?.ID == m.ID);
            // The live transmitter is dropped after its devices, which were matched through their
            // Transmitter references.
            var transmitter = TransmittersCollection.Instance.GetTransmitter(m.ID);
            if (transmitter != null)
                TransmittersCollection.Instance.Remove(transmitter);
            after = () => Broadcast(new Transmitters.Delete { ID = m.ID });
            return new Answers.Success();
        }

        /// <summary>
        /// Полное состояние передатчика для клиента: хранимые поля из БД.
        /// </summary>
        internal static Transmitters.Add TransmitterMessage(Transmitters.Add m, DBTransmitter t)
        {
            m.ID = t.ID;
            m.Password = t.Password;
            m.Description = t.Description;
            m.Handled = t.Handled;
            m.FirstConnectTime = t.FirstConnectTime;
            m.LostConnectTime = t.LostConnectTime;
            m.LastMessageTime = t.LastMessageTime;
            m.SimNumOne = t.Sim1Num;
            m.SimNumTwo = t.Sim2Num;
            // Any status bytes already on the passed message are kept. A null array becomes an
            // empty one.
            m.ChannelsStatus = m.ChannelsStatus ?? new byte[0];
            // Состояние связи - у передатчика в памяти (протокол i-Guard)
            var live = TransmittersCollection.Instance.GetTransmitter(t.ID);
            // A transmitter absent from the live collection leaves the connection fields at the
            // message's defaults.
            if (live != null)
            {
                m.IsConnected = live.IsConnected;
                m.ReconnectWait = live.ReconnectWait;
                m.SWVersion = live.SWVersion;
                m.SWRevision = live.SWRevision;
                m.IP = live.IP;
            }
            return m;
        }

        #endregion

        #region Описания тревог

        private static DBEventDescription EventDescription(uint id, AlarmInfo.Add m)
        {
            // Group ids are stored as one comma-joined string. For example, {1, 4} becomes "1,4",
            // and null becomes an empty string.
            return new DBEventDescription(id, m.Protocol, m.Code, m.Attribute, m.Description, m.Color, string.Join(",", m.GroupsID ?? new uint[0]));
        }

        private IClientPcMessage AlarmInfoAdd(AlarmInfo.Add m)
        {
            var desc = EventDescription(0, m);
            if (!DB.AddEventInfo(desc))
                return Error("Не удалось добавить описание тревоги");
            // The notifier is optional. Without one, the change is stored but no session is told
            // about it.
            AlarmsDescNotifier?.Notify(NotifyTypes.Added, desc.ID);
            return new Answers.Success();
        }

        private IClientPcMessage AlarmInfoChange(AlarmInfo.Change m)
        {
            // The pre-check gives a not-found error, since ChangeEventInfo's result is not used.
            if (DB.GetEventInfo(m.ID) == null)
                return Error("Описание тревоги не найдено");
            DB.ChangeEventInfo(m.ID, EventDescription(m.ID, m));
            AlarmsDescNotifier?.Notify(NotifyTypes.Changed, m.ID);
            return new Answers.Success();
        }

        private IClientPcMessage AlarmInfoDelete(AlarmInfo.Delete m)
        {
            if (!DB.DeleteEventInfo(m.ID))
                return Error("Описание тревоги не найдено");
            AlarmsDescNotifier?.Notify(NotifyTypes.Deleted, m.ID);
            return new Answers.Success();
        }

        /// <summary>
        /// Изменение описания тревоги в любой сессии: каждая вошедшая сессия отправляет его своему клиенту.
        /// </summary>
        private void AlarmsDescNotifier_Changed(NotifyTypes type, uint id)
        {
            // Sessions that have not signed in ignore the change, even though they are subscribed
            // from construction.
            if (User == null) return;
            try
            {
                // A deleted description can no longer be read back, so only its id is sent.
                if (type == NotifyTypes.Deleted)
                {
                    Push(new AlarmInfo.Delete { ID = id });
                    return;
                }
                var desc = DB.GetEventInfo(id);
                // A description that has disappeared by the time the event is handled is skipped
                // silently.
                if (desc != null)
                    Push(AlarmInfoMessage(type == NotifyTypes.Added ? new AlarmInfo.Add() : new AlarmInfo.Change(), desc));
            }
            catch (Exception ex)
            {
                Log.WriteLine($"Сессия {ID}: ошибка отправки описания тревоги. {ex.Message}");
            }
        }

        internal static AlarmInfo.Add AlarmInfoMessage(AlarmInfo.Add m, DBEventDescription d)
        {
            m.ID = d.ID;
            m.Protocol = d.Protocol;
            m.Code = d.Code;
            m.Attribute = d.Attribute;
            m.Description = d.Description;
            m.Color = d.Color;
            // Group 0 is dropped on output. For example, stored groups {0, 3} go out as {3}.
            m.GroupsID = d.GroupsID.Where(g => g != 0).ToArray();
            return m;
        }

        #endregion

        #region Пользователи

        private IClientPcMessage UsersGetInfo(out Action after)
        {
            // The list is read now, while the request is handled, but sent in after, framed by
            // Begin and End markers.
            var users = DB.GetUsersInfo() ?? new DBUserInfo[0];
            after = () =>
            {
                var items = new List<IClientPcMessage> { new Users.BeginSendUsersInfo() };
                items.AddRange(users.Select(u => new Users.UserInfo { Login = u.Login, Permissions = u.Permissions.ToString() }));
                items.Add(new Users.EndSendUsersInfo());
                Push(items.ToArray());
            };
            return new Answers.Success();
        }

        private IClientPcMessage UserAdd(Users.AddUser m)
        {
            // Duplicate logins are found by scanning the full user list. A null list counts as
            // empty.
            if ((DB.GetUsersInfo() ?? new DBUserInfo[0]).Any(u => u.Login == m.Login))
                return Error($"Пользователь {m.Login} уже существует");
            // The password arrives encrypted with a key derived from the login and is stored only
            // as PasswordHash of login and plain text.
            string pass = Decrypt(m.Password, LoginKey(m.Login));
            if (!DB.AddUser(new DBUserInfo(0, m.Login, PasswordHash(m.Login, pass), "")))
                return Error("Не удалось добавить пользователя");
            return new Answers.Success();
        }

        private IClientPcMessage UserSetPassword(Users.SetUserPassword m)
        {
            string pass = Decrypt(m.Password, LoginKey(m.Login));
            // False from SetUserPassword is not taken as failure on its own. The user list decides
            // whether the login exists.
            if (!DB.SetUserPassword(m.Login, PasswordHash(m.Login, pass)))
            {
                // Тот же пароль дает 0 измененных строк
                if (!(DB.GetUsersInfo() ?? new DBUserInfo[0]).Any(u => u.Login == m.Login))
                    return Error("Пользователь не найден");
            }
            return new Answers.Success();
        }

        private IClientPcMessage UserChange(Users.ChangeUser m)
        {
            // Same pattern as the password change: false is an error only when the login is
            // missing from the user list.
            if (!DB.ChangeUserInfo(m.Login, m.Permissions))
            {
                if (!(DB.GetUsersInfo() ?? new DBUserInfo[0]).Any(u => u.Login == m.Login))
                    return Error("Пользователь не найден");
            }
            return new Answers.Success();
        }

        private IClientPcMessage UserDelete(Users.DeleteUser m)
        {
            // Any false result from DeleteUser is reported as not found.
            if (!DB.DeleteUser(m.Login))
                return Error("Пользователь не найден");
            return new Answers.Success();
        }

        #endregion

        #region Архив тревог

        private IClientPcMessage AlarmsArchive(Events.GetAlarmsArchive m, out Action after)
        {
            var filters = m.FiltersOnCodes ?? new List<Tuple<uint, uint>>();
            // Включенный фильтр без кодов не пропускает ни одного события
            DBEvent[] events = m.UseFilters && filters.Count == 0
                ? new DBEvent[0]
                : DB.GetEventsArchive(m.ObjectID, m.UsePeriod, m.BeginPeriod, m.EndPeriod, m.UseFilters, filters) ?? new DBEvent[0];
            // Each archive item is sent as an ArchiveItem with its forwarding results. The whole
            // set is split into lists by Push and wrapped in Begin and End markers.
            after = () =>
            {
                var items = new List<IClientPcMessage> { new Events.BeginSendArchive() };
                foreach (var e in events)
                {
                    // ArchiveItem is filled through ReceiveMessage, which the cast shows returns
                    // the same object typed as Events.Receive.
                    var item = (Events.ArchiveItem)ReceiveMessage(new Events.ArchiveItem(), e);
                    // Each forwarding record becomes one Sended entry that carries the parent
                    // event's id.
                    item.SendedInfo = e.TranslatedInfo.Select(t => new Events.Sended
                    {
                        ID = e.ID,
                        SendedConnectionID = t.TranslatedConnectionID,
                        SendedTime = t.TranslatedTime,
                        Status = t.TranslatedStatus
                    }).ToList();
                    items.Add(item);
                }
                items.Add(new Events.EndSendArchive());
                Push(items.ToArray());
            };
            return new Answers.Success();
        }

        /// <summary>
        /// Shared by live alarms, the initial load and the archive. The stored Section and Zone map
        /// to SectionNum and ZoneNumber.
        /// </summary>
        internal static Events.Receive ReceiveMessage(Events.Receive m, DBEvent e)
        {
            m.ID = e.ID;
            m.ObjectID = e.ObjectID;
            m.ObjectNum = e.ObjectNum;
            m.EventTime = e.EventTime;
            m.ReceiveTime = e.ReceiveTime;
            m.Code = e.Code;
            m.Attribute = e.Attribute;
            m.SectionNum = e.Section;
            m.ZoneNumber = e.Zone;
            return m;
        }

        #endregion
    }
}

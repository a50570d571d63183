using System;
using System.Collections.Generic;
using System.Linq;
using IxriRo.Model.Connections;
using TordeMex;
using System.Threading;

namespace IxriRo.Model.Macroscop
{
    /// <summary>
    /// Информационная модель соединения с системой Macroscop
    /// </summary>
    public class MacroscopClusterModel : IConnectionInfoModel, ICloneable
    {
        /// <summary>
        /// Порядковый номер
        /// </summary>
        public UInt32 ID { get; set; }

        /// <summary>
        /// Тип клиента (программный, аппаратный...)
        /// </summary>
        public ConnectionTypes Type { get; private set; }

        /// <summary>
        /// Запущен ли клиент
        /// </summary>
        public Boolean IsStarted { get; set; }

        /// <summary>
        /// Описание клиента
        /// </summary>
        public String Description { get; set; }

        /// <summary>
        /// Используется ли данный клиент
        /// </summary>
        public Boolean IsUsed { get; set; }

        /// <summary>
        /// Протокольный тип клиента
        /// </summary>
        public ProtocolTypes ProtocolType { get; private set; }

        /// <summary>
        /// NoRecursion means re-entering the write lock on the same thread throws
        /// LockRecursionException instead of nesting.
        /// </summary>
        private ReaderWriterLockSlim _lock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);

        public event Action Changed;

        /// <summary>
        /// Публичный конструктор
        /// </summary>
        /// <param name="id">Порядковый номер</param>
        /// <param name="type">Тип</param>
        /// <param name="protocolType">Протокольный тип</param>
        /// <param name="isStarted">Запущен ли</param>
        /// <param name="desc">Описание</param>
        /// <param name="isUsed">Используется ли</param>
        /// <param name="servers">Коллекция серверов</param>
        /// <param name="workplaces">Коллекция клиентов</param>
        /// <param name="profiles">Профили трансляции</param>
        public MacroscopClusterModel(UInt32 id, ProtocolTypes protocolType, ConnectionTypes type,
            Boolean isStarted, String desc, Boolean isUsed, IEnumerable<MacroscopServerModel> servers,
            IEnumerable<MacroscopWorkplaceModel> workplaces, MacroscopClusterProfileModel[] profiles, Boolean isNew = false)
        {
            IsStarted = isStarted;
            Description = desc;
            IsUsed = isUsed;
            Profiles = profiles;
            ProtocolType = protocolType;
            Type = type;
            ID = id;
            // Copied into new lists so that merging never alters the caller's collections. The
            // elements themselves are shared.
            Servers = new List<MacroscopServerModel>(servers);
            Workplaces = new List<MacroscopWorkplaceModel>(workplaces);
            IsNew = isNew;
        }

        /// <summary>
        /// Метод для создания заготовки подключения
        /// </summary>
        /// <returns>Заготовка подключения</returns>
        public static MacroscopClusterModel GetDefault()
        {
            // A blank entry has ID 0, empty collections and IsNew set.
            return new MacroscopClusterModel(0, ProtocolTypes.Macroscop, ConnectionTypes.WebClient,
                false, "Описание", false, new MacroscopServerModel[0], new MacroscopWorkplaceModel[0], new MacroscopClusterProfileModel[0],
                true);
        }

        /// <summary>
        /// Является ли это подключение новым
        /// </summary>
        public Boolean IsNew { get; set; }

        /// <summary>
        /// Является ли это подключение удаленным
        /// </summary>
        public Boolean IsRemoved { get; set; }

        /// <summary>
        /// Коллекция серверов Макроскопа
        /// </summary>
        public List<MacroscopServerModel> Servers { get; private set; }

        /// <summary>
        /// Коллекция клиентов Макроскопа
        /// </summary>
        public List<MacroscopWorkplaceModel> Workplaces { get; private set; }

        /// <summary>
        /// Профили трансляции
        /// </summary>
        public MacroscopClusterProfileModel[] Profiles { get; private set; }

        /// <summary>
        /// Обновляет данные о подключении
        /// </summary>
        /// <param name="isStarted">Запущен ли</param>
        /// <param name="desc">Описание</param>
        /// <param name="isUsed">Используется ли</param>
        /// <param name="servers">Коллекция серверов</param>
        /// <param name="workplaces">Коллекция клиентов</param>
        /// <param name="profiles">Профили трансляции</param>
        public void Refresh(Boolean isStarted, String desc, Boolean isUsed, IEnumerable<MacroscopServerModel> servers,
            IEnumerable<MacroscopWorkplaceModel> workplaces, MacroscopClusterProfileModel[] profiles)
        {
            try
            {
                _lock.EnterWriteLock();

                IsStarted = isStarted;
                Description = desc;
                IsUsed = isUsed;

                #region Обновление серверов

                // Удаление недостающих
                Servers.RemoveAll(s => servers.FirstOrDefault(serv => serv.ID == s.ID) == null);

                // Обновление существующих, добавление новых
                foreach (MacroscopServerModel serv in servers)
                {
                    // Entries missing from the input were removed above, so this lookup only finds
                    // servers being kept. With duplicate IDs in the input, the first one is added
                    // and the later ones overwrite that same instance.
                    MacroscopServerModel existingServ = Servers.FirstOrDefault(s => s.ID == serv.ID);
                    if (existingServ != null)
                    {
                        existingServ.Description = serv.Description;
                        existingServ.IP = serv.IP;
                        existingServ.Port = serv.Port;
                        existingServ.IsAvailable = serv.IsAvailable;
                        existingServ.Login = serv.Login;
                        existingServ.Password = serv.Password;
                        existingServ.Note = serv.Note;
                        existingServ.Version = serv.Version;
                    }
                    else
                    {
                        // The incoming object is stored as is, so later Refresh calls write into
                        // it.
                        Servers.Add(serv);
                    }
                }

                #endregion

                #region Обновление клиентов

                // Удаление недостающих
                Workplaces.RemoveAll(w => workplaces.FirstOrDefault(wp => wp.ID == w.ID) == null);

                // Обновление существующих, добавление новых
                foreach (MacroscopWorkplaceModel wp in workplaces)
                {
                    MacroscopWorkplaceModel existingWP = Workplaces.FirstOrDefault(w => w.ID == wp.ID);
                    if (existingWP != null)
                    {
                        existingWP.Description = wp.Description;
                        existingWP.IP = wp.IP;
                        existingWP.Login = wp.Login;

                        // Monitors are matched by Number. Monitors only in the input are not
                        // added, and existing ones absent from the input are kept.
                        foreach (MacroscopWorkplaceMonitorModel mon in wp.Monitors)
                        {
                            MacroscopWorkplaceMonitorModel existingMon = existingWP.Monitors.FirstOrDefault(m => m.Number == mon.Number);
                            if (existingMon != null)
                            {
                                existingMon.Description = mon.Description;
                                existingMon.IsEnabled = mon.IsEnabled;
                            }
                        }

                        existingWP.UseLoginToRequest = wp.UseLoginToRequest;
                        existingWP.AutoincrementMonitor = wp.AutoincrementMonitor;
                    }
                    else
                    {
                        Workplaces.Add(wp);
                    }
                }

                #endregion

                // проверка и обновление профилей трансляции
                if (!Profiles.SequenceEqual(profiles))
                    Profiles = profiles;
            }
            finally
            {
                // Released in finally so that a failure during the merge, such as a null incoming
                // sequence, does not leave the lock held. In that case Changed is not raised.
                _lock.ExitWriteLock();
            }

            // The event is raised after the write lock is released, so a handler may call Refresh
            // again without hitting the NoRecursion rule. It fires even when nothing differed.
            if (Changed != null)
                Changed();
        }

        public object Clone()
        {
            // MemberwiseClone copies the lock, the Changed subscribers and the Profiles array
            // reference; the copy gets its own lock and no subscribers, so its Refresh neither
            // waits on the original nor notifies the original's subscribers.
            var res = this.MemberwiseClone() as MacroscopClusterModel;
            res._lock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
            res.Changed = null;
            // Only the server and workplace lists get new lists of cloned elements. Profiles stays
            // shared, which holds up because Refresh replaces that array rather than changing it
            // in place.
            res.Servers = Servers.Select(s => (MacroscopServerModel)s.Clone()).ToList();
            res.Workplaces = Workplaces.Select(w => (MacroscopWorkplaceModel)w.Clone()).ToList();
            return res;
        }
    }
}

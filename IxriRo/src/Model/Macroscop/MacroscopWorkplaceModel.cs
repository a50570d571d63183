/*
 * Describes a workplace and its list of monitors. Clone copies the monitor list item by item, so
 * the copy can be edited without touching the original's monitors.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace IxriRo.Model.Macroscop
{
    public class MacroscopWorkplaceModel : ICloneable
    {
        #region Свойства
        /// <summary>
        /// Уникальный ID
        /// </summary>
        public uint ID { get; }

        /// <summary>
        /// IP
        /// </summary>
        public string IP { get; set; }

        /// <summary>
        /// Логин
        /// </summary>
        public string Login { get; set; }

        /// <summary>
        /// Описание
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Автоинкрементировать монитор?
        /// </summary>
        public bool AutoincrementMonitor { get; set; }

        /// <summary>
        /// Использовать логин при запросе видео потока?
        /// </summary>
        public bool UseLoginToRequest { get; set; }

        /// <summary>
        /// Список мониторов
        /// </summary>
        public List<MacroscopWorkplaceMonitorModel> Monitors { get; private set; }
        #endregion

        public MacroscopWorkplaceModel(uint id, string ip, string login, string desc, bool useLoginToReq,
            bool aiMonitor, IEnumerable<MacroscopWorkplaceMonitorModel> monitors = null)
        {
            ID = id;
            IP = ip;
            Login = login;
            Description = desc;
            UseLoginToRequest = useLoginToReq;
            AutoincrementMonitor = aiMonitor;
            // A given sequence is copied into a new list, so an empty sequence gives no monitors.
            // Only null yields six disabled monitors, numbered 0 to 5 and described "Монитор №1"
            // to "Монитор №6".
            Monitors = monitors != null ? new List<MacroscopWorkplaceMonitorModel>(monitors) :
                Enumerable.Range(0, 6).Select(n => new MacroscopWorkplaceMonitorModel((ushort)n, $"Монитор №{(n + 1)}", false)).ToList();
        }

        public static MacroscopWorkplaceModel GetDefaultWorkplace()
        {
            // Default workplace: ID 0, login used for requests, monitor autoincrement on, and the
            // six default monitors because no list is passed.
            return new MacroscopWorkplaceModel(0, "127.0.0.1", "root", "Рабочее место", true, true);
        }

        public object Clone()
        {
            var c = MemberwiseClone() as MacroscopWorkplaceModel;
            // MemberwiseClone alone would leave both objects sharing one Monitors list. Replacing
            // it with cloned monitors gives the copy its own list and its own items.
            c.Monitors = Monitors.Select(m => (MacroscopWorkplaceMonitorModel)m.Clone()).ToList();
            return c;
        }
    }

    public class MacroscopWorkplaceMonitorModel : ICloneable
    {
        #region Свойства
        /// <summary>
        /// Номер монитора
        /// </summary>
        public ushort Number { get; set; }

        /// <summary>
        /// Описание
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Статус
        /// </summary>
        public bool IsEnabled { get; set; }
        #endregion

        public MacroscopWorkplaceMonitorModel(ushort num, string desc, bool isEnabled)
        {
            Number = num;
            Description = desc;
            IsEnabled = isEnabled;
        }

        /// <summary>
        /// A shallow copy is complete here, since every field is a value type or an immutable
        /// string.
        /// </summary>
        public object Clone() => MemberwiseClone();
    }
}

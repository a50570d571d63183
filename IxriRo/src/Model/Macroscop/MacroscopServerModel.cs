using System;

namespace IxriRo.Model.Macroscop
{
    /// <summary>
    /// Data holder for a server. ID is fixed at construction; every other member can be changed.
    /// </summary>
    public class MacroscopServerModel : ICloneable
    {
        #region Свойства        
        /// <summary>
        /// Уникальный идентификатор сервера
        /// </summary>
        public uint ID { get; }

        /// <summary>
        /// IP адрес сервера
        /// </summary>
        public string IP { get; set; }

        /// <summary>
        /// Порт сервера
        /// </summary>
        public ushort Port { get; set; }

        /// <summary>
        /// Логин для подключения к серверу
        /// </summary>
        public string Login { get; set; }

        /// <summary>
        /// Пароль
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Описание
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Заметка
        /// </summary>
        public string Note { get; set; }

        /// <summary>
        /// Версия сервера
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Доступность подключения
        /// </summary>
        public bool IsAvailable { get; set; }
        #endregion

        #region Методы

        public MacroscopServerModel(uint id, string ip, ushort port, string login, string pass, string desc, string note,
            string ver, bool isAvailable)
        {
            ID = id;
            IP = ip;
            Port = port;
            Login = login;
            Password = pass;
            Description = desc;
            Note = note;
            Version = ver;
            IsAvailable = isAvailable;
        }

        /// <summary>
        /// Создание сервера по умолчанию
        /// </summary>
        public static MacroscopServerModel GetDefaultServer()
        {
            return new MacroscopServerModel(0, "127.0.0.1", 8080, "root", "root", $"Сервер 127.0.0.1:8080", "", "", false);
        }

        /// <summary>
        /// Shallow copy. All members are value types or strings, so the copy shares no mutable
        /// state.
        /// </summary>
        public object Clone() => MemberwiseClone();

        #endregion
    }

}

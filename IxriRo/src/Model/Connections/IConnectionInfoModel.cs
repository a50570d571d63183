using TordeMex;

namespace IxriRo.Model.Connections
{
    /// <summary>
    /// ID is the only settable member, so it can be assigned after the object is created; every
    /// other member is read-only.
    /// </summary>
    public interface IConnectionInfoModel 
    {
        /// <summary>
        /// Уникальный идентификатор подключения
        /// </summary>
        uint ID { get; set; }
        /// <summary>
        /// Тип подключения
        /// </summary>
        ConnectionTypes Type { get; }
        /// <summary>
        /// Тип протокола принимаемых данных по подключению 
        /// </summary>
        ProtocolTypes ProtocolType { get; }
        /// <summary>
        /// Подключение запущено?
        /// </summary>
        bool IsStarted { get; }
        /// <summary>
        /// Описание
        /// </summary>
        string Description { get; }
        /// <summary>
        /// Подключение задействовано в объекте?
        /// </summary>
        bool IsUsed { get; }
    }
}

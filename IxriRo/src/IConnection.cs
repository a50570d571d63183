using System.ComponentModel;
using IxriRo.Domain;
using TordeMex;

namespace IxriRo
{
    /// <summary>
    /// Address and the GetStreamResource arguments are untyped. Their meaning depends on the
    /// implementing connection and its Type.
    /// </summary>
    public interface IConnection : INotifyPropertyChanged
    {
        /// <summary>
        /// Тип подключения.
        /// </summary>
        ConnectionTypes Type { get; }

        /// <summary>
        /// IP адрес подключения.        
        /// </summary>
        object Address { get; }

        /// <summary>
        /// Статус подключения.
        /// </summary>
        bool IsStarted { get; }

        /// <summary>
        /// Запускает сервер.
        /// </summary>
        void Start();

        /// <summary>
        /// Закрывает текущее подключение.
        /// </summary>
        void Stop();

        /// <summary>
        /// Возвращает ресурс стриминга
        /// </summary>
        /// <param name="parameters">Подключение</param>
        /// <returns>Ресурс подключения</returns>
        IStreamResource GetStreamResource(params object[] parameters);
    }
}

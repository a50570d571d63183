using IxriRo.Model;
using IxriRo.Model.Macroscop;
using IxriRo.Protocols.ServerConfigurator;
using IxriRo.TCP.Client;
using IxriRo.ViewModel;
using IxriRo.ViewModel.Alarms;
using TordeMex.Domain;
using Extensions.Collections;
using System.Collections.Generic;
using System.Windows;

namespace IxriRo
{
    /// <summary>
    /// Интерфейс контроллера приложения
    /// </summary>
    public interface IAppController
    {
        #region Событие изменения конфигурации подключения к серверу Macroscop
        /// <summary>
        /// Изменена конфигурация подключения к серверу Macroscop
        /// </summary>
        event System.Action MacroscopConnectionsChanged;
        /// <summary>
        /// Вызов события <see cref="MacroscopConnectionsChanged"/>
        /// </summary>
        void OnMacroscopConnectionsChanged();
        #endregion

        /// <summary>
        /// Кластера со всеми конфигурациями
        /// </summary>
        ThreadSafeObservableCollection<MacroscopClusterModel> MacroscopClusters { get; }
        /// <summary>
        /// Возвращает список добавленных Аварий объекта
        /// </summary>
        ThreadSafeObservableCollection<AlarmViewModel> Alarms { get; }
        /// <summary>
        /// Объекты охраны
        /// </summary>
        ThreadSafeObservableCollection<ObjectModel> Objects { get; }
        /// <summary>
        /// Передатчики пультовых событий
        /// </summary>
        ThreadSafeObservableCollection<TransmitterInfoModel> Transmitters { get; }
        /// <summary>
        /// Список имеющихся подключений
        /// </summary>
        ThreadSafeObservableCollection<ConnectionInfoModel> Connections { get; }
        /// <summary>
        /// Все доступные цвета тревоги
        /// </summary>
        ThreadSafeObservableCollection<AlarmColor> AlarmsColors { get; }
        /// <summary>
        /// Все группы пользователей
        /// </summary>
        List<AlarmGroup> AlarmsGroups { get; }     
        /// <summary>
        /// Основное ViewModel приложения
        /// </summary>
        MainViewModel MainPresenter { get; }
        /// <summary>
        /// Подключение к серверу
        /// </summary>
        TCPClient Connection { get; }
        /// <summary>
        /// Протокол конфигуратора серверов
        /// </summary>
        IServerConfigurator ConfigProtocol { get; }        
        /// <summary>
        /// Регистрационные данные пользователя
        /// </summary>
        UserPermissions UserPermissions { get; }
        /// <summary>
        /// Основное окно приложения
        /// </summary>
        Window MainWindow { get; }     
    }
}

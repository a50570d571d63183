using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using Extensions.Templates;
using IxriRo.Domain;
using IxriRo.Model;
using IxriRo.Protocols.ServerConfigurator;
using IxriRo.View;
using IxriRo.View.Transmitters;
using IxriRo.ViewModel.Alarms;
using IxriRo.ViewModel.Transmitters;
using TordeMex.Domain;

namespace IxriRo.ViewModel
{
    /// <summary>
    /// ViewModel главного окна: передатчики и объекты с поиском, тревоги с результатами пересылки,
    /// подключения, кластеры Macroscop. Данные приходят от сервера в коллекции приложения
    /// (IAppController), пока ConfigProtocol.IsInit показывается загрузка.
    /// </summary>
    public class MainViewModel : PropertyChangedBase, IViewModel
    {
        /// <summary>
        /// Просьба к окну выделить поле поиска передатчиков
        /// </summary>
        public event Action SelectSearchTransmittersText;
        /// <summary>
        /// Просьба к окну выделить поле поиска объектов
        /// </summary>
        public event Action SelectSearchObjectsText;

        private MainView View { get; }
        private IAppController App { get; }

        public IServerConfigurator ConfigProtocol => App.ConfigProtocol;
        public UserPermissions UserPermissions => App.UserPermissions;
        public bool MacroscopEnabled => AppSettings.Instance.MacroscopEnabled;

        /// <summary>
        /// Сервер, к которому подключен клиент
        /// </summary>
        public string Title => $"IxriRo - {AppSettings.Instance.Login}@{AppSettings.Instance.ServerIP}:{AppSettings.Instance.ServerPort}";

        public ICollectionView Transmitters { get; }
        public ICollectionView Objects { get; }
        public ICollectionView Alarms { get; }
        public ICollectionView Connections { get; }
        public ICollectionView MacroscopClusters { get; }

        #region Выбранные элементы
        private TransmitterInfoModel _selectedTransmitter;
        public TransmitterInfoModel SelectedTransmitter
        {
            get => _selectedTransmitter;
            set { if (_selectedTransmitter != value) { _selectedTransmitter = value; RaisePropertyChanged(nameof(SelectedTransmitter)); } }
        }

        private ObjectModel _selectedObject;
        public ObjectModel SelectedObject
        {
            get => _selectedObject;
            set { if (_selectedObject != value) { _selectedObject = value; RaisePropertyChanged(nameof(SelectedObject)); } }
        }

        private ConnectionInfoModel _selectedConnection;
        public ConnectionInfoModel SelectedConnection
        {
            get => _selectedConnection;
            set { if (_selectedConnection != value) { _selectedConnection = value; RaisePropertyChanged(nameof(SelectedConnection)); } }
        }

        private AlarmViewModel _selectedAlarm;
        public AlarmViewModel SelectedAlarm
        {
            get => _selectedAlarm;
            set { if (_selectedAlarm != value) { _selectedAlarm = value; RaisePropertyChanged(nameof(SelectedAlarm)); } }
        }

        /// <summary>
        /// Индекс открытой вкладки (0 - передатчики, 1 - объекты)
        /// </summary>
        private int _selectedTabIndex;
        public int SelectedTabIndex
        {
            get => _selectedTabIndex;
            set { if (_selectedTabIndex != value) { _selectedTabIndex = value; RaisePropertyChanged(nameof(SelectedTabIndex)); } }
        }
        #endregion

        #region Поиск
        private string _searchTransmittersText = string.Empty;
        /// <summary>
        /// Поиск передатчика по номеру, описанию или номеру SIM
        /// </summary>
        public string SearchTransmittersText
        {
            get => _searchTransmittersText;
            set
            {
                if (_searchTransmittersText != value)
                {
                    _searchTransmittersText = value;
                    RaisePropertyChanged(nameof(SearchTransmittersText));
                    Transmitters.Refresh();
                }
            }
        }

        private string _searchObjectsText = string.Empty;
        /// <summary>
        /// Поиск объекта по номеру, описанию или номеру передатчика
        /// </summary>
        public string SearchObjectsText
        {
            get => _searchObjectsText;
            set
            {
                if (_searchObjectsText != value)
                {
                    _searchObjectsText = value;
                    RaisePropertyChanged(nameof(SearchObjectsText));
                    Objects.Refresh();
                }
            }
        }
        #endregion

        #region Разрешение на изменение конфигурации Macroscop
        private bool _accessToChange;
        public bool AccessToChange
        {
            get => _accessToChange;
            set { if (_accessToChange != value) { _accessToChange = value; RaisePropertyChanged(nameof(AccessToChange)); } }
        }
        #endregion

        /// <summary>
        /// Перезагрузить все данные с сервера
        /// </summary>
        public ReactiveUI.ReactiveCommand<object> ReloadCommand { get; }
        /// <summary>
        /// Перейти к полю поиска открытой вкладки
        /// </summary>
        public ReactiveUI.ReactiveCommand<object> FindCommand { get; }
        /// <summary>
        /// Сведения о выбранном передатчике
        /// </summary>
        public ReactiveUI.ReactiveCommand<object> ShowTransmitterInfoCommand { get; }
        /// <summary>
        /// Закрыть главное окно и вернуться ко входу
        /// </summary>
        public ReactiveUI.ReactiveCommand<object> ExitCommand { get; }

        public MainViewModel(MainView view, IAppController app)
        {
            View = view;
            App = app;

            Transmitters = new ListCollectionView(app.Transmitters) { Filter = FilterTransmitter };
            Objects = new ListCollectionView(app.Objects) { Filter = FilterObject };
            // Новые тревоги сверху; строка тревоги добавляется до того, как заполнено время приема
            var alarms = new ListCollectionView(app.Alarms) { IsLiveSorting = true };
            alarms.LiveSortingProperties.Add(nameof(AlarmViewModel.ReceiveTime));
            alarms.SortDescriptions.Add(new SortDescription(nameof(AlarmViewModel.ReceiveTime), ListSortDirection.Descending));
            Alarms = alarms;
            // Результаты пересылки (SendedInfo) дополняются из потока сокета, а показываются
            // в строке тревоги: синхронизация регистрируется в потоке интерфейса
            foreach (var alarm in app.Alarms)
                BindingOperations.EnableCollectionSynchronization(alarm.SendedInfo, alarm.SendedInfo);
            NotifyCollectionChangedEventHandler alarmsChanged = (s, e) =>
            {
                foreach (var alarm in e.NewItems?.OfType<AlarmViewModel>() ?? Enumerable.Empty<AlarmViewModel>())
                    View.Dispatcher.BeginInvoke(new Action(() => BindingOperations.EnableCollectionSynchronization(alarm.SendedInfo, alarm.SendedInfo)));
            };
            app.Alarms.CollectionChanged += alarmsChanged;
            View.Closed += (s, e) => app.Alarms.CollectionChanged -= alarmsChanged;
            Connections = new ListCollectionView(app.Connections) { Filter = FilterConnection };
            MacroscopClusters = new ListCollectionView(app.MacroscopClusters);

            ReloadCommand = ReactiveUI.ReactiveCommand.Create();
            ReloadCommand.Subscribe(_ => ConfigProtocol.Reinitialize());

            FindCommand = ReactiveUI.ReactiveCommand.Create();
            FindCommand.Subscribe(_ =>
            {
                if (SelectedTabIndex == 1)
                    SelectSearchObjectsText?.Invoke();
                else
                    SelectSearchTransmittersText?.Invoke();
            });

            ShowTransmitterInfoCommand = ReactiveUI.ReactiveCommand.Create();
            ShowTransmitterInfoCommand.Subscribe(_ => ShowTransmitterInfoWindow());

            ExitCommand = ReactiveUI.ReactiveCommand.Create();
            ExitCommand.Subscribe(_ => View.Close());
        }

        /// <summary>
        /// Показывает состояние выбранного передатчика (двойной щелчок по строке)
        /// </summary>
        public void ShowTransmitterInfoWindow()
        {
            if (SelectedTransmitter == null)
                return;

            new ShowTransmitterInfoWindow(new ShowTransmitterInfoViewModel(SelectedTransmitter)) { Owner = View }.Show();
        }

        private static bool Contains(string text, string search) =>
            text != null && text.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0;

        private bool FilterTransmitter(object item)
        {
            if (string.IsNullOrWhiteSpace(SearchTransmittersText))
                return true;
            var search = SearchTransmittersText.Trim();
            var t = (TransmitterInfoModel)item;
            return Contains(t.ID.ToString(), search) || Contains(t.Description, search)
                   || Contains(t.SimNumOne, search) || Contains(t.SimNumTwo, search);
        }

        private bool FilterObject(object item)
        {
            if (string.IsNullOrWhiteSpace(SearchObjectsText))
                return true;
            var search = SearchObjectsText.Trim();
            var o = (ObjectModel)item;
            return Contains(o.Number.ToString(), search) || Contains(o.Description, search)
                   || (o.Transmitter != null && Contains(o.Transmitter.ID.ToString(), search));
        }

        /// <summary>
        /// Входящие и исходящие подключения видны по правам пользователя
        /// </summary>
        private bool FilterConnection(object item)
        {
            var c = (ConnectionInfoModel)item;
            if (c.ProtocolType == TordeMex.ProtocolTypes.Macroscop)
                return MacroscopEnabled;
            return c.IsInputConnection ? UserPermissions.VisibleInputConnections : UserPermissions.VisibleOutputConnections;
        }
    }
}

/*
 * Main-window state over the application's live collections. Transmitters, objects and connections
 * are shown through filtered views, and alarms through a view sorted by receive time.
 * Socket-thread notifications are moved to the UI thread with Dispatcher.BeginInvoke, and each
 * subscription is removed when the window closes. The Macroscop tree has an edit mode set by
 * AccessToChange. While it is on, server notifications do not reload the tree. Saving sends
 * deletions first, then additions and changes, and switches the mode off only if all of them
 * succeed. Switching it off reloads the tree from App.MacroscopClusters.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using Extensions.Templates;
using IxriRo.Domain;
using IxriRo.Model;
using IxriRo.Model.Macroscop;
using IxriRo.Protocols.ServerConfigurator;
using IxriRo.View;
using IxriRo.View.Transmitters;
using IxriRo.ViewModel.Alarms;
using IxriRo.ViewModel.Connections.Macroscop;
using IxriRo.ViewModel.Transmitters;
using ReactiveUI;
using TordeMex.Domain;

namespace IxriRo.ViewModel
{
    /// <summary>
    /// ViewModel главного окна: передатчики и объекты с поиском, тревоги с результатами пересылки,
    /// подключения, кластеры Macroscop. Данные приходят от сервера в коллекции приложения
    /// (IAppController), пока ConfigProtocol.IsInit показывается загрузка.
    /// </summary>
    public partial class MainViewModel : PropertyChangedBase, IViewModel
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
        /// <summary>
        /// Read from the settings on every access, not cached.
        /// </summary>
        public bool MacroscopEnabled => AppSettings.Instance.MacroscopEnabled;

        /// <summary>
        /// Сервер, к которому подключен клиент
        /// </summary>
        public string Title => $"IxriRo - {AppSettings.Instance.Login}@{AppSettings.Instance.ServerIP}:{AppSettings.Instance.ServerPort}";

        public ICollectionView Transmitters { get; }
        public ICollectionView Objects { get; }
        public ICollectionView Alarms { get; }
        public ICollectionView Connections { get; }
        /// <summary>
        /// Кластеры Macroscop (дерево вкладки Macroscop)
        /// </summary>
        public ObservableCollection<MacroscopClusterViewModel> MacroscopClusters { get; } = new ObservableCollection<MacroscopClusterViewModel>();

        #region Выбранные элементы
        private TransmitterInfoModel _selectedTransmitter;
        public TransmitterInfoModel SelectedTransmitter
        {
            get => _selectedTransmitter;
            // Reference comparison. The change notification also re-evaluates the transmitter
            // commands created in CreateDialogCommands.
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
        /// <summary>
        /// FindCommand treats 1 as the objects tab and any other index as the transmitters tab.
        /// </summary>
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
                    // The field is set before Refresh because Refresh runs FilterTransmitter again
                    // on every item, and the filter reads this text.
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
                    // Same order as for transmitters: the text is stored first, then FilterObject
                    // runs again over all objects.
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
            set
            {
                if (_accessToChange != value)
                {
                    // The order matters. Clusters get the new access first, and only then is the
                    // tree reloaded when access is turned off. Load then reapplies the
                    // already-false value to each cluster.
                    _accessToChange = value;
                    RaisePropertyChanged(nameof(AccessToChange));
                    // Снятие разрешения без сохранения отменяет изменения: дерево снова показывает данные сервера
                    foreach (var cluster in MacroscopClusters)
                        cluster.SetAccessToChange(value);
                    // Turning editing off, by the user or by a successful save, drops pending
                    // removals and unsaved edits.
                    if (!value)
                        ReloadMacroscopClusters();
                }
            }
        }

        /// <summary>
        /// Удаленные из дерева кластеры, которые еще не удалены на сервере
        /// </summary>
        private readonly List<MacroscopClusterModel> _removedMacroscopClusters = new List<MacroscopClusterModel>();

        /// <summary>
        /// Добавить кластер Macroscop
        /// </summary>
        public ReactiveUI.ReactiveCommand<object> AddMacroscopClusterCommand { get; }
        /// <summary>
        /// Сохранить изменения кластеров Macroscop на сервере
        /// </summary>
        public ReactiveUI.ReactiveCommand<object> SaveMacroscopClustersCommand { get; }

        /// <summary>
        /// Приводит дерево к App.MacroscopClusters, которые держат актуальными сообщения сервера;
        /// несохраненные изменения отменяются
        /// </summary>
        private void ReloadMacroscopClusters()
        {
            // Pending removals are forgotten. A removed cluster that still exists in App reappears
            // in the add step below. For example, cluster A is removed and still queued; its model
            // is still in models, and no view has Source A, so a new view for A is added.
            _removedMacroscopClusters.Clear();
            var models = App.MacroscopClusters.ToList();
            // ToList is needed because removing from an ObservableCollection while enumerating it
            // throws. Clusters added in the tree and never saved have a default Source that is not
            // in App, so they disappear here.
            foreach (var cluster in MacroscopClusters.Where(c => !models.Contains(c.Source)).ToList())
                MacroscopClusters.Remove(cluster);
            // The remaining views take a fresh clone of their Source, discarding edits.
            foreach (var cluster in MacroscopClusters)
                cluster.Load();
            // Models from App with no view yet, including those skipped or just removed above, get
            // a new view.
            foreach (var model in models.Where(m => MacroscopClusters.All(c => c.Source != m)))
                MacroscopClusters.Add(NewMacroscopCluster(model));
        }

        private MacroscopClusterViewModel NewMacroscopCluster(MacroscopClusterModel model)
        {
            var cluster = new MacroscopClusterViewModel(model, RemoveMacroscopCluster);
            // A new cluster takes the current edit mode, so it is editable at once when added
            // during editing.
            cluster.SetAccessToChange(AccessToChange);
            return cluster;
        }

        private void RemoveMacroscopCluster(MacroscopClusterViewModel cluster)
        {
            // The cluster leaves the tree immediately, but the server is contacted only on Save. A
            // new cluster that was never sent is simply dropped.
            MacroscopClusters.Remove(cluster);
            if (cluster.Model.IsNew)
                return;
            cluster.Model.IsRemoved = true;
            _removedMacroscopClusters.Add(cluster.Model);
        }

        /// <summary>
        /// Удаляет, добавляет и изменяет кластеры на сервере; при ошибке разрешение на изменение остается,
        /// при успехе дерево заполняется заново, а сообщения сервера приводят его к сохраненному
        /// </summary>
        private void SaveMacroscopClusters()
        {
            // Work stops at the first failure. Items that succeeded leave the pending list or lose
            // their changed flag, so a retry resends only what remains. On failure, edit mode
            // stays on.
            string error = null;
            bool ok = true;
            foreach (var model in _removedMacroscopClusters.ToList())
            {
                // The assignment keeps the failure's text in error; a successful deletion is taken
                // out of the queue right after.
                if (!(ok = ConfigProtocol.ConnectionDeleted(model, out error)))
                    break;
                _removedMacroscopClusters.Remove(model);
            }
            // ok is checked at the top, so a failed deletion skips every addition and change;
            // ToList fixes the set before IsChanged is cleared.
            foreach (var cluster in MacroscopClusters.Where(c => c.Model.IsNew || c.IsChanged).ToList())
            {
                if (!ok)
                    break;
                // GetModel writes the tree's servers and workplaces into the clone and returns
                // that clone.
                var model = cluster.GetModel();
                ok = model.IsNew ? ConfigProtocol.ConnectionAdded(model, out error)
                                 : ConfigProtocol.ConnectionChanged(model, out error);
                if (ok)
                {
                    // Добавленный получил ID от сервера: повторное сохранение его уже изменяет
                    model.IsNew = false;
                    // Cleared so that, if a later cluster fails, the retry does not send this one
                    // again.
                    cluster.IsChanged = false;
                }
            }
            if (!ok)
            {
                // This box has no owner, unlike ShowError's; an empty text shows nothing.
                if (!string.IsNullOrEmpty(error))
                    MessageBox.Show(error, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Reached only when everything succeeded; the setter then reloads the tree and ends
            // edit mode.
            AccessToChange = false;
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
            // Первая вкладка, которую пользователь может видеть ("Тревоги" видна всегда)
            _selectedTabIndex = UserPermissions.VisibleTransmitters ? 0 : UserPermissions.VisibleObjects ? 1 : 2;

            // Each view wraps the app's collection, so items added by the server appear through
            // the filter without further work.
            Transmitters = new ListCollectionView(app.Transmitters) { Filter = FilterTransmitter };
            Objects = new ListCollectionView(app.Objects) { Filter = FilterObject };
            // Новые тревоги сверху; строка тревоги добавляется до того, как заполнено время приема
            var alarms = new ListCollectionView(app.Alarms) { IsLiveSorting = true };
            // Without the live-sorting property, a row whose ReceiveTime is filled after insertion
            // would stay where it was inserted; the descending sort puts the latest alarm first.
            alarms.LiveSortingProperties.Add(nameof(AlarmViewModel.ReceiveTime));
            alarms.SortDescriptions.Add(new SortDescription(nameof(AlarmViewModel.ReceiveTime), ListSortDirection.Descending));
            Alarms = alarms;
            // Результаты пересылки (SendedInfo) дополняются из потока сокета, а показываются
            // в строке тревоги: синхронизация регистрируется в потоке интерфейса
            foreach (var alarm in app.Alarms)
                BindingOperations.EnableCollectionSynchronization(alarm.SendedInfo, alarm.SendedInfo);
            // CollectionChanged may be raised on the socket thread, so registration is posted to
            // the UI thread. The SendedInfo collection serves as its own lock. For removals and
            // resets NewItems is null, and nothing is registered.
            NotifyCollectionChangedEventHandler alarmsChanged = (s, e) =>
            {
                foreach (var alarm in e.NewItems?.OfType<AlarmViewModel>() ?? Enumerable.Empty<AlarmViewModel>())
                    View.Dispatcher.BeginInvoke(new Action(() => BindingOperations.EnableCollectionSynchronization(alarm.SendedInfo, alarm.SendedInfo)));
            };
            app.Alarms.CollectionChanged += alarmsChanged;
            // Unsubscribing on close stops the app's collection from keeping this view model alive
            // and invoking a closed window's dispatcher.
            View.Closed += (s, e) => app.Alarms.CollectionChanged -= alarmsChanged;
            // Connections are filtered once by permissions; FilterConnection has no search text,
            // so this view is not refreshed here.
            Connections = new ListCollectionView(app.Connections) { Filter = FilterConnection };
            // Сервер добавил, изменил или удалил кластер (из потока сокета)
            Action macroscopChanged = () => View.Dispatcher.BeginInvoke(new Action(() =>
            {
                // During editing the notification is ignored; the tree catches up when
                // AccessToChange is turned off.
                if (!AccessToChange)
                    ReloadMacroscopClusters();
            }));
            app.MacroscopConnectionsChanged += macroscopChanged;
            View.Closed += (s, e) => app.MacroscopConnectionsChanged -= macroscopChanged;
            // The first fill happens before the commands exist; AccessToChange is still false, so
            // the clusters start read-only.
            ReloadMacroscopClusters();

            // Adding is possible only in edit mode; the new default cluster is sent to the server
            // on Save.
            AddMacroscopClusterCommand = ReactiveUI.ReactiveCommand.Create(this.WhenAnyValue(x => x.AccessToChange));
            AddMacroscopClusterCommand.Subscribe(_ => MacroscopClusters.Add(NewMacroscopCluster(MacroscopClusterModel.GetDefault())));

            SaveMacroscopClustersCommand = ReactiveUI.ReactiveCommand.Create(this.WhenAnyValue(x => x.AccessToChange));
            SaveMacroscopClustersCommand.Subscribe(_ => SaveMacroscopClusters());

            ReloadCommand = ReactiveUI.ReactiveCommand.Create();
            // Only asks the server to reinitialize; the views update as the app's collections
            // change.
            ReloadCommand.Subscribe(_ => ConfigProtocol.Reinitialize());

            FindCommand = ReactiveUI.ReactiveCommand.Create();
            FindCommand.Subscribe(_ =>
            {
                // Any tab other than objects, including alarms, focuses the transmitter search.
                if (SelectedTabIndex == 1)
                    SelectSearchObjectsText?.Invoke();
                else
                    SelectSearchTransmittersText?.Invoke();
            });

            ShowTransmitterInfoCommand = ReactiveUI.ReactiveCommand.Create();
            ShowTransmitterInfoCommand.Subscribe(_ => ShowTransmitterInfoWindow());

            ExitCommand = ReactiveUI.ReactiveCommand.Create();
            ExitCommand.Subscribe(_ => View.Close());

            // Called last because the dialog commands use View, App and this object's selection
            // properties.
            CreateDialogCommands();
        }

        /// <summary>
        /// Показывает состояние выбранного передатчика (двойной щелчок по строке)
        /// </summary>
        public void ShowTransmitterInfoWindow()
        {
            // A double click on an empty area leaves SelectedTransmitter null, and nothing opens.
            if (SelectedTransmitter == null)
                return;

            // Show, not ShowDialog, so several info windows may be open at once.
            new ShowTransmitterInfoWindow(new ShowTransmitterInfoViewModel(SelectedTransmitter)) { Owner = View }.Show();
        }

        /// <summary>
        /// A null field never matches. Matching ignores case under the current culture. For
        /// example, searching "sim" finds the description "SIM-2".
        /// </summary>
        private static bool Contains(string text, string search) =>
            text != null && text.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0;

        private bool FilterTransmitter(object item)
        {
            // Blank or whitespace-only search shows every transmitter. The text is trimmed, so "
            // 12 " matches ID 1120 or a SIM number containing 12.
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
            // An object without a transmitter is matched only by number and description.
            return Contains(o.Number.ToString(), search) || Contains(o.Description, search)
                   || (o.Transmitter != null && Contains(o.Transmitter.ID.ToString(), search));
        }

        /// <summary>
        /// Входящие и исходящие подключения видны по правам пользователя
        /// </summary>
        private bool FilterConnection(object item)
        {
            var c = (ConnectionInfoModel)item;
            // Macroscop connections depend on the settings switch, not on the direction
            // permissions.
            if (c.ProtocolType == TordeMex.ProtocolTypes.Macroscop)
                return MacroscopEnabled;
            return c.IsInputConnection ? UserPermissions.VisibleInputConnections : UserPermissions.VisibleOutputConnections;
        }
    }
}

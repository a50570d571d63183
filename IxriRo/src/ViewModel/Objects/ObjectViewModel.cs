/*
 * Edits an object in a dialog. The constructor copies an existing ObjectModel, or starts empty
 * when none is given. The operator changes that copy, and Accept builds a new ObjectModel from it
 * and passes it to App.ConfigProtocol. The Macroscop part holds a cluster, three workplaces and a
 * profile. Choosing a cluster clears the four dependent choices, and SelectRoute picks them again
 * by ID after App reports changed Macroscop connections. The constructor subscribes to that App
 * event, so Dispose must be called to drop the subscription.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;
using Extensions.Templates;
using IxriRo.Domain;
using IxriRo.Model;
using IxriRo.Model.Macroscop;
using ReactiveUI;
using TordeMex;

namespace IxriRo.ViewModel.Objects
{
    /// <summary>
    /// Добавление или изменение объекта охраны. Правятся поля копии; AcceptCommand отправляет
    /// объект серверу (ObjectAdded / ObjectChanged), список объектов меняется по сообщению сервера.
    /// </summary>
    public class ObjectViewModel : PropertyChangedBase, IClosableViewModel, IDisposable
    {
        private IAppController App { get; }
        private ObjectModel Source { get; }

        public event EventHandler ClosingRequest = delegate { };

        private bool? _dialogResult;
        public bool? DialogResult
        {
            get => _dialogResult;
            private set { if (_dialogResult != value) { _dialogResult = value; RaisePropertyChanged(nameof(DialogResult)); } }
        }

        /// <summary>
        /// True when no source object was passed. Accept then calls ObjectAdded with IDDB 0 instead
        /// of ObjectChanged.
        /// </summary>
        public bool IsNew => Source == null;

        private uint _number;
        public uint Number
        {
            get => _number;
            set { if (_number != value) { _number = value; RaisePropertyChanged(nameof(Number)); } }
        }

        /// <summary>
        /// Holds every value of ObjectsTypes and is built once per view model for the type choice
        /// list.
        /// </summary>
        public IEnumerable<ObjectsTypes> Types { get; } = Enum.GetValues(typeof(ObjectsTypes)).Cast<ObjectsTypes>().ToList();

        private ObjectsTypes _type;
        public ObjectsTypes Type
        {
            get => _type;
            set { if (_type != value) { _type = value; RaisePropertyChanged(nameof(Type)); } }
        }

        private string _description = string.Empty;
        public string Description
        {
            get => _description;
            set { if (_description != value) { _description = value; RaisePropertyChanged(nameof(Description)); } }
        }

        private bool _handled = true;
        public bool Handled
        {
            get => _handled;
            set { if (_handled != value) { _handled = value; RaisePropertyChanged(nameof(Handled)); } }
        }

        public IEnumerable<TransmitterInfoModel> Transmitters => App.Transmitters;

        private TransmitterInfoModel _transmitter;
        public TransmitterInfoModel Transmitter
        {
            get => _transmitter;
            set { if (_transmitter != value) { _transmitter = value; RaisePropertyChanged(nameof(Transmitter)); } }
        }

        /// <summary>
        /// Исходящие подключения, в которые пересылаются тревоги объекта (отмеченные)
        /// </summary>
        public List<RouteItem> Routes { get; }

        #region Маршрут Macroscop
        public bool MacroscopEnabled => AppSettings.Instance.MacroscopEnabled;

        /// <summary>
        /// Кластеры Macroscop (перечитываются, когда сервер их меняет)
        /// </summary>
        public List<MacroscopClusterModel> Clusters { get; private set; }

        private MacroscopClusterModel _cluster;
        public MacroscopClusterModel Cluster
        {
            get => _cluster;
            set
            {
                if (_cluster == value)
                    return;
                _cluster = value;
                // The dependent choices belong to the old cluster's lists, so they are cleared
                // before Workplaces and Profiles are rebuilt for the new cluster.
                Workplace = DuplicationWorkplace = ReserveWorkplace = null;
                Profile = null;
                RaisePropertyChanged(nameof(Cluster));
                RaisePropertyChanged(nameof(Workplaces));
                RaisePropertyChanged(nameof(Profiles));
            }
        }

        /// <summary>
        /// Рабочие места и профили выбранного кластера (копии: кластер меняет свои списки на месте)
        /// </summary>
        public List<MacroscopWorkplaceModel> Workplaces => Cluster?.Workplaces.ToList();
        public List<MacroscopClusterProfileModel> Profiles => Cluster?.Profiles.ToList();

        private MacroscopWorkplaceModel _workplace;
        public MacroscopWorkplaceModel Workplace
        {
            get => _workplace;
            set { if (_workplace != value) { _workplace = value; RaisePropertyChanged(nameof(Workplace)); } }
        }

        private MacroscopWorkplaceModel _duplicationWorkplace;
        public MacroscopWorkplaceModel DuplicationWorkplace
        {
            get => _duplicationWorkplace;
            set { if (_duplicationWorkplace != value) { _duplicationWorkplace = value; RaisePropertyChanged(nameof(DuplicationWorkplace)); } }
        }

        private MacroscopWorkplaceModel _reserveWorkplace;
        public MacroscopWorkplaceModel ReserveWorkplace
        {
            get => _reserveWorkplace;
            set { if (_reserveWorkplace != value) { _reserveWorkplace = value; RaisePropertyChanged(nameof(ReserveWorkplace)); } }
        }

        private MacroscopClusterProfileModel _profile;
        public MacroscopClusterProfileModel Profile
        {
            get => _profile;
            set { if (_profile != value) { _profile = value; RaisePropertyChanged(nameof(Profile)); } }
        }
        #endregion

        public ReactiveCommand<object> AcceptCommand { get; }
        public ReactiveCommand<object> CancelCommand { get; }

        public ObjectViewModel(IAppController app, ObjectModel source = null)
        {
            App = app;
            Source = source;

            if (source != null)
            {
                Number = source.Number;
                Type = source.Type;
                Description = source.Description;
                Handled = source.Handled;
                Transmitter = source.Transmitter;
            }

            // Offers every outgoing connection except Macroscop ones, which go through the
            // separate Macroscop route. An item starts checked only when the source object already
            // routes to that connection, so for a new object every item starts unchecked.
            Routes = app.Connections.Where(c => !c.IsInputConnection && c.ProtocolType != ProtocolTypes.Macroscop)
                        .Select(c => new RouteItem(c, source?.Routes.Contains(c) ?? false)).ToList();

            // For a new object the route is null, so no cluster is chosen.
            SelectRoute(source?.MacroscopRoute);
            App.MacroscopConnectionsChanged += App_MacroscopConnectionsChanged;

            // Accept is enabled only while Number is above zero and a transmitter is chosen. For
            // example, Number 0 or no transmitter keeps it disabled.
            AcceptCommand = ReactiveCommand.Create(this.WhenAnyValue(t => t.Number, t => t.Transmitter)
                                                       .Select(v => v.Item1 > 0 && v.Item2 != null));
            AcceptCommand.Subscribe(_ => Accept());

            CancelCommand = ReactiveCommand.Create();
            CancelCommand.Subscribe(_ =>
            {
                DialogResult = false;
                ClosingRequest(this, EventArgs.Empty);
            });
        }

        /// <summary>
        /// Builds and sends a new ObjectModel, so the source object is not changed here. With
        /// Macroscop turned off, the source's route is cloned unchanged (null for a new object), so
        /// hiding the Macroscop part does not wipe a stored route.
        /// </summary>
        private void Accept()
        {
            // Конструктор не добавляет копию в список объектов передатчика
            var obj = new ObjectModel(Source?.IDDB ?? 0, Type, Number, Description, Handled, Transmitter,
                                      Routes.Where(r => r.IsSelected).Select(r => r.Connection).ToList(),
                                      MacroscopEnabled ? GetRoute() : Source?.MacroscopRoute?.Clone());
            string error;
            bool ok = IsNew ? App.ConfigProtocol.ObjectAdded(obj, out error)
                            : App.ConfigProtocol.ObjectChanged(obj, out error);
            // On failure the dialog stays open, and a message box appears only when error text
            // came back.
            if (!ok)
            {
                if (!string.IsNullOrEmpty(error))
                    MessageBox.Show(error, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            DialogResult = true;
            ClosingRequest(this, EventArgs.Empty);
        }

        /// <summary>
        /// Маршрут из выбранных кластера, рабочих мест и профиля (null, если кластер не выбран)
        /// </summary>
        private MacroscopRouteModel GetRoute() =>
            Cluster == null ? null
                : new MacroscopRouteModel(Cluster.ID, Workplace?.ID ?? 0, DuplicationWorkplace?.ID ?? 0, ReserveWorkplace?.ID ?? 0, Profile?.ID);

        /// <summary>
        /// Выбирает в списках кластер, рабочие места и профиль маршрута
        /// </summary>
        private void SelectRoute(MacroscopRouteModel route)
        {
            // Rereads the clusters from App into a new list, which is then announced to the view.
            Clusters = App.MacroscopClusters.ToList();
            RaisePropertyChanged(nameof(Clusters));
            // Setting Cluster clears the workplaces and profile, so they are chosen after it. When
            // no cluster matches, the null-conditional lookups below give null without reading
            // route.
            Cluster = Clusters.FirstOrDefault(c => c.ID == route?.ConnectionID);
            // These are raised here as well because the Cluster setter does nothing when the same
            // cluster instance is found again, while Workplaces and Profiles must still rebuild
            // their copies.
            RaisePropertyChanged(nameof(Workplaces));
            RaisePropertyChanged(nameof(Profiles));
            // A choice whose ID is no longer in the cluster becomes null. For example, if
            // workplace 7 was chosen and the reread cluster lacks 7, Workplace is cleared.
            Workplace = Cluster?.Workplaces.FirstOrDefault(w => w.ID == route.WorkplaceID);
            DuplicationWorkplace = Cluster?.Workplaces.FirstOrDefault(w => w.ID == route.DuplicationWorkplaceID);
            ReserveWorkplace = Cluster?.Workplaces.FirstOrDefault(w => w.ID == route.ReserveWorkplaceID);
            Profile = Cluster?.Profiles.FirstOrDefault(p => p.ID == route.ProfileID);
        }

        /// <summary>
        /// GetRoute runs on the UI thread when the queued call executes, so it captures the current
        /// selection as IDs. SelectRoute then matches those IDs in the new cluster list.
        /// </summary>
        private void App_MacroscopConnectionsChanged()
        {
            // Событие приходит из потока сокета
            Application.Current.Dispatcher.BeginInvoke(new Action(() => SelectRoute(GetRoute())));
        }

        public void Dispose()
        {
            // Without this, App's event keeps a reference to the closed dialog and keeps queuing
            // SelectRoute calls for it.
            App.MacroscopConnectionsChanged -= App_MacroscopConnectionsChanged;
        }

        /// <summary>
        /// Подключение в списке маршрутов объекта
        /// </summary>
        public class RouteItem : PropertyChangedBase
        {
            public ConnectionInfoModel Connection { get; }

            private bool _isSelected;
            public bool IsSelected
            {
                get => _isSelected;
                set { if (_isSelected != value) { _isSelected = value; RaisePropertyChanged(nameof(IsSelected)); } }
            }

            public RouteItem(ConnectionInfoModel connection, bool isSelected)
            {
                Connection = connection;
                // Set through the field, so constructing an item raises no change notification.
                _isSelected = isSelected;
            }
        }
    }
}

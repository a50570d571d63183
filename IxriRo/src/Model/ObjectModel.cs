/*
 * Holds one guarded object as the client shows it, with change notification through
 * PropertyChangedBase. The scalar setters raise PropertyChanged only on a real change, while
 * Routes and MacroscopRoute raise on every assignment. The Transmitter setter links the two sides
 * by adding the object to the new transmitter's Objects collection. The constructor writes the
 * fields directly, so construction raises no events and does not add the object to its
 * transmitter's list.
 */
using System.Collections.Generic;
using System.Linq;
using Extensions.Templates;
using IxriRo.Model.Macroscop;
using TordeMex;

namespace IxriRo.Model
{
    /// <summary>
    /// Объект охраны: номер, тип, передатчик, через который приходят его события, и подключения,
    /// в которые пересылаются его тревоги.
    /// </summary>
    public class ObjectModel : PropertyChangedBase
    {
        /// <summary>
        /// ID объекта в БД сервера (0 у нового объекта)
        /// </summary>
        public uint IDDB { get; }

        private uint _number;
        public uint Number
        {
            get => _number;
            set { if (_number != value) { _number = value; RaisePropertyChanged(nameof(Number)); } }
        }

        private ObjectsTypes _type;
        public ObjectsTypes Type
        {
            get => _type;
            set { if (_type != value) { _type = value; RaisePropertyChanged(nameof(Type)); } }
        }

        private string _description;
        public string Description
        {
            get => _description;
            set { if (_description != value) { _description = value; RaisePropertyChanged(nameof(Description)); } }
        }

        private bool _handled;
        public bool Handled
        {
            get => _handled;
            set { if (_handled != value) { _handled = value; RaisePropertyChanged(nameof(Handled)); } }
        }

        private TransmitterInfoModel _transmitter;
        /// <summary>
        /// Передатчик объекта. При смене передатчика объект добавляется в список объектов нового.
        /// </summary>
        public TransmitterInfoModel Transmitter
        {
            get => _transmitter;
            set
            {
                if (_transmitter != value)
                {
                    _transmitter = value;
                    // The Contains check means that assigning a transmitter which already lists
                    // this object adds no duplicate; the previous transmitter's Objects is not
                    // touched.
                    if (value != null && !value.Objects.Contains(this))
                        value.Objects.Add(this);
                    RaisePropertyChanged(nameof(Transmitter));
                }
            }
        }

        private List<ConnectionInfoModel> _routes;
        /// <summary>
        /// Подключения, в которые пересылаются тревоги объекта
        /// </summary>
        public List<ConnectionInfoModel> Routes
        {
            get => _routes;
            // Null becomes an empty list so RoutesText can join without a null check, and
            // RoutesText is raised too because it is computed from Routes.
            set { _routes = value ?? new List<ConnectionInfoModel>(); RaisePropertyChanged(nameof(Routes)); RaisePropertyChanged(nameof(RoutesText)); }
        }

        /// <summary>
        /// A null entry contributes empty text, so routes described "A", null and "B" join to "A, ,
        /// B".
        /// </summary>
        public string RoutesText => string.Join(", ", Routes.Select(r => r?.Description));

        private MacroscopRouteModel _macroscopRoute;
        public MacroscopRouteModel MacroscopRoute
        {
            get => _macroscopRoute;
            set { _macroscopRoute = value; RaisePropertyChanged(nameof(MacroscopRoute)); }
        }

        public ObjectModel(uint idDB, ObjectsTypes type, uint number, string description, bool handled,
                           TransmitterInfoModel transmitter, List<ConnectionInfoModel> routes, MacroscopRouteModel macroscopRoute)
        {
            IDDB = idDB;
            _type = type;
            _number = number;
            _description = description;
            _handled = handled;
            _transmitter = transmitter;
            // The same null-to-empty rule as the Routes setter, so Routes is non-null from
            // construction on.
            _routes = routes ?? new List<ConnectionInfoModel>();
            _macroscopRoute = macroscopRoute;
        }

        /// <summary>
        /// Сообщает, что изменились все свойства объекта
        /// </summary>
        public void RaiseChanged()
        {
            // An empty property name tells bindings that every property may have changed; a pause
            // set with StopNotifyChanged still suppresses it.
            RaisePropertyChanged(string.Empty);
        }
    }
}

/*
 * Holds eighteen boolean access flags for a user and converts them to and from a compact text of
 * plus and minus signs. Both directions read the public properties of the runtime type through
 * reflection, ordered by metadata token, so each sign's position in the text is tied to that
 * property order. Each setter raises a change notification only when the value really changes.
 * ToString gives the sign text and Parse builds an instance from it, which gives a round trip for
 * storing or sending permissions.
 */
using System.Linq;
using System.Reflection;
using System.Text;
using Extensions.Templates;

namespace TordeMex.Domain
{
    public class UserPermissions : PropertyChangedBase
    {
        /// <summary>
        /// Leaves every flag false.
        /// </summary>
        public UserPermissions() { }
        public UserPermissions(string data)
        {
            // Null, empty or whitespace-only text leaves every flag false.
            if (string.IsNullOrWhiteSpace(data))
                return;

            // Only plus and minus count, and any other character is skipped. For example, "+ - x
            // +" gives the signs +, -, +.
            var signs = data.Where(c => c == '+' || c == '-').ToArray();
            // Sorting by metadata token fixes one order for both this constructor and
            // GetPermissions. Moving, inserting or removing a property therefore changes which
            // flag each stored sign sets.
            var props = GetType().GetProperties().OrderBy(info => info.MetadataToken).ToArray();

            // The nth sign sets the nth property, and the loop stops at whichever list ends first.
            // With the signs +, -, + the first three properties in that order become true, false,
            // true and the rest stay false; signs beyond the last property are ignored.
            for (var index = 0; index < signs.Length && index < props.Length; index++)
                props[index].SetValue(this, signs[index] == '+', null);
        }

        public string GetPermissions()
        {
            // Uses the same ordering as the constructor, so the text produced here parses back to
            // the same flags.
            var props = GetType().GetProperties().OrderBy(info => info.MetadataToken).ToArray();

            // Capacity 18 matches the eighteen flag properties; the builder grows if more
            // properties are returned.
            var sb = new StringBuilder(18);

            // Writes one character per property: a plus when the value is the bool true, a minus
            // otherwise.
            for (int i = 0; i < props.Length; i++)
                sb.Append(props[i].GetValue(this, null) as bool? == true ? '+' : '-');

            return sb.ToString();
        }

        //Возможности на входящих подключениях
        private bool _addDeleteInputConnections;
        private bool _changeInputConnections;
        private bool _visibleInputConnections;
        private bool _startStopInputConnections;

        public bool AddDeleteInputConnections
        {
            set
            {
                // This setter pattern is shared by every flag below. An unchanged value returns
                // early, so assigning the same value raises no PropertyChanged. The constructor's
                // parse also goes through these setters.
                if (_addDeleteInputConnections == value) return;
                _addDeleteInputConnections = value;
                RaisePropertyChanged("AddDeleteInputConnections");
            }
            get { return _addDeleteInputConnections; }
        }

        public bool ChangeInputConnections
        {
            set
            {
                if (_changeInputConnections == value) return;
                _changeInputConnections = value;
                RaisePropertyChanged("ChangeInputConnections");
            }
            get { return _changeInputConnections; }
        }

        public bool VisibleInputConnections
        {
            set
            {
                if (_visibleInputConnections == value) return;
                _visibleInputConnections = value;
                RaisePropertyChanged("VisibleInputConnections");
            }
            get { return _visibleInputConnections; }
        }

        public bool StartStopInputConnections
        {
            set
            {
                if (_startStopInputConnections == value) return;
                _startStopInputConnections = value;
                RaisePropertyChanged("StartStopInputConnections");
            }
            get { return _startStopInputConnections; }
        }

        //Возможности на исходящих подключениях
        private bool _addDeleteOutputConnections;
        private bool _changeOutputConnections;
        private bool _visibleOutputConnections;
        private bool _startStopOutputConnections;

        public bool AddDeleteOutputConnections
        {
            set
            {
                if (_addDeleteOutputConnections == value) return;
                _addDeleteOutputConnections = value;
                RaisePropertyChanged("AddDeleteOutputConnections");
            }
            get { return _addDeleteOutputConnections; }
        }

        public bool ChangeOutputConnections
        {
            set
            {
                if (_changeOutputConnections == value) return;
                _changeOutputConnections = value;
                RaisePropertyChanged("ChangeOutputConnections");
            }
            get { return _changeOutputConnections; }
        }

        public bool VisibleOutputConnections
        {
            set
            {
                if (_visibleOutputConnections == value) return;
                _visibleOutputConnections = value;
                RaisePropertyChanged("VisibleOutputConnections");
            }
            get { return _visibleOutputConnections; }
        }

        public bool StartStopOutputConnections
        {
            set
            {
                if (_startStopOutputConnections == value) return;
                _startStopOutputConnections = value;
                RaisePropertyChanged("StartStopOutputConnections");
            }
            get { return _startStopOutputConnections; }
        }

        //Возможности на передатчиках
        private bool _addDeleteTransmitters;
        private bool _changeTransmitters;
        private bool _visibleTransmitters;

        public bool AddDeleteTransmitters
        {
            set
            {
                if (_addDeleteTransmitters == value) return;
                _addDeleteTransmitters = value;
                RaisePropertyChanged("AddDeleteTransmitters");
            }
            get { return _addDeleteTransmitters; }
        }

        public bool ChangeTransmitters
        {
            set
            {
                if (_changeTransmitters == value) return;
                _changeTransmitters = value;
                RaisePropertyChanged("ChangeTransmitters");
            }
            get { return _changeTransmitters; }
        }

        public bool VisibleTransmitters
        {
            set
            {
                if (_visibleTransmitters == value) return;
                _visibleTransmitters = value;
                RaisePropertyChanged("VisibleTransmitters");
            }
            get { return _visibleTransmitters; }
        }

        //Возможности на объектах
        private bool _addDeleteObjects;
        private bool _changeObjects;
        private bool _visibleObjects;

        /// <summary>
        /// As with every flag here, the property name is repeated as the string passed to
        /// RaisePropertyChanged, so a rename must update both.
        /// </summary>
        public bool AddDeleteObjects
        {
            set
            {
                if (_addDeleteObjects == value) return;
                _addDeleteObjects = value;
                RaisePropertyChanged("AddDeleteObjects");
            }
            get { return _addDeleteObjects; }
        }

        public bool ChangeObjects
        {
            set
            {
                if (_changeObjects == value) return;
                _changeObjects = value;
                RaisePropertyChanged("ChangeObjects");
            }
            get { return _changeObjects; }
        }

        public bool VisibleObjects
        {
            set
            {
                if (_visibleObjects == value) return;
                _visibleObjects = value;
                RaisePropertyChanged("VisibleObjects");
            }
            get { return _visibleObjects; }
        }

        //Возможности в настройках программы
        private bool _visibleAlarmsColorsConfig;
        private bool _changeAlarmsColorsConfig;

        public bool VisibleAlarmsColorsConfig
        {
            set
            {
                if (_visibleAlarmsColorsConfig == value) return;
                _visibleAlarmsColorsConfig = value;
                RaisePropertyChanged("VisibleAlarmsColorsConfig");
            }
            get { return _visibleAlarmsColorsConfig; }
        }

        public bool ChangeAlarmsColorsConfig
        {
            set
            {
                if (_changeAlarmsColorsConfig == value) return;
                _changeAlarmsColorsConfig = value;
                RaisePropertyChanged("ChangeAlarmsColorsConfig");
            }
            get { return _changeAlarmsColorsConfig; }
        }

        //Возможности в настойках пользователей
        private bool _visibleUsersConfig;
        private bool _changeUsersConfig;

        public bool VisibleUsersConfig
        {
            set
            {
                if (_visibleUsersConfig == value) return;
                _visibleUsersConfig = value;
                RaisePropertyChanged("VisibleUsersConfig");
            }
            get { return _visibleUsersConfig; }
        }

        public bool ChangeUsersConfig
        {
            set
            {
                if (_changeUsersConfig == value) return;
                _changeUsersConfig = value;
                RaisePropertyChanged("ChangeUsersConfig");
            }
            get { return _changeUsersConfig; }
        }

        /// <summary>
        /// Returns the sign text, so logging or formatting an instance shows the flags as a run of
        /// plus and minus signs.
        /// </summary>
        public override string ToString() => GetPermissions();

        /// <summary>
        /// Accepts any text. Null, or text with no plus or minus signs, yields an instance with
        /// every flag false.
        /// </summary>
        public static UserPermissions Parse(string data)
        {
            return new UserPermissions(data);
        }
    }
}

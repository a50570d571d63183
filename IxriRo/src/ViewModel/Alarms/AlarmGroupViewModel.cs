/*
 * Wraps one AlarmGroup for binding, exposing its name and a selection flag that notifies only when
 * it actually changes; GetAlarmGroup hands back the wrapped model.
 */
using Extensions.Templates;
using IxriRo.Model;

namespace IxriRo.ViewModel.Alarms
{
    public class AlarmGroupViewModel : PropertyChangedBase
    {
        #region PublicProperties

        /// <summary>
        /// Read through from the model on every get, so no change notice is ever raised for it.
        /// </summary>
        public string Name => _alarmGroup.Name;

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    RaisePropertyChanged("IsSelected");
                }
            }
        }

        #endregion PublicProperties

        private AlarmGroup _alarmGroup { get; set; }

        public AlarmGroupViewModel(AlarmGroup ag, bool selected = false)
        {
            _alarmGroup = ag;
            IsSelected = selected;
        }

        public AlarmGroup GetAlarmGroup()
        {
            return _alarmGroup;
        }
    }
}

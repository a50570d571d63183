using Extensions.Templates;
using IxriRo.Domain;

namespace IxriRo.ViewModel.Alarms
{
    /// <summary>
    /// Модель представления тревоги с возможностью выделения
    /// </summary>
    public class CheckableAlarmViewModel : PropertyChangedBase,IViewModel
    {
        /// <summary>
        /// Получить код тревоги
        /// </summary>
        public uint AlarmCode { get; }
        /// <summary>
        /// Получить атрибут
        /// </summary>
        public uint Attribute { get; }
        /// <summary>
        /// Получить описание
        /// </summary>
        public string Description { get; }
        /// <summary>
        /// Получить или установить признак выделения
        /// </summary>
        public bool IsSelected
        {
            // A ListChanged event from the owning MyBindingList depends on this notification,
            // which drives the filter and group handlers.
            get => check;
            set
            {
                if (check != value)
                {
                    check = value;
                    RaisePropertyChanged("IsSelected");
                }
            }
        }
        private bool check = default;

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="code">Код тревоги</param>
        /// <param name="attr">Агрибут</param>
        /// <param name="desc">Описание</param>
        /// <param name="selected">Признак выделения</param>
        public CheckableAlarmViewModel(uint code, uint attr, string desc, bool selected = false)
        {
            AlarmCode = code;
            Attribute = attr;
            Description = desc;
            // Goes through the setter, so a true value raises IsSelected before any handler can be
            // attached.
            IsSelected = selected;
        }
    }
}

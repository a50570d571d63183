/*
 * Backs a dialog that edits the list of alarm colourings: each AlarmColor is wrapped in an
 * AlarmColorViewModel and shown through a CollectionViewSource, where rows can be added, deleted
 * and searched. Search text drives a filter on the view, either after a 500 ms pause in typing or
 * through SearchCommand. Both paths end in Search, which sets the filter on the UI dispatcher.
 * Accept and Cancel set DialogResult and then raise ClosingRequest. Edits stay in the
 * AlarmColorViewModel rows of AlarmsColors.
 */
using IxriRo.Domain;
using IxriRo.Model;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Data;
using TordeMex.Domain;
using Extensions.Templates;
using System.Collections.ObjectModel;

namespace IxriRo.ViewModel.Alarms
{
    /// <summary>
    /// Модель вида раскраски тревог
    /// </summary>
    public class AlarmsColorsConfigurationViewModel : PropertyChangedBase,IClosableViewModel
    {
        #region Events
        /// <summary>
        /// Событие запроса на закрытие диалога
        /// </summary>
        public event EventHandler ClosingRequest = new EventHandler((a, b) => { });
        #endregion
                
        #region Private Fields
        /// <summary>
        /// Starting empty keeps SearchCommand disabled. The throttled WhenAnyValue subscription
        /// still sees this initial value and, 500 ms later, runs Search, which installs the
        /// accept-all filter.
        /// </summary>
        private string searchText = string.Empty;
        #endregion

        #region Public Properties
        /// <summary>
        /// Получить результат диалога
        /// </summary>
        public bool? DialogResult
        {
            get => dialogResult;
            private set
            {
                if(dialogResult!=value)
                {
                    dialogResult = value;
                    RaisePropertyChanged("DialogResult");
                }
            }
        }
        /// <summary>
        /// Null until Accept or Cancel sets it, just before ClosingRequest is raised.
        /// </summary>
        private bool? dialogResult = default;

        /// <summary>
        /// Получить список раскрасок
        /// </summary>
        public ObservableCollection<AlarmColorViewModel> AlarmsColors { get; }

        /// <summary>
        /// Получить или установить выбранную раскраску тревог
        /// </summary>
        public AlarmColorViewModel SelectedAlarmColor
        {
            get => selectedAlarmColor;
            set
            {
                if (selectedAlarmColor != value)
                {
                    selectedAlarmColor = value;
                    RaisePropertyChanged("SelectedAlarmColor");
                }
            }
        }
        private AlarmColorViewModel selectedAlarmColor = null;

        /// <summary>
        /// Получить введенный текст поиска
        /// </summary>
        public string SearchText
        {
            get => searchText;
            set
            {
                if (searchText != value)
                {
                    searchText = value;
                    RaisePropertyChanged("SearchText");
                }
            }
        }

        /// <summary>
        /// Получить или установить признак точного соответствия
        /// </summary>
        public bool AccurateSearch
        {
            get => accurateSearch;
            set
            {
                if (accurateSearch != value)
                {
                    accurateSearch = value;
                    RaisePropertyChanged("AccurateSearch");
                }
            }
        }
        /// <summary>
        /// The filter reads this each time the view evaluates a row. Changing it does not itself
        /// re-run Search, so the view reflects it at the next Search.
        /// </summary>
        private bool accurateSearch = default;

        /// <summary>
        /// Получить или установить источник целевого представления раскрасок тревог
        /// </summary>
        public CollectionViewSource AlarmsColorsViewSource
        {
            get => alarmsColorsViewSource;
            set
            {
                if (alarmsColorsViewSource != value)
                {
                    alarmsColorsViewSource = value;
                    RaisePropertyChanged("AlarmsColorsViewSource");
                }
            }
        }
        private CollectionViewSource alarmsColorsViewSource;

        /// <summary>
        /// Получить команду добавления новой раскраски
        /// </summary>
        public ReactiveCommand<object> AddCommand { get; } 

        /// <summary>
        /// Получить команду удаления раскраски
        /// </summary>
        public ReactiveCommand<object> DeleteCommand { get; } 

        /// <summary>
        /// Получить команду подтвержения
        /// </summary>
        public ReactiveCommand<object> AcceptCommand { get; }

        /// <summary>
        /// Получить команду отмены операции
        /// </summary>
        public ReactiveCommand<object> CancelCommand { get; }

        /// <summary>
        /// Получить команду выполнения фильтрации
        /// </summary>
        public ReactiveCommand<object> SearchCommand { get; } 

        /// <summary>
        /// Получить команду очистки текста поиска
        /// </summary>
        public ReactiveCommand<object> ClearSearchText { get; }

        /// <summary>
        /// Получить привилегии пользователя
        /// </summary>
        public UserPermissions UserPermissions { get; }
        #endregion

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="alarms">Список состояний тревог</param>
        /// <param name="alarmsGroups">Список групп</param>
        public AlarmsColorsConfigurationViewModel(IEnumerable<AlarmColor> alarms, List<AlarmGroup> alarmsGroups, UserPermissions userPermissions)
        {
            UserPermissions = userPermissions;
            // Every row is built against the same group list and marks the groups its AlarmColor
            // already has.
            AlarmsColors = new ObservableCollection<AlarmColorViewModel>(alarms.ToList().ConvertAll(a => new AlarmColorViewModel(a, alarmsGroups)));
            //список отображения тревог
            AlarmsColorsViewSource = new CollectionViewSource();
            // Search applies its filter to the view over AlarmsColors. The collection itself keeps
            // every row.
            AlarmsColorsViewSource.Source = AlarmsColors;
            SearchCommand = ReactiveCommand.Create(this.WhenAny(t => t.SearchText, t => !string.IsNullOrEmpty(t.Value)));
            SearchCommand.Subscribe((_) => { Search(); });
            // Search runs once the text has been stable for 500 ms. For example, typing "1" then
            // "12" quickly gives one Search for "12". Throttle emits off the UI thread, which is
            // why Search goes through the dispatcher.
            this.WhenAnyValue(t => t.SearchText).Throttle(TimeSpan.FromMilliseconds(500)).Subscribe(_ => Search());
            AddCommand = ReactiveCommand.Create();
            AddCommand.Subscribe(_ =>
            {
                //добавляем новый объект
                // Новой строке нужен свой список групп (его читают SelectedGroupsText и Save)
                SelectedAlarmColor = new AlarmColorViewModel { AlarmsGroups = new MyBindingList<AlarmGroupViewModel>(alarmsGroups.Select(ag => new AlarmGroupViewModel(ag)).ToList()) };
                // While a search text is set, the view filters the new row too. With an empty
                // description and code 0, it stays hidden unless the text is "0".
                AlarmsColors.Add(SelectedAlarmColor);
            });
            DeleteCommand = ReactiveCommand.Create(this.WhenAny(t => t.SelectedAlarmColor, ac => ac.Value != null));
            DeleteCommand.Subscribe(_ =>
            {
                // Only the AlarmsColors entry is removed. Clearing the selection then disables
                // DeleteCommand until another row is picked.
                AlarmsColors.Remove(SelectedAlarmColor);
                SelectedAlarmColor = null;
            });
            AcceptCommand = ReactiveCommand.Create();
            AcceptCommand.Subscribe(_ => {
                // DialogResult is set before ClosingRequest is raised, so handlers of the event
                // already see the outcome. Cancel keeps the same order with false.
                DialogResult = true;
                OnCloseRequest();
            });
            CancelCommand = ReactiveCommand.Create();
            CancelCommand.Subscribe(_ => {
                DialogResult = false;
                OnCloseRequest();
            });
            ClearSearchText = ReactiveCommand.Create();
            // Clearing the text disables SearchCommand and, through the throttled subscription,
            // resets the filter to accept every row.
            ClearSearchText.Subscribe((_) => { SearchText = ""; });
        }
             
        /// <summary>
        /// Поиск по строкам
        /// </summary>
        private void Search()
        {
            if (string.IsNullOrEmpty(SearchText))
            {
                // An accept-all filter replaces the previous one, so clearing the text shows every
                // row again.
                Application.Current.Dispatcher.Invoke(new Action(() => { AlarmsColorsViewSource.View.Filter = (obj) => { return true; }; }));
                return;
            }
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                AlarmsColorsViewSource.View.Filter = (obj) =>
                {
                    AlarmColorViewModel alarm = obj as AlarmColorViewModel;
                    // A row passes if its description contains the text (case-sensitive with
                    // AccurateSearch, otherwise ignoring case). It also passes, with
                    // AccurateSearch, if its code text equals the text, or, without
                    // AccurateSearch, if its code text contains the text. For example, with text
                    // "12" and AccurateSearch off, code 512 passes. With AccurateSearch on, it
                    // passes only if the description contains "12" or the code is exactly 12.
                    if (alarm.Description.IndexOf(SearchText, AccurateSearch ? StringComparison.CurrentCulture : StringComparison.CurrentCultureIgnoreCase) < 0)
                        if (!AccurateSearch || !alarm.Code.ToString().Equals(SearchText))
                            if (AccurateSearch || alarm.Code.ToString().IndexOf(SearchText) < 0)
                                return false;
                    return true;
                };
            }));
        }

        private void OnCloseRequest()
        {
            // The event starts with a no-op handler, so raising it works even when nothing else
            // has subscribed.
            ClosingRequest?.Invoke(this, EventArgs.Empty);
        }
    }
}

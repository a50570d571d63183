/*
 * Lets the user pick an object, a date range and a set of alarm code/attribute pairs, then asks
 * the server configurator for the matching alarm archive. The constructor builds a filter list
 * that starts with an "All" row, followed by one checkable row per alarm type, all checked. A
 * ListChanged handler keeps the "All" row and the other rows consistent. Running ShowAlarmsCommand
 * turns the selections into arguments for GetAlarmsArchive and passes GetAlarmsArchive_Callback,
 * which replaces AlarmsArchive with the received rows. ViewEnable is false while that call is in
 * progress.
 */
using IxriRo.Model;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;
using IxriRo.Domain;
using IxriRo.Protocols.ServerConfigurator;
using Extensions.Templates;

namespace IxriRo.ViewModel.Alarms
{
    /// <summary>
    /// Модель представления архива тревог
    /// </summary>
    public class AlarmsArchiveViewModel : PropertyChangedBase, IViewModel
    {
        #region Public Properties        
        /// <summary>
        /// Получить или установить признак доступности управления
        /// </summary>
        public bool ViewEnable
        {
            get => viewEnable;
            set
            {
                if (viewEnable != value)
                {
                    viewEnable = value;
                    RaisePropertyChanged("ViewEnable");
                }
            }
        }
        /// <summary>
        /// Starts false, so controls bound to it stay disabled until the last line of the
        /// constructor sets it true.
        /// </summary>
        private bool viewEnable = default;

        /// <summary>
        /// Получить список объектов
        /// </summary>
        public List<ObjectModel> Objects { get; }
        
        /// <summary>
        /// Текущий объект
        /// </summary>
        public ObjectModel SelectedObject
        {
            get => selectedObject;
            set
            {
                if (selectedObject != value)
                {
                    selectedObject = value;
                    RaisePropertyChanged("SelectedObject");
                }
            }
        }
        /// <summary>
        /// ShowAlarmsCommand can execute only while this is non-null, and its handler reads
        /// SelectedObject.IDDB.
        /// </summary>
        private ObjectModel selectedObject;

        /// <summary>
        /// Получить список типов отслеживаемых тревог
        /// </summary>
        public MyBindingList<CheckableAlarmViewModel> AlarmsFilter { get; }

        /// <summary>
        /// Получить элемент все тревоги
        /// </summary>
        private CheckableAlarmViewModel AllAlarms { get; }

        /// <summary>
        /// Получить или установить признак период                
        /// </summary>
        public bool AllPeriod
        {
            get => allPeriod;
            set
            {
                if (allPeriod != value)
                {
                    allPeriod = value;
                    RaisePropertyChanged("AllPeriod");
                }
            }
        }
        /// <summary>
        /// The command passes the negation of this flag to GetAlarmsArchive, next to FromDate and
        /// ToDate.
        /// </summary>
        private bool allPeriod;

        /// <summary>
        /// Получить или установить начальную дату
        /// </summary>
        public DateTime FromDate
        {
            get => fromDate;
            set
            {
                if(fromDate!=value)
                {
                    fromDate = value;
                    RaisePropertyChanged("FromDate");
                }
            }
        }
        private DateTime fromDate;

        /// <summary>
        /// Получить или установить конечную дату
        /// </summary>
        public DateTime ToDate
        {
            get => toDate;
            set
            {
                if (toDate != value)
                {
                    toDate = value;
                    RaisePropertyChanged("ToDate");
                }
            }
        }
        private DateTime toDate ;

        /// <summary>
        /// Получить архив тревог
        /// </summary>
        public List<AlarmViewModel> AlarmsArchive {
            get => alarmsArchive;
            set
            {
                if (alarmsArchive != value)
                {
                    alarmsArchive = value;
                    RaisePropertyChanged("AlarmsArchive");
                }
            }
        }
        /// <summary>
        /// Stays null until the first archive is delivered to GetAlarmsArchive_Callback.
        /// </summary>
        private List<AlarmViewModel> alarmsArchive = default;

        /// <summary>
        /// Получить команду показать тревоги
        /// </summary>
        public ReactiveCommand<object> ShowAlarmsCommand { get; } 

        /// <summary>
        /// Получить конфигуратор сервера
        /// </summary>
        private IServerConfigurator ServerConfigurator { get; }
        #endregion

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="obj">Список объектов</param>
        /// <param name="alarms">Список типов тревог</param>
        /// <param name="configurator">Конфигуратор серверов</param>
        public AlarmsArchiveViewModel(ICollection<ObjectModel> obj, ICollection<AlarmColor> alarms, IServerConfigurator configurator)
        {
            //Inicialization
            Objects = new List<ObjectModel>(obj);
            AlarmsFilter = new MyBindingList<CheckableAlarmViewModel>();
            // AlarmsFilter_ListChanged recognises the "All" row by its AlarmCode of 0. It starts
            // checked, like every alarm row added below.
            AllAlarms = new CheckableAlarmViewModel(0, 0, "Все", true);
            AlarmsFilter.Add(AllAlarms);
            for (int i = 0; i < alarms.Count; i++)
            {
                var item = alarms.ElementAt(i);
                AlarmsFilter.Add(new CheckableAlarmViewModel(item.Code, item.Attribute, item.Description, true));
            }
            // The handler is attached only after the list is filled, so the adds above do not run
            // it.
            AlarmsFilter.ListChanged += AlarmsFilter_ListChanged;
            ServerConfigurator = configurator;
            // The range starts as today to today, from midnight; the command later extends ToDate
            // to the end of its day.
            FromDate = ToDate = DateTime.Today;
            // CanExecute follows SelectedObject: it becomes true when an object is chosen and
            // false when the selection is cleared.
            ShowAlarmsCommand = ReactiveCommand.Create(this.WhenAny(t => t.SelectedObject,al=>al.Value!=null));
            ShowAlarmsCommand.Subscribe((_) => {
                try
                {
                    // The view is re-enabled in finally once the call returns, fails or throws,
                    // independently of when the callback runs.
                    ViewEnable = false;
                    string result = string.Empty;
                    List<Tuple<uint, uint>> filter = new List<Tuple<uint, uint>>();
                    // A ToDate of a day at 00:00:00 becomes that day at 23:59:59. With the initial
                    // FromDate = ToDate = today, the request spans all of today.
                    ToDate = new DateTime(ToDate.Year, ToDate.Month, ToDate.Day, 23, 59, 59);
                    // With All checked, the filter stays empty. Otherwise it holds one (code,
                    // attribute) pair per checked row. If All is off and nothing is checked, the
                    // list is empty while the filter flag below is still true.
                    if (!AllAlarms.IsSelected)
                        filter.AddRange(AlarmsFilter.Where(avm => avm.IsSelected).Select(avm => new Tuple<uint, uint>(avm.AlarmCode, avm.Attribute)));
                    // On false, the out result text is appended to the error message. A thrown
                    // exception gets the message without details.
                    if (!ServerConfigurator.GetAlarmsArchive(SelectedObject.IDDB, !AllPeriod, FromDate, ToDate, !AllAlarms.IsSelected, filter, GetAlarmsArchive_Callback, out result))
                        MessageBox.Show(string.Format("Произошла ошибка при чтении данных с сервера. {0}", result), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                catch (Exception)
                {
                    MessageBox.Show("Произошла ошибка при чтении данных с сервера.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally{ ViewEnable = true; }
            });
            ViewEnable = true;
        }
               
        /// <summary>
        /// Изменение списка выделения в фильтре
        /// </summary>
        /// <param name="sender">Источник - экземпляр события</param>
        /// <param name="e">Аргументы</param>
        private void AlarmsFilter_ListChanged(object sender, ListChangedEventArgsWithRemovedItem e)
        {
            //фильтруем
            CheckableAlarmViewModel checkItem = AlarmsFilter[e.NewIndex];
            // Suspending list events while this method changes other rows' IsSelected keeps those
            // changes from re-entering this handler.
            AlarmsFilter.RaiseListChangedEvents = false;
            // Toggling the All row copies its state to every other row. For example, unchecking
            // All unchecks every alarm row, and checking it checks them all again.
            if (checkItem.AlarmCode == 0)
            {
                //убираем и добавляем все элменты списка
                for (int i = 0; i < AlarmsFilter.Count; i++)
                    if (AlarmsFilter[i].AlarmCode != 0)
                        AlarmsFilter[i].IsSelected = checkItem.IsSelected;
            }
            else
            {
                // Unchecking any alarm row unchecks All. Checking one does not re-check All, even
                // when every row ends up checked.
                if (!checkItem.IsSelected)
                    AllAlarms.IsSelected = false;
            }
            AlarmsFilter.RaiseListChangedEvents = true;
        }
        /// <summary>
        /// Обработчик события асинхронного получения архива тревог
        /// </summary>
        /// <param name="alarms">Список тревог</param>
        private void GetAlarmsArchive_Callback(List<AlarmViewModel> alarms)
        {
            // A new list instance gives the setter a different reference, so it notifies. The list
            // object itself is not shared with the caller.
            AlarmsArchive = new List<AlarmViewModel>(alarms);
            RaisePropertyChanged("AlarmsArchive");
        }
    }
}

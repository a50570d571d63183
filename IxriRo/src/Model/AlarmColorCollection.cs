using IxriRo.Model;
using System.Collections.ObjectModel;
using System;
using System.Linq;
using System.Windows;

namespace IxriRo.Model
{
    /// <summary>
    /// Семантика списка раскрасок тревог
    /// </summary>
    public class AlarmColorCollection
    {
        /// <summary>
        /// Список раскрасок тревог
        /// </summary>
        private ObservableCollection<AlarmColor> Alarms { get; set; }

        /// <summary>
        /// Размер списка
        /// </summary>
        public int Count { get { return Alarms.Count; } }

        /// <summary>
        /// Wraps the given collection rather than copying it, so changes show in the caller's
        /// collection.
        /// </summary>
        public AlarmColorCollection(ObservableCollection<AlarmColor> alarms) { Alarms = alarms; }

        /// <summary>
        /// Индксер 
        /// </summary>
        /// <param name="n">Номер элемента</param>
        /// <returns>Объект</returns>
        public AlarmColor this[int n]
        {
            get { return Alarms[n]; }
            set { Alarms[n] = value; }
        }

        /// <summary>
        /// Получить элемент по условию
        /// </summary>
        /// <param name="predicate">Условие выборки</param>
        /// <returns></returns>
        public AlarmColor Get(Func<AlarmColor, bool> predicate)
        {
            return Alarms.FirstOrDefault(predicate);
        }

        /// <summary>
        /// Дабавить элемент
        /// </summary>
        /// <param name="alarm">Добавляемый объект</param>
        public void Add(AlarmColor alarm)
        {
            // Add waits for the UI thread, but the Remove and Clear methods below only queue their
            // work, so Count and Get may still see removed items just after those calls return.
            Application.Current.Dispatcher.Invoke(new Action(() => { Alarms.Add(alarm); }));
        }

        /// <summary>
        /// Удалить из списка
        /// </summary>
        /// <param name="alarm">Удаляемый объект</param>
        public void Remove(AlarmColor alarm)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() => { Alarms.Remove(alarm); }));
        }

        /// <summary>
        /// Удалить из списка
        /// </summary>
        /// <param name="func">Условие удаления</param>
        public void Remove(Func<AlarmColor, bool> func)
        {
            // When nothing matches, Remove is called with null and the collection is left
            // unchanged.
            Application.Current.Dispatcher.BeginInvoke(new Action(() => { Alarms.Remove(Alarms.FirstOrDefault(func)); }));
        }

        /// <summary>
        /// Удалить все элементы из списка
        /// </summary>
        public void Clear()
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() => { Alarms.Clear(); }));
        }
    }
}

using System;
using System.Collections.ObjectModel;
using System.Windows;
using IxriRo.ViewModel.Alarms;
using System.Collections.Generic;
using System.Linq;

namespace IxriRo.Model
{
    /// <summary>
    /// Wrapper over a UI-bound collection; mutations are marshalled to the WPF dispatcher and run
    /// later, so Count read right after Add or Remove still shows the old size. They take the same
    /// lock as FirstOrDefault, so a search from another thread never meets a half-done change.
    /// </summary>
    public class AlarmsCollection
    {
        private ObservableCollection<AlarmViewModel> Alarms { get; set; }
        public int Count { get { return Alarms.Count; } }
        private Object LockObj { get; } = new Object();

        public AlarmsCollection(ObservableCollection<AlarmViewModel> alarms)
        {
            Alarms = alarms;
        }

        public AlarmViewModel this[int n]
        {
            get
            {
                return Alarms[n];
            }
            set
            {
                Application.Current.Dispatcher.BeginInvoke(
                    new Action(() => { lock (LockObj) Alarms[n] = value; }), null);
            }
        }

        /// <summary>
        /// Runs on the calling thread under the lock that the dispatcher mutations take.
        /// </summary>
        public AlarmViewModel FirstOrDefault(Func<AlarmViewModel, bool> predicate)
        {
            lock (LockObj)
            {
                return Alarms.FirstOrDefault(predicate);
            }
        }


        /// <summary>
        /// Newest alarm goes to the top. Once the list reaches 500 after insertion, the oldest at
        /// the end is dropped, so the list holds at most 499 items.
        /// </summary>
        public void Add(AlarmViewModel alarmView)
        {
            Application.Current.Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    lock (LockObj)
                    {
                        Alarms.Insert(0, alarmView);
                        if (Alarms.Count >= 500)
                        {
                            Alarms.RemoveAt(Alarms.Count - 1);
                        }
                    }
                }), null);
        }

        /// <summary>
        /// Bulk items go to the end, without the cap that single Add applies.
        /// </summary>
        public void Add(List<AlarmViewModel> alarms)
        {
            Application.Current.Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    lock (LockObj) alarms.ForEach(alarm => Alarms.Add(alarm));
                }), null);
        }

        public void Remove(AlarmViewModel alarmView)
        {
            Application.Current.Dispatcher.BeginInvoke(
                new Action(() => { lock (LockObj) Alarms.Remove(alarmView); }), null);
        }

        /// <summary>
        /// The index is resolved when the dispatcher runs, not when this is called, so earlier
        /// queued inserts can shift which item is removed.
        /// </summary>
        public void Remove(int index)
        {
            Application.Current.Dispatcher.BeginInvoke(
                new Action(() => { lock (LockObj) Alarms.RemoveAt(index); }), null);
        }

        public void Clear()
        {
            Application.Current.Dispatcher.BeginInvoke(
                new Action(() => { lock (LockObj) Alarms.Clear(); }), null);
        }
    }
}

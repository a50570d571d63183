/*
 * Wraps an ObservableCollection of connections shared with the UI. Add, both Remove overloads,
 * Clear and the indexer setter queue their work to the application dispatcher and return at once.
 * Where, Select and Get read on the caller's thread under the same lock. Because writes are
 * deferred, a read made right after a write may not yet reflect it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace IxriRo.Model
{
    /// <summary>
    /// Wrapper over a UI-bound list. Reads run directly on the calling thread, while writes are
    /// queued to the dispatcher and applied later; both take the same lock.
    /// </summary>
    public class ConnectionsCollection
    {
        private ObservableCollection<ConnectionInfoModel> Connections { get; set; }
        /// <summary>
        /// Count and the indexer getter read without taking LockObj.
        /// </summary>
        public int Count { get { return Connections.Count; } }
        private Object LockObj { get; } = new Object();

        public ConnectionsCollection(ObservableCollection<ConnectionInfoModel> connections)
        {
            Connections = connections;
        }

        public ConnectionInfoModel this[int n]
        {
            get
            {
                return Connections[n];
            }
            set
            {
                // n is checked only when the dispatcher runs the action, so an out-of-range index
                // throws there and not at the caller.
                Application.Current.Dispatcher.BeginInvoke(
                    new Action(() => { lock (LockObj) Connections[n] = value; }), null);
            }
        }

        /// <summary>
        /// A list taken under the lock: writes queued later do not change it.
        /// </summary>
        public IEnumerable<ConnectionInfoModel> Where(Func<ConnectionInfoModel, bool> predicate)
        {
            lock (LockObj) return Connections.Where(predicate).ToList();
        }

        public IEnumerable<TResult> Select<TResult>(Func<ConnectionInfoModel, TResult> selector)
        {
            // ToList makes the selector run for every item right away, while the lock is held,
            // instead of later during enumeration.
            lock (LockObj) return Connections.Select(selector).ToList();
        }

        public ConnectionInfoModel Get(Func<ConnectionInfoModel, bool> predicate)
        {
            // Returns the default value when nothing matches.
            lock (LockObj) return Connections.FirstOrDefault(predicate);
        }

        public void Add(ConnectionInfoModel device)
        {
            // Nothing checks for duplicates, so the same device added twice appears twice.
            Application.Current.Dispatcher.BeginInvoke(
                new Action(() => { lock (LockObj) Connections.Add(device); }), null);
        }

        public void Remove(ConnectionInfoModel device)
        {
            Application.Current.Dispatcher.BeginInvoke(
                new Action(() => { lock (LockObj) Connections.Remove(device); }), null);
        }

        public void Remove( Func<ConnectionInfoModel, bool> func)
        {
            // The predicate runs on the dispatcher thread against the list as it is at that time,
            // not when Remove was called. If no item matches, the default value is passed to
            // Remove.
            Application.Current.Dispatcher.BeginInvoke(
                new Action(() => { lock (LockObj) Connections.Remove(Connections.FirstOrDefault(func)); }), null);
        }

        public void Clear()
        {
            Application.Current.Dispatcher.BeginInvoke(
                new Action(() => { lock (LockObj) Connections.Clear(); }), null);
        }
    }
}

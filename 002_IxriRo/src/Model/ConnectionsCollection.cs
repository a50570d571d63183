using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace IxriRo.Model
{
    /// <summary>
    /// Wrapper over a UI-bound list. Reads run directly on the calling thread, while writes are
    /// queued to the dispatcher and applied later.
    /// </summary>
    public class ConnectionsCollection
    {
        private ObservableCollection<ConnectionInfoModel> Connections { get; set; }
        public int Count { get { return Connections.Count; } }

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
                Connections[n] = value;
            }
        }

        /// <summary>
        /// Deferred LINQ: enumerating after queued writes have run sees the changed list.
        /// </summary>
        public IEnumerable<ConnectionInfoModel> Where(Func<ConnectionInfoModel, bool> predicate)
        {
            return Connections.Where(predicate);
        }

        public IEnumerable<TResult> Select<TResult>(Func<ConnectionInfoModel, TResult> selector)
        {
            return Connections.Select(selector);
        }

        public ConnectionInfoModel Get(Func<ConnectionInfoModel, bool> predicate)
        {
            return Connections.FirstOrDefault(predicate);
        }

        public void Add(ConnectionInfoModel device)
        {
            Application.Current.Dispatcher.BeginInvoke(
                new Action(() => Connections.Add(device)), null);
        }

        public void Remove(ConnectionInfoModel device)
        {
            Application.Current.Dispatcher.BeginInvoke(
                new Action(() => Connections.Remove(device)), null);
        }

        /// <summary>
        /// If nothing matches, Remove(null) just returns false, and nothing is removed.
        /// </summary>
        public void Remove( Func<ConnectionInfoModel, bool> func)
        {
            Application.Current.Dispatcher.BeginInvoke(
                new Action(() => Connections.Remove(Connections.FirstOrDefault(func))), null);
        }

        public void Clear()
        {
            Application.Current.Dispatcher.BeginInvoke(
                new Action(() => Connections.Clear()), null);
        }
    }
}

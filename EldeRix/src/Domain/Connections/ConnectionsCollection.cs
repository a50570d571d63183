/*
 * A list of connections whose Add, Remove and Clear each lock the inner list. Enumeration copies
 * the list under the same lock, so callers iterate a snapshot that later changes do not affect.
 */
using System.Collections;
using System.Collections.Generic;

namespace EldeRix.Domain.Connections
{
    /// <summary>
    /// Потокобезопасный список подключений сервера; перечисляется по снимку.
    /// </summary>
    public class ConnectionsCollection : IEnumerable<ConnectionInfo>
    {
        private readonly List<ConnectionInfo> _items = new List<ConnectionInfo>();

        public void Add(ConnectionInfo item)
        {
            lock (_items)
                _items.Add(item);
        }

        public bool Remove(ConnectionInfo item)
        {
            // Removes the first matching item and returns false when the item is not in the list.
            lock (_items)
                return _items.Remove(item);
        }

        public void Clear()
        {
            lock (_items)
                _items.Clear();
        }

        public IEnumerator<ConnectionInfo> GetEnumerator()
        {
            lock (_items)
                return ((IEnumerable<ConnectionInfo>)_items.ToArray()).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

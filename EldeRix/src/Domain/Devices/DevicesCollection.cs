/*
 * Holds the process-wide list of devices behind one shared Instance. Add, Remove, Clear and
 * enumeration each lock the inner list, so devices can be added or removed from other threads
 * while someone is iterating.
 */
using System.Collections;
using System.Collections.Generic;

namespace EldeRix.Domain.Devices
{
    /// <summary>
    /// Потокобезопасный список объектов сервера; перечисляется по снимку.
    /// </summary>
    public class DevicesCollection : IEnumerable<Device>
    {
        public static DevicesCollection Instance { get; } = new DevicesCollection();

        private readonly List<Device> _items = new List<Device>();

        public void Add(Device item)
        {
            lock (_items)
                _items.Add(item);
        }

        public bool Remove(Device item)
        {
            lock (_items)
                return _items.Remove(item);
        }

        public void Clear()
        {
            lock (_items)
                _items.Clear();
        }

        public IEnumerator<Device> GetEnumerator()
        {
            // The copy is taken under the lock and enumerated after it is released, so a foreach
            // sees the list as it was at this moment and later changes never disturb it.
            lock (_items)
                return ((IEnumerable<Device>)_items.ToArray()).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

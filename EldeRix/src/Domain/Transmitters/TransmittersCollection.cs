/*
 * Holds the process-wide list of transmitters behind one shared Instance, with each access locked
 * on the inner list. Protocol connections look up their transmitter here by database ID and add it
 * on first connection.
 */
using System.Collections.Generic;
using System.Linq;

namespace EldeRix.Domain.Transmitters
{
    /// <summary>
    /// Потокобезопасный список передатчиков сервера.
    /// </summary>
    public class TransmittersCollection
    {
        public static TransmittersCollection Instance { get; } = new TransmittersCollection();

        private readonly List<Transmitter> _items = new List<Transmitter>();

        public void Add(Transmitter item)
        {
            lock (_items)
                _items.Add(item);
        }

        /// <summary>
        /// null, если передатчика с таким ID нет
        /// </summary>
        public Transmitter GetTransmitter(uint id)
        {
            // FirstOrDefault returns the earliest added match, so if two entries share an ID only
            // the first one is ever found; null means there is no transmitter with that ID.
            lock (_items)
                return _items.FirstOrDefault(t => t.ID == id);
        }

        public bool Remove(Transmitter item)
        {
            lock (_items)
                return _items.Remove(item);
        }

        public void Clear()
        {
            lock (_items)
                _items.Clear();
        }
    }
}

using System.Collections.Generic;
using System.Linq;
using EldeRix.Domain.Transmitters;
using EldeRix.Protocols;

namespace EldeRix.Domain.Devices
{
    /// <summary>
    /// Объект охраны (номер объекта на передатчике) и протоколы, в которые ретранслируются его события.
    /// </summary>
    public class Device
    {
        public uint ID { get; }
        public uint Number { get; }
        public bool Handled { get; }
        public Transmitter Transmitter { get; }

        /// <summary>
        /// Получатели событий объекта; каждый обернут в ProtocolConverterWrapper, который переводит сообщение в свой протокол
        /// </summary>
        public IProtocol[] Listeners { get; private set; } = new IProtocol[0];

        public Device(uint id, uint number, bool handled, Transmitter transmitter)
        {
            ID = id;
            Number = number;
            Handled = handled;
            Transmitter = transmitter;
        }

        /// <summary>
        /// Заменяет получателей; null (входящие серверы без своего протокола) пропускаются
        /// </summary>
        public void ReLoadListeners(IEnumerable<IProtocol> listeners)
        {
            Listeners = listeners.Where(l => l != null).Select(l => (IProtocol)new ProtocolConverterWrapper<IProtocol>(l)).ToArray();
        }
    }
}

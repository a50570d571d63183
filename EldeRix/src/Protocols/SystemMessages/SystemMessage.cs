/*
 * Wraps a system event as an IMessage; the constructor sets only ConcreteMessage, so FromProtocol
 * and the conversion flags keep their default values.
 */
using TordeMex;

namespace EldeRix.Protocols.SystemMessages
{
    class SystemMessage : IMessage
    {
        public ProtocolTypes FromProtocol { get; }

        public ProtocolTypes ToProtocol { get; set; }

        public bool NeedConvert { get; set; }

        public bool IsConverted { get; set; }

        public IConcreteMessage ConcreteMessage { get; }

        public SystemMessage(IConcreteSystemMessage msg)
        {
            ConcreteMessage = msg;
        }
    }
}

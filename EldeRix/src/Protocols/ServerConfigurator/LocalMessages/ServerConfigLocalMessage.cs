/*
 * Envelope that wraps a concrete server-config message as an IMessage. The constructor stores only
 * the wrapped message; the target protocol and both conversion flags stay settable afterwards,
 * with the flags starting false.
 */
using TordeMex;

namespace EldeRix.Protocols.ServerConfigurator.LocalMessages
{
    class ServerConfigLocalMessage : IMessage
    {
        public ProtocolTypes FromProtocol { get; }
        public ProtocolTypes ToProtocol { get; set; }
        public bool NeedConvert { get; set; } = false;
        public bool IsConverted { get; set; } = false;
        public IConcreteMessage ConcreteMessage { get; }
        public ServerConfigLocalMessage(IServerConfigConcreteMessage msg)
        {
            ConcreteMessage = msg;
        }
    }
}

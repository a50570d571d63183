/*
 * Wraps a concrete Surgard message in the IMessage envelope with its source fixed as Surgard. The
 * destination protocol and both conversion flags keep their defaults until the caller sets them.
 */
using EldeRix.Parsers;

namespace EldeRix.Protocols.Surgard.Messages
{
    public class SurgardMessage : IMessage
    {
        #region Члены IMessage

        public TordeMex.ProtocolTypes ToProtocol { get; set; }

        public bool NeedConvert { get; set; }

        public bool IsConverted { get; set; }

        public IConcreteMessage ConcreteMessage { get; set; }
        #endregion

        public TordeMex.ProtocolTypes FromProtocol { get; } = TordeMex.ProtocolTypes.Surgard;

        public SurgardMessage(IConcreteMessage msg)
        {
            ConcreteMessage = msg;
        }
    }
}

using TordeMex;

namespace EldeRix.Protocols.IGuard.Messages
{
    public class GuardMessage : IMessage
    {
        #region Члены IMessage

        public ProtocolTypes ToProtocol { get; set; }

        public bool NeedConvert { get; set; }

        public bool IsConverted { get; set; }

        public IConcreteMessage ConcreteMessage { get; }
        #endregion

        /// <summary>
        /// Always IGuard, so MessageConverters routes the message as an i-Guard one.
        /// </summary>
        public ProtocolTypes FromProtocol { get; } = ProtocolTypes.IGuard;

        public GuardMessage(IConcreteMessage msg)
        {
            ConcreteMessage = msg;
        }
    }
}

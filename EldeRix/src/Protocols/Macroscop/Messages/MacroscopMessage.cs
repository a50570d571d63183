/*
 * Wraps a Macroscop concrete message as an IMessage. The constructor sets only ConcreteMessage,
 * leaving FromProtocol at its default and the routing flags to callers.
 */
using TordeMex;


namespace EldeRix.Protocols.Macroscop.Messages
{
	public class MacroscopMessage : IMessage
	{
		public ProtocolTypes FromProtocol { get; }
		public ProtocolTypes ToProtocol { get; set; }
		public bool NeedConvert { get; set; }
		public bool IsConverted { get; set; }
		public IConcreteMessage ConcreteMessage { get; }

		public MacroscopMessage(IMacroscopConcreteMessage msg)
		{
			ConcreteMessage = msg;
		}
	}
}

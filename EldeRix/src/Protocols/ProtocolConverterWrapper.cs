/*
 * Wraps any IProtocol so that each outgoing message is marked for conversion to the wrapped
 * protocol's type before it is sent. Version, Type, Reconnect, StartReceive and Close pass
 * straight through, and an implicit cast returns the wrapped instance.
 */
using TordeMex;
using EldeRix.Domain;

namespace EldeRix.Protocols
{
    public class ProtocolConverterWrapper<T> : IProtocol where T: IProtocol
    {
        public T Protocol { get; }

        public byte Version => Protocol.Version;
        public ProtocolTypes Type => Protocol.Type;

        public ProtocolConverterWrapper(T protocol)
        {
            Protocol = protocol;
        }

        /// <summary>
        /// Sets the target type and the conversion flag on the caller's message object, then sends
        /// whatever Convert returns.
        /// </summary>
        public void Send(IMessage data)
        {
            data.ToProtocol = Protocol.Type;
            data.NeedConvert = true;
            Protocol.Send(data.Convert());
        }

        public void Reconnect(IStreamResource resource)
        {
            Protocol.Reconnect(resource);
        }

        public void StartReceive()
        {
            Protocol.StartReceive();
        }

        public void Close()
        {
            Protocol.Close();
        }

        public static implicit operator T(ProtocolConverterWrapper<T> val)
        {
            return val.Protocol;
        }
    }
}

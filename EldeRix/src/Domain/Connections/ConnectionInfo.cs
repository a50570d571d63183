using TordeMex;
using EldeRix.Protocols;

namespace EldeRix.Domain.Connections
{
    /// <summary>
    /// Подключение сервера и протокол, работающий поверх него (null у входящих серверов).
    /// </summary>
    public class ConnectionInfo
    {
        public IConnection Connection { get; }
        public ProtocolTypes ProtocolType { get; }
        public IProtocol Protocol { get; set; }

        public ConnectionInfo(IConnection connection, ProtocolTypes protocolType)
        {
            Connection = connection;
            ProtocolType = protocolType;
        }
    }
}

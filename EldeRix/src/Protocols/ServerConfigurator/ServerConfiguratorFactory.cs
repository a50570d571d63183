/*
 * Creates the protocol handler for a configurator connection. Auth checks the connection type and
 * builds a ServerConfiguratorV1 from the connection collection, the stream and one change
 * notifier. The notifier is made once in the constructor, so every handler from the same factory
 * shares it. Any other connection type raises NotSupportedException.
 */
using TordeMex;
using EldeRix.Domain;
using EldeRix.Domain.Connections;
using System;

namespace EldeRix.Protocols.ServerConfigurator
{
    class ServerConfiguratorFactory : IProtocolFactory
    {
        public ProtocolTypes Type { get; } = ProtocolTypes.ServerConfigurator;
        private ChangesNotifier<uint> AlarmsDescChangesNotifier { get; }
        private ConnectionsCollection Connections { get; }

        public ServerConfiguratorFactory(ConnectionsCollection connections)
        {
            AlarmsDescChangesNotifier = new ChangesNotifier<uint>();
            Connections = connections;
        }

        public IProtocol Auth(IConnection connection, IStreamResource stream)
        {
            if (connection.Type == ConnectionTypes.Configurator)
            {
                return new ServerConfiguratorV1((IServer)connection, Connections, stream, AlarmsDescChangesNotifier);
            }
            else
            {
                throw new NotSupportedException("Данный протокол не поддерживается.");
            }
        }

        public IProtocol Auth(byte[] authMsg, IConnection connection, IStreamResource stream)
        {
            // The auth message is ignored, so the handler depends only on the connection type.
            return Auth(connection, stream);
        }
    }
}

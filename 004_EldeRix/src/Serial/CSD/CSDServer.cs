using System;
using TordeMex;
using EldeRix.Domain;
using EldeRix.Protocols;

namespace EldeRix.Serial.CSD
{
    // Compile-only placeholder: issue 6 completes it.
    internal class CSDServer : IServer
    {
        public event Action<IConnection> IsStartedChanged;
        public ConnectionTypes Type => ConnectionTypes.CSDReceiver;
        public uint ID { get; }
        public string Address { get; }
        public bool IsStarted { get; private set; }
        public bool IsUsed { get; set; }
        public IProtocolFactory ProtocolFactory { get; }

        public CSDServer(uint id, IProtocolFactory factory, string port, string description, bool isUsed)
        {
            ID = id;
            ProtocolFactory = factory;
            Address = port;
            IsUsed = isUsed;
        }

        public void Start() => throw new NotImplementedException();
        public void Stop() { }
        public bool DeleteClient(IProtocol client) => false;
        public IStreamResource GetStreamResource(params object[] prarameters) => null;
    }
}

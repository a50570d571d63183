/*
 * Protocol contract: version, type, property-change notifications, and Close with optional cause
 * text.
 */
using System.ComponentModel;
using TordeMex;

namespace IxriRo.Protocols
{
    public interface IProtocol : INotifyPropertyChanged
    {
        byte Version { get; }
        ProtocolTypes Type { get; }        

        #pragma warning disable CS1591
        void Close(string cause = "");
    }
}

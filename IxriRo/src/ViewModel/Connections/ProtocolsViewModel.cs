/*
 * Pairs a protocol type and its description with a connection type, and raises no change
 * notifications.
 */
using System;
using TordeMex;
using Extensions.Templates;

namespace IxriRo.ViewModel.Connections
{
    public class ProtocolsViewModel
    {
        public ProtocolTypes Protocol { get; private set; }

        public String Description { get; private set; }

        public ConnectionTypes Connection { get; private set; }

        /// <summary>
        /// All three values are set only here, since every setter is private.
        /// </summary>
        public ProtocolsViewModel(ProtocolTypes prot, String desc, ConnectionTypes conn)
        {
            this.Protocol = prot;
            this.Description = desc;
            this.Connection = conn;
        }
    }
}

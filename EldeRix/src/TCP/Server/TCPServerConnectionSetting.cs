/*
 * Settings the TCP server reads on each start: use flag, description and listening port.
 */
using EldeRix.Domain;

namespace EldeRix.TCP.Server
{
    internal class TCPServerConnectionSetting : IConnectionSetting
    {
        public bool IsUsed { get; set; }
        public string Description { get; set; }
        public int Port { get; set; }
    }
}

/*
 * Holds the Surgard-specific options with change notification: the linked connection setting and a
 * keep-alive period. SurgardProtocol.LoadConfig reads KeepAliveTimeout as seconds and multiplies
 * it by 1000, so a stored 30 gives a 30000 ms timer.
 */
using EldeRix.Domain;
using Extensions.Templates;

namespace EldeRix.Protocols.Surgard
{
    public class SurgardSettings : PropertyChangedBase, IProtocolSettings
    {
        private IConnectionSetting _connectionSetting;
        public IConnectionSetting ConnectionSetting
        {
            get => _connectionSetting;
            set
            {
                if (_connectionSetting != value)
                {
                    _connectionSetting = value;
                    RaisePropertyChanged(nameof(ConnectionSetting));
                }
            }
        }

        private int _keepAliveTimeout;

        public int KeepAliveTimeout
        {
            get => _keepAliveTimeout;
            set
            {
                if (_keepAliveTimeout != value)
                {
                    _keepAliveTimeout = value;
                    RaisePropertyChanged(nameof(KeepAliveTimeout));
                }
            }
        }

        public SurgardSettings()
        {
        }

        /// <summary>
        /// Takes the period in seconds, as LoadConfig expects; the parameterless constructor leaves
        /// it at 0 and ConnectionSetting null.
        /// </summary>
        public SurgardSettings(int keepAliveTimeout)
        {
            KeepAliveTimeout = keepAliveTimeout;
        }
    }
}

/*
 * Holds the settings of one outgoing TCP connection: whether it is used, a description, and the
 * remote IP and port. Each setter stores the value and raises a property change notification only
 * when the value differs, so assigning the same value again raises no event.
 */
using EldeRix.Domain;
using Extensions.Templates;

namespace EldeRix.TCP.Client
{
    public class TCPClientConnectionSetting : PropertyChangedBase, IConnectionSetting
    {
        private bool _mIsUsed;
        private string _mDescription;
        private string _mIP;
        private int _mPort;

        public bool IsUsed
        {
            get => _mIsUsed;
            set
            {
                if (_mIsUsed == value) return;
                _mIsUsed = value;
                RaisePropertyChanged();
            }
        }

        public string Description
        {
            get => _mDescription;
            set
            {
                if (_mDescription == value) return;
                _mDescription = value;
                RaisePropertyChanged();
            }
        }

        public string IP
        {
            get => _mIP;
            set
            {
                // IP is kept as unparsed text; string == compares by value, so assigning the same
                // text again, or null over null, raises nothing.
                if (_mIP == value) return;
                _mIP = value;
                RaisePropertyChanged();
            }
        }

        public int Port
        {
            get => _mPort;
            set
            {
                if (_mPort == value) return;
                _mPort = value;
                RaisePropertyChanged();
            }
        }
    }
}

/*
 * Stores one CSD connection entry as bindable properties: whether it is used, a description and a
 * port name. Each setter raises a change notification through the base class only when the new
 * value differs, so assigning the same value again raises nothing.
 */
using Extensions.Templates;
using EldeRix.Domain;

namespace EldeRix.Serial.CSD
{
    public class CSDServerConnectionSetting : PropertyChangedBase, IConnectionSetting
    {
        #region Public Properties

        private bool _isUsed;
        public bool IsUsed
        {
            get
            {
                return _isUsed;
            }
            set
            {
                if (_isUsed != value)
                {
                    _isUsed = value;
                    RaisePropertyChanged(nameof(IsUsed));
                }
            }
        }

        private string _description;
        public string Description
        {
            get
            {
                return _description;
            }
            set
            {
                // String inequality compares values, so changing from null to an empty string
                // still counts as a change and raises a notification.
                if (_description != value)
                {
                    _description = value;
                    RaisePropertyChanged(nameof(Description));
                }
            }
        }
        
        /// <summary>
        /// The port is kept as a plain string, and nothing here checks its format.
        /// </summary>
        private string _port;
        public string Port
        {
            get
            {
                return _port;
            }
            set
            {
                if (_port != value)
                {
                    _port = value;
                    RaisePropertyChanged(nameof(Port));
                }
            }
        }
        #endregion
    }
}

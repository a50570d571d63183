/*
 * Bindable description of one alarm: protocol, code, attribute, text and color. Each setter raises
 * a property-change notification only when the value really changes, so bound views refresh once
 * per actual edit.
 */
using Extensions.Templates;
using TordeMex;

namespace EldeRix.Protocols.ServerConfigurator.Common
{
    public class AlarmDescription : PropertyChangedBase
    {
        public uint ID { get; }

        private ProtocolTypes _protocolCode;
        public ProtocolTypes ProtocolCode
        {
            get
            {
                return _protocolCode;
            }
            set
            {
                // The guard skips the notification when the same value is assigned again.
                if (_protocolCode == value) return;
                _protocolCode = value;
                RaisePropertyChanged();
            }
        }
        private uint _code;
        public uint Code
        {
            get
            {
                return _code;
            }
            set
            {
                if (_code == value) return;
                _code = value;
                RaisePropertyChanged();
            }
        }
        private uint _attribute;
        public uint Attribute
        {
            get
            {
                return _attribute;
            }
            set
            {
                if (_attribute == value) return;
                _attribute = value;
                RaisePropertyChanged();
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
                // For strings == compares content, so assigning equal text raises nothing.
                if (_description == value) return;
                _description = value;
                RaisePropertyChanged();
            }
        }

        private string _color;
        public string Color
        {
            get
            {
                return _color;
            }
            set
            {
                if (_color == value) return;
                _color = value;
                RaisePropertyChanged();
            }
        }
        /// <summary>
        /// Assigns through the setters, so the same equality guards apply while constructing.
        /// </summary>
        public AlarmDescription(ProtocolTypes protCode, uint code, uint attr, string desc, string color)
        {
            ProtocolCode = protCode;
            Code = code;
            Attribute = attr;
            Description = desc;
            Color = color;
        }
        /// <summary>
        /// The short form leaves Description and Color null.
        /// </summary>
        public AlarmDescription(ProtocolTypes protCode, uint code, uint attr)
        {
            ProtocolCode = protCode;
            Code = code;
            Attribute = attr;
        }
    }
}

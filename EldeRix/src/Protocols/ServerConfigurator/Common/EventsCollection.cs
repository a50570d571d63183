/*
 * Keeps protocol events in a BindingList for data binding, and Add builds each ProtocolEvent from
 * raw values under a private lock. ProtocolEvent raises change notifications for code, attribute
 * and description only when a value differs; its protocol code is fixed at construction.
 */
using Extensions.Templates;
using System.ComponentModel;

namespace EldeRix.Protocols.ServerConfigurator.Common
{
    public class EventsCollection
    {
        /// <summary>
        /// Only Add takes the lock. Code that adds through Events directly, or swaps the list via
        /// its setter, does not.
        /// </summary>
        public BindingList<ProtocolEvent> Events { get; set; } = new BindingList<ProtocolEvent>();
        public void Add(byte protocol, uint code, byte attribute, string desc)
        {
            lock (LockObj)
            {
                Events.Add(new ProtocolEvent(protocol, code, attribute, desc));
            }
        }
        private object LockObj { get; } = new object();
        
    }
    public class ProtocolEvent : PropertyChangedBase
    {
        public byte ProtocolCode { get; }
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
        private byte _attribute;
        public byte Attribute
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
                if (_description == value) return;
                _description = value;
                RaisePropertyChanged();
            }
        }
        /// <summary>
        /// Assigns through the setters, so their equality guards run during construction.
        /// </summary>
        public ProtocolEvent(byte protocol, uint code, byte attribute, string desc)
        {
            ProtocolCode = protocol;
            Code = code;
            Attribute = attribute;
            Description = desc;
        }
    }
}

/*
 * Holds one alarm colour entry: an ID fixed at construction, plus a protocol, code, attribute,
 * description, colour string and group list. Each settable property raises PropertyChanged through
 * the base class only when the new value differs from the stored one. The constructor assigns
 * through these setters, so it also raises notifications for any argument that differs from the
 * field's default. AlarmGroup is a plain ID and name pair and raises no notifications.
 */
using TordeMex;
using Extensions.Templates;
using System.Collections.Generic;

namespace IxriRo.Model
{
    public class AlarmColor : PropertyChangedBase
    {
        /// <summary>
        /// ID has no setter, so only the constructor can assign it, and it is never announced
        /// through PropertyChanged.
        /// </summary>
        public uint ID { get; }
        
        private ProtocolTypes prot;
        public ProtocolTypes Protocol
        {

            get { return prot; }
            set
            {
                if (prot != value)
                {
                    prot = value;
                    RaisePropertyChanged("Protocol");
                }
            }
        }

        private uint code;
        public uint Code
        {
            get
            {
                return code;
            }
            set
            {
                if (code != value)
                {
                    code = value;
                    RaisePropertyChanged("Code");
                }
            }
        }


        private uint attr;
        public uint Attribute
        {
            get
            {
                return attr;
            }
            set
            {
                if (attr != value)
                {
                    attr = value;
                    RaisePropertyChanged("Attribute");
                }
            }
        }

        private string desc;
        public string Description
        {
            get
            {
                return desc;
            }
            set
            {
                // String != compares by value, so assigning an equal string held in a different
                // instance raises nothing.
                if (desc != value)
                {
                    desc = value;
                    RaisePropertyChanged("Description");
                }
            }
        }

        private string color;
        public string Color
        {
            get
            {
                return color;
            }
            set
            {
                if (color != value)
                {
                    color = value;
                    RaisePropertyChanged("Color");
                }
            }
        }

        private List<AlarmGroup> _groups;
        public List<AlarmGroup> Groups
        {
            get {return _groups; }
            set
            {
                // This compares references, so adding or removing items in the current list raises
                // no notification. Only assigning a different list instance raises one.
                if (_groups != value)
                {
                    _groups = value;
                    RaisePropertyChanged("Groups");
                }
            }
        }

        public AlarmColor(uint id, ProtocolTypes prot, uint code, uint attr, string desc, string color, List<AlarmGroup> groups)
        {
            ID = id;
            Protocol = prot;
            Code = code;
            Attribute = attr;
            Description = desc;
            Color = color;
            Groups = groups;
        }
    }

    /// <summary>
    /// Both properties are plain auto-properties, so changing ID or Name raises no PropertyChanged.
    /// </summary>
    public class AlarmGroup
    {
        public uint ID { get; set; }
        public string Name { get; set; }

        public AlarmGroup(uint id, string name)
        {
            ID = id;
            Name = name;
        }
    }
}

/*
 * Holds the settings of one connection as bindable properties that announce their changes through
 * RaisePropertyChanged. The Type and ProtocolType setters turn the enum into display text, and
 * Type also decides whether the link counts as an input connection. The constructor subscribes
 * through ReactiveUI to the fields that make up an address and rebuilds Address each time one of
 * them is reported as changed. Most other properties are plain fields whose setters notify only
 * when the value really differs.
 */
using Extensions.Templates;
using IxriRo.Model.Connections;
using TordeMex;
using ReactiveUI;
using System;
using System.Reactive.Linq;
using System.Windows;

namespace IxriRo.Model
{
    /// <summary>
    /// Settings for one link. Setting Type or ProtocolType also fills the read-only text labels,
    /// and the constructor keeps Address built from the link fields.
    /// </summary>
    public class ConnectionInfoModel : PropertyChangedBase, IConnectionInfoModel
    {
        private ConnectionTypes _type;
        [NoMagic]
        public ConnectionTypes Type
        {
            get { return _type; }

            set
            {
                // No equality check here: every assignment re-raises Type and TypeText, even with
                // an unchanged value.
                _type = value;

                // Each case sets both the label and the direction, so a new connection type needs
                // both assignments to keep TypeText and IsInputConnection in step.
                switch (_type)
                {
                    case ConnectionTypes.TCPClient:
                        TypeText = "TCP клиент";
                        // Clients count as output links and servers and the CSD receiver as input
                        // links; IsInputConnection is an auto-property, so this assignment raises
                        // no change event for bindings.
                        IsInputConnection = false;
                        break;

                    case ConnectionTypes.TCPServer:
                        TypeText = "TCP сервер";
                        IsInputConnection = true;
                        break;

                    case ConnectionTypes.COMClient:
                        TypeText = "COM клиент";
                        IsInputConnection = false;
                        break;

                    case ConnectionTypes.CSDReceiver:
                        TypeText = "CSD сервер";
                        IsInputConnection = true;
                        break;

                    // Unknown types leave IsInputConnection at its previous value.
                    default:
                        // COMServer, which the constructor's Address logic handles, has no case
                        // here, so it shows as "-" and keeps the earlier IsInputConnection value.
                        TypeText = "-";
                        break;
                }

                // When the text changes, the private TypeText setter has already raised TypeText,
                // so listeners get that event twice in one assignment.
                RaisePropertyChanged("Type");
                RaisePropertyChanged("TypeText");
            }
        }

        private string typeText;
        /// <summary>
        /// Only the Type setter writes this; the private setter keeps the label from drifting away
        /// from Type.
        /// </summary>
        public string TypeText
        {
            get
            {
                return typeText;
            }
            private set
            {
                if (typeText != value)
                {
                    typeText = value;
                    RaisePropertyChanged("TypeText");
                }
            }
        }

        private ProtocolTypes _protocolType;
        [NoMagic]
        public ProtocolTypes ProtocolType
        {
            get { return _protocolType; }

            set
            {
                _protocolType = value;

                // Unlike Type, the protocol switch touches only the label, and any protocol
                // without a case reads "-".
                switch (_protocolType)
                {
                    case ProtocolTypes.IGuard:
                        ProtocolTypeText = "IGuard";
                        break;

                    case ProtocolTypes.Surgard:
                        ProtocolTypeText = "Surgard";
                        break;

                    default:
                        ProtocolTypeText = "-";
                        break;
                }

                // As with Type, a changed ProtocolTypeText is announced once by its own setter and
                // once more here.
                RaisePropertyChanged("ProtocolType");
                RaisePropertyChanged("ProtocolTypeText");
            }
        }

        private string protocolTypeText;
        public string ProtocolTypeText
        {
            get
            {
                return protocolTypeText;
            }
            private set
            {
                if (protocolTypeText != value)
                {
                    protocolTypeText = value;
                    RaisePropertyChanged("ProtocolTypeText");
                }
            }
        }

        private UInt32 id;
        public UInt32 ID
        {
            get
            {
                return id;
            }
            set
            {
                if (id != value)
                {
                    id = value;
                    RaisePropertyChanged("ID");
                }
            }
        }

        private string address;
        /// <summary>
        /// The setter is public, but the constructor's subscription overwrites Address whenever
        /// ComPort, IP, TCPPort, Type or COMBaudRate is reported as changed, so a hand-set value
        /// lasts only until the next such change.
        /// </summary>
        public string Address
        {
            get
            {
                return address;
            }
            set
            {
                if (address != value)
                {
                    address = value;
                    RaisePropertyChanged("Address");
                }
            }
        }

        private string ip = "0.0.0.0";
        public string IP
        {
            get
            {
                return ip;
            }
            set
            {
                if (ip != value)
                {
                    ip = value;
                    RaisePropertyChanged("IP");
                }
            }
        }

        private int port;
        public int TCPPort
        {
            get
            {
                return port;
            }
            set
            {
                if (port != value)
                {
                    port = value;
                    RaisePropertyChanged("TCPPort");
                }
            }
        }

        private bool isStarted;
        public bool IsStarted
        {
            get
            {
                return isStarted;
            }
            set
            {
                if (isStarted != value)
                {
                    isStarted = value;
                    RaisePropertyChanged("IsStarted");
                }
            }
        }

        private string descr;
        public string Description
        {
            get
            {
                return descr;
            }
            set
            {
                if (descr != value)
                {
                    descr = value;
                    RaisePropertyChanged("Description");
                }
            }
        }

        private bool isUsed;
        public bool IsUsed
        {
            get
            {
                return isUsed;
            }
            set
            {
                if (isUsed != value)
                {
                    isUsed = value;
                    RaisePropertyChanged("IsUsed");
                }
            }
        }

        /// <summary>
        /// Set as a side effect of the Type setter; a direct assignment can make it disagree with
        /// Type until Type is assigned again.
        /// </summary>
        [NoMagic]
        public bool IsInputConnection { get; set; }

        private int reconnectTimeout;
        public int ReconnectTimeout
        {
            get
            {
                return reconnectTimeout;
            }
            set
            {
                if (reconnectTimeout != value)
                {
                    reconnectTimeout = value;
                    RaisePropertyChanged("ReconnectTimeout");
                }
            }
        }

        private int sendLostConnTimeout;
        public int SendLostConnectionTimeout
        {
            get
            {
                return sendLostConnTimeout;
            }
            set
            {
                if (sendLostConnTimeout != value)
                {
                    sendLostConnTimeout = value;
                    RaisePropertyChanged("SendLostConnectionTimeout");
                }
            }
        }

        private bool sendConnectedAtStartedServer;
        public bool SendConnectedAtStartedServer
        {
            get
            {
                return sendConnectedAtStartedServer;
            }
            set
            {
                if (sendConnectedAtStartedServer != value)
                {
                    sendConnectedAtStartedServer = value;
                    RaisePropertyChanged("SendConnectedAtStartedServer");
                }
            }
        }

        private int keepAliveTimeout;
        public int KeepAliveTimeout
        {
            get
            {
                return keepAliveTimeout;
            }
            set
            {
                if (keepAliveTimeout != value)
                {
                    keepAliveTimeout = value;
                    RaisePropertyChanged("KeepAliveTimeout");
                }
            }
        }

        /// <summary>
        /// Empty rather than null, so a COM Address starts as ":0" and not null.
        /// </summary>
        private string com = "";
        public string ComPort
        {
            get
            {
                return com;
            }
            set
            {
                if (com != value)
                {
                    com = value;
                    RaisePropertyChanged("ComPort");
                }
            }
        }


        private int comBaudRate;
        public int COMBaudRate
        {
            get
            {
                return comBaudRate;
            }
            set
            {
                if (comBaudRate != value)
                {
                    comBaudRate = value;
                    RaisePropertyChanged("COMBaudRate");
                }
            }
        }

        private int dataBits;
        public int DataBits
        {
            get
            {
                return dataBits;
            }
            set
            {
                if (dataBits != value)
                {
                    dataBits = value;
                    RaisePropertyChanged("DataBits");
                }
            }
        }

        private int stopBits;
        public int StopBits
        {
            get
            {
                return stopBits;
            }
            set
            {
                if (stopBits != value)
                {
                    stopBits = value;
                    RaisePropertyChanged("StopBits");
                }
            }
        }


        public ConnectionInfoModel()
        {
            // WhenAnyValue emits the current values at once on subscription, so Address is
            // computed during construction and again on each notified change of these five
            // properties; DataBits and StopBits are not watched and never affect Address.
            this.WhenAnyValue(t => t.ComPort, t => t.IP, t => t.TCPPort, t => t.Type, t => t.COMBaudRate)
                .Subscribe(_ =>
                {
                    // Type is treated as flags and tested against masks, so the order matters.
                    // CSDReceiver is tested before the general COM mask so that it gets the bare
                    // port name with no baud rate.
                    if ((Type & (ConnectionTypes.TCPClient | ConnectionTypes.TCPServer)) > 0)
                    {
                        Address = $"{IP}:{TCPPort}";
                    }
                    else if ((Type & ConnectionTypes.CSDReceiver) > 0)
                    {
                        // Example: CSDReceiver with ComPort "COM3" and any baud rate gives just
                        // "COM3".
                        Address = ComPort;
                    }
                    else if ((Type & (ConnectionTypes.COMClient | ConnectionTypes.COMServer | ConnectionTypes.CSDReceiver)) > 0)
                    {
                        // Example: COMClient with ComPort "COM3" and COMBaudRate 9600 gives
                        // "COM3:9600"; a later change to COMBaudRate alone rebuilds it, for
                        // instance to "COM3:19200".
                        Address = $"{ComPort}:{COMBaudRate}";
                    }   
                });
        }

        /// <summary>
        /// Shallow copy: reference fields such as strings are shared, and the Address subscription
        /// stays bound to the original object, so the copy's Address does not follow its own edits.
        /// </summary>
        public ConnectionInfoModel MemberwiseClone()
        {
            // Declared without the new modifier, this public method hides the protected
            // object.MemberwiseClone; the base call creates an object of the same runtime type, so
            // for a ConnectionInfoModel the as cast returns the copy.
            return base.MemberwiseClone() as ConnectionInfoModel;
        }
    }
}

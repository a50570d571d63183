/*
 * Wraps a connection type and its description as a bindable item, adding a visibility flag and a
 * general category whose setters notify listeners through the base class.
 */
using System;
using TordeMex;
using Extensions.Templates;

namespace IxriRo.ViewModel.Connections
{
    public class ConnectionTypesViewModel : PropertyChangedBase
    {
        public enum GenTypes
        {
            SurgardTCPClient,
            SurgardCOMClient,
            IGuardTCPServer,
            IGuardCSDReceiver
        }

        public ConnectionTypes Type { get; private set; }

        public String Description { get; private set; }

        private Boolean visibility;
        public Boolean Visibility
        {
            get { return this.visibility; }
            // Notifies only on an actual change, so reassigning the same value stays silent.
            set { if (this.visibility != value) { this.visibility = value; base.RaisePropertyChanged("Visibility"); } }
        }

        private GenTypes genType;
        public GenTypes GeneralType
        {
            get { return this.genType; }
            set { if (this.genType != value) { this.genType = value; base.RaisePropertyChanged("GeneralType"); } }
        }

        public ConnectionTypesViewModel(ConnectionTypes type, String desc)
        {
            this.Type = type;
            this.Description = desc;
            // The field already defaults to false, so this raises no notification; GeneralType
            // stays at its default, SurgardTCPClient.
            this.Visibility = false;
        }
    }
}

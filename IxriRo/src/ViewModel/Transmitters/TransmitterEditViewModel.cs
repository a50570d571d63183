/*
 * Holds the editable transmitter fields for the add and change dialogs. Derived classes decide
 * through AcceptEnable when accepting is allowed and through Send which ConfigProtocol call is
 * made. AcceptCommand packs the fields into a new TransmitterInfoModel and passes it to Send,
 * changing nothing locally on success.
 */
using System.Windows;
using Extensions.Templates;
using IxriRo.Domain;
using IxriRo.Model;
using IxriRo.Protocols.ServerConfigurator;

namespace IxriRo.ViewModel.Transmitters
{
    /// <summary>
    /// Поля передатчика, которые задает оператор. AcceptCommand отправляет их серверу; сам список
    /// передатчиков меняется по сообщению, которое сервер затем присылает.
    /// </summary>
    public abstract class TransmitterEditViewModel : PropertyChangedBase, IViewModel
    {
        protected IServerConfigurator ConfigProtocol { get; }

        private uint _id;
        public uint ID
        {
            get => _id;
            // AcceptEnable depends on ID in both derived classes, so its notification is raised
            // together with ID's. No other field affects it.
            set { if (_id != value) { _id = value; RaisePropertyChanged(nameof(ID)); RaisePropertyChanged(nameof(AcceptEnable)); } }
        }

        private uint _password;
        public uint Password
        {
            get => _password;
            set { if (_password != value) { _password = value; RaisePropertyChanged(nameof(Password)); } }
        }

        private string _description = string.Empty;
        public string Description
        {
            get => _description;
            set { if (_description != value) { _description = value; RaisePropertyChanged(nameof(Description)); } }
        }

        private string _simNumOne = string.Empty;
        public string SimNumOne
        {
            get => _simNumOne;
            set { if (_simNumOne != value) { _simNumOne = value; RaisePropertyChanged(nameof(SimNumOne)); } }
        }

        private string _simNumTwo = string.Empty;
        public string SimNumTwo
        {
            get => _simNumTwo;
            set { if (_simNumTwo != value) { _simNumTwo = value; RaisePropertyChanged(nameof(SimNumTwo)); } }
        }

        private bool _handled = true;
        public bool Handled
        {
            get => _handled;
            set { if (_handled != value) { _handled = value; RaisePropertyChanged(nameof(Handled)); } }
        }

        /// <summary>
        /// Можно ли отправить данные серверу
        /// </summary>
        public abstract bool AcceptEnable { get; }

        protected TransmitterEditViewModel(IServerConfigurator configProtocol)
        {
            ConfigProtocol = configProtocol;
        }

        /// <summary>
        /// Отправляет данные серверу; текст ошибки сервера показывается оператору
        /// </summary>
        public void AcceptCommand()
        {
            // A fresh model is sent rather than the edited one, so a rejected send leaves the
            // stored transmitter untouched.
            var transmitter = new TransmitterInfoModel
            {
                ID = ID,
                Password = Password,
                Description = Description,
                SimNumOne = SimNumOne,
                SimNumTwo = SimNumTwo,
                Handled = Handled
            };

            // A failure with empty error text shows nothing, and success needs no further step
            // here.
            if (!Send(transmitter, out var error) && !string.IsNullOrEmpty(error))
                MessageBox.Show(error, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Each derived class implements this with one ConfigProtocol call.
        /// </summary>
        protected abstract bool Send(TransmitterInfoModel transmitter, out string error);
    }
}

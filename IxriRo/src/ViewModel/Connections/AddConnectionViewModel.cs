/*
 * Drives the add-connection dialog. The constructor fills Kinds with only the protocol and
 * connection pairs the user's permissions allow and preselects the first, and selecting a kind
 * copies its protocol and connection type into the Connection template. AcceptCommand is enabled
 * once a kind is chosen and the description is not blank, and passes Connection to the
 * configurator's ConnectionAdded. On success or cancel the dialog sets DialogResult and raises
 * ClosingRequest so the view can close.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using Extensions.Templates;
using IxriRo.Domain;
using IxriRo.Model;
using IxriRo.Protocols.ServerConfigurator;
using ReactiveUI;
using TordeMex;
using TordeMex.Domain;

namespace IxriRo.ViewModel.Connections
{
    /// <summary>
    /// Новое подключение: вид (протокол и тип) из тех, что разрешены пользователю, и его настройки.
    /// AcceptCommand отправляет его серверу (ConnectionAdded); в список подключений оно попадает
    /// по сообщению сервера.
    /// </summary>
    public class AddConnectionViewModel : PropertyChangedBase, IClosableViewModel
    {
        private IServerConfigurator ConfigProtocol { get; }

        /// <summary>
        /// The empty delegate lets the class raise the event without a null check even when the
        /// view has not subscribed.
        /// </summary>
        public event EventHandler ClosingRequest = delegate { };

        private bool? _dialogResult;
        public bool? DialogResult
        {
            get => _dialogResult;
            private set { if (_dialogResult != value) { _dialogResult = value; RaisePropertyChanged(nameof(DialogResult)); } }
        }

        /// <summary>
        /// Виды подключений, которые пользователь может добавлять
        /// </summary>
        public List<ProtocolsViewModel> Kinds { get; } = new List<ProtocolsViewModel>();

        private ProtocolsViewModel _selectedKind;
        public ProtocolsViewModel SelectedKind
        {
            get => _selectedKind;
            set
            {
                if (_selectedKind == value)
                    return;
                _selectedKind = value;
                // A null selection is allowed: Connection keeps the protocol and type it had, and
                // every Is* flag becomes false.
                if (value != null)
                {
                    Connection.ProtocolType = value.Protocol;
                    Connection.Type = value.Connection;
                }
                RaisePropertyChanged(nameof(SelectedKind));
                // Each Is* flag is derived from SelectedKind, so all six are raised here for the
                // view to show or hide protocol-specific fields.
                RaisePropertyChanged(nameof(IsIGuard));
                RaisePropertyChanged(nameof(IsSurgard));
                RaisePropertyChanged(nameof(IsTCPServer));
                RaisePropertyChanged(nameof(IsTCPClient));
                RaisePropertyChanged(nameof(IsComPort));
                RaisePropertyChanged(nameof(IsCOMClient));
            }
        }

        public bool IsIGuard => SelectedKind?.Protocol == ProtocolTypes.IGuard;
        public bool IsSurgard => SelectedKind?.Protocol == ProtocolTypes.Surgard;
        public bool IsTCPServer => SelectedKind?.Connection == ConnectionTypes.TCPServer;
        public bool IsTCPClient => SelectedKind?.Connection == ConnectionTypes.TCPClient;
        /// <summary>
        /// COM settings apply to both serial kinds, the CSD receiver and the COM client, so
        /// IsComPort is true for either.
        /// </summary>
        public bool IsComPort => SelectedKind?.Connection == ConnectionTypes.CSDReceiver || IsCOMClient;
        public bool IsCOMClient => SelectedKind?.Connection == ConnectionTypes.COMClient;

        /// <summary>
        /// Настройки нового подключения
        /// </summary>
        public ConnectionInfoModel Connection { get; } = new ConnectionInfoModel
        {
            Description = "Новое подключение",
            IsUsed = true,
            COMBaudRate = 9600,
            DataBits = 8,
            StopBits = 1
        };

        /// <summary>
        /// COM-порты компьютера сервера
        /// </summary>
        public ObservableCollection<string> PortNames { get; } = new ObservableCollection<string>();

        public ReactiveCommand<object> AcceptCommand { get; }
        public ReactiveCommand<object> CancelCommand { get; }

        public AddConnectionViewModel(IServerConfigurator configProtocol, UserPermissions permissions)
        {
            ConfigProtocol = configProtocol;

            // With neither permission Kinds stays empty, SelectedKind becomes null and
            // AcceptCommand stays disabled; with both, four kinds are offered, input kinds first.
            if (permissions.AddDeleteInputConnections)
            {
                Kinds.Add(new ProtocolsViewModel(ProtocolTypes.IGuard, "i-Guard, TCP сервер", ConnectionTypes.TCPServer));
                Kinds.Add(new ProtocolsViewModel(ProtocolTypes.IGuard, "i-Guard, CSD приемник", ConnectionTypes.CSDReceiver));
            }
            if (permissions.AddDeleteOutputConnections)
            {
                Kinds.Add(new ProtocolsViewModel(ProtocolTypes.Surgard, "Surgard, TCP клиент", ConnectionTypes.TCPClient));
                Kinds.Add(new ProtocolsViewModel(ProtocolTypes.Surgard, "Surgard, COM клиент", ConnectionTypes.COMClient));
            }

            // WhenAny watches both SelectedKind and Connection.Description, so the command's
            // enabled state follows the selection and the typed description.
            AcceptCommand = ReactiveCommand.Create(this.WhenAny(t => t.SelectedKind, t => t.Connection.Description,
                                                                (k, d) => k.Value != null && !string.IsNullOrWhiteSpace(d.Value)));
            AcceptCommand.Subscribe(_ => Accept());

            CancelCommand = ReactiveCommand.Create();
            CancelCommand.Subscribe(_ =>
            {
                DialogResult = false;
                ClosingRequest(this, EventArgs.Empty);
            });

            // Assigned through the property, not the field, so the first kind's protocol and type
            // are copied into Connection and the Is* flags are raised.
            SelectedKind = Kinds.Count > 0 ? Kinds[0] : null;
        }

        private void Accept()
        {
            // A failed add keeps the dialog open and leaves DialogResult unchanged; an error box
            // appears only when the configurator returned error text.
            if (!ConfigProtocol.ConnectionAdded(Connection, out var error))
            {
                if (!string.IsNullOrEmpty(error))
                    MessageBox.Show(error, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            DialogResult = true;
            ClosingRequest(this, EventArgs.Empty);
        }

        /// <summary>
        /// Загружает список COM-портов сервера (при раскрытии списка)
        /// </summary>
        public void LoadPortNames()
        {
            ChangeConnectionViewModel.LoadPortNames(ConfigProtocol, Connection, PortNames);
        }
    }
}

/*
 * Runs the login dialog: the constructor loads servers from the application's config section,
 * decrypts any saved passwords, selects the first default entry and starts a timer that polls
 * every server. ChangeServersCommand opens ServerConnectionsViewModel and, when accepted, swaps in
 * its list and rewrites the section; AcceptCommand stores the selected server's login and password
 * and marks it default before the dialog closes. Passwords are kept as Base64 of AES-CBC output
 * whose key and IV both come from the server's IP and port, derived the same way when reading and
 * writing.
 */
using Extensions;
using Extensions.Templates;
using IxriRo.Domain;
using IxriRo.Domain.ConfigSections;
using IxriRo.Model;
using IxriRo.Protocols.ServerConfigurator;
using IxriRo.TCP.Client;
using IxriRo.View.Auth;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace IxriRo.ViewModel.Auth
{
    public class AuthViewModel : PropertyChangedBase, IClosableViewModel
    {
        #region PublicProperties

        /// <summary>
        /// Set only from inside: true by AcceptCommand, false by CancelCommand, each time just
        /// before ClosingRequest fires so the window can read it while closing.
        /// </summary>
        private bool? _dialogResult;
        public bool? DialogResult
        {
            get => _dialogResult;
            private set
            {
                if (_dialogResult != value)
                {
                    _dialogResult = value;
                    RaisePropertyChanged("DialogResult");
                }
            }
        }
        
        /// <summary>
        /// Starts with an empty handler, so OnClosingRequest can invoke it with no subscribers and
        /// no null check.
        /// </summary>
        public event EventHandler ClosingRequest = delegate { };

        public ReactiveUI.ReactiveCommand<object> AcceptCommand { get; }
        public ReactiveUI.ReactiveCommand<object> CancelCommand { get; }
        public ReactiveUI.ReactiveCommand<object> ChangeServersCommand { get; }

        #region ServerConnectionProperties

        private ObservableCollection<ServerConnection> _serversList;
        public ObservableCollection<ServerConnection> ServersList
        {
            get => _serversList;
            set
            {
                if (_serversList != value)
                {
                    _serversList = value;
                    RaisePropertyChanged("ServersList");
                }
            }
        }

        private ServerConnection _selectedServer;
        public ServerConnection SelectedServer
        {
            get => _selectedServer;
            set
            {
                if (_selectedServer != value)
                {
                    _selectedServer = value;
                    RaisePropertyChanged("SelectedServer");
                }
            }
        }
        #endregion

        #endregion PublicProperties

        private Configuration Config { get; }
        private ServerConnectionsSection ServerConfigSection { get; }

        /// <summary>
        /// Created by StartCheckServersStatus and disposed by StopCheckServersStatus; its callbacks
        /// run on thread-pool threads.
        /// </summary>
        private Timer CheckServersStatusTimer { get; set; }

        private Dispatcher MainDispatcher { get; }

        public AuthViewModel()
        {
            MainDispatcher = Dispatcher.CurrentDispatcher;

            ServersList = new ObservableCollection<ServerConnection>();

            Config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            ServerConfigSection = Config.GetSection(ServerConnectionsSection.SectionName) as ServerConnectionsSection;

            // One cipher object is reused for every entry; Key and IV are reassigned per server
            // below before each decryptor is created.
            RijndaelManaged rm = new RijndaelManaged
            {
                Padding = PaddingMode.ISO10126,
                Mode = CipherMode.CBC,
                KeySize = 256,
                BlockSize = 128
            };

            if (ServerConfigSection != null)
            {
                for (int i = 0; i < ServerConfigSection.ServerConnectionsItems.Count; i++)
                {
                    ServerConnectionElement element = ServerConfigSection.ServerConnectionsItems[i];
                    ServerConnection server = new ServerConnection
                    {
                        IP = IPAddress.Parse(element.IP),
                        Port = element.Port,
                        Login = element.Login,
                        Description = element.Description,
                        CipheredPassword = element.Password,
                        SavePassword = element.SavedPassword,
                        IsDefault = element.IsDefault
                    };

                    //Расшифровка пароля
                    string aesKey = $"{server.IP}:{server.Port}";
                    rm.IV = rm.Key = Encoding.Default.GetBytes(aesKey + aesKey).ToList().GetRange(0, 16).ToArray();
                    if (server.SavePassword)
                    {
                        byte[] cipheredBytes = Convert.FromBase64String(server.CipheredPassword);
                        byte[] decipheredBytes = rm.CreateDecryptor().TransformFinalBlock(cipheredBytes, 0, cipheredBytes.Length);
                        // Each decrypted character is appended to the SecureString one at a time;
                        // the cipher text stays in CipheredPassword.
                        Array.ForEach(Encoding.Default.GetString(decipheredBytes).ToCharArray(), server.Password.AppendChar);
                    }
                    ServersList.Add(server);
                    if (server.IsDefault)
                    {
                        // The first default met in config order becomes the selection.
                        if (SelectedServer == null)
                        {
                            SelectedServer = server;
                        }
                        else //если это дефалтный сервер, и он не первый, то убираем признак дефалтности
                        {
                            // Only the stored element is changed, and the file is saved at once;
                            // the server object just added still has IsDefault set.
                            element.IsDefault = false;
                            Config.Save(ConfigurationSaveMode.Minimal);
                        }
                    }
                }
            }
            else
            {
                // With no section present, an empty one is created and written, so SaveServers and
                // SaveCurrent later find a section to fill.
                ServerConfigSection = new ServerConnectionsSection();
                Config.Sections.Add(ServerConnectionsSection.SectionName, ServerConfigSection);
                Config.Save();
            }
            // Polling starts before the commands exist and keeps running until
            // StopCheckServersStatus is called.
            StartCheckServersStatus();

            ChangeServersCommand = ReactiveUI.ReactiveCommand.Create();
            ChangeServersCommand.Subscribe(_ =>
            {
                ServerConnectionsViewModel serversVM = new ServerConnectionsViewModel(ServersList);
                ServerConnectionsWindow serversView = new ServerConnectionsWindow(serversVM);

                if (serversView.ShowDialog() == true)
                {
                    // The old collection is emptied and then replaced by the dialog's collection;
                    // the assignment raises a ServersList change so bindings switch to it.
                    ServersList.Clear();
                    ServersList = serversVM.Servers;
                    // The whole config section is rewritten from the new list before a default is
                    // chosen; if no entry has IsDefault set, the selection becomes null and
                    // AcceptCommand is disabled.
                    SaveServers();
                    SelectedServer = ServersList.FirstOrDefault(s => s.IsDefault);
                }
            });
            // Accept is enabled only while a server is selected and its Login is not blank;
            // WhenAny follows Login on the current selection, so editing it re-evaluates the
            // condition.
            var canAccept = this.WhenAny(
                t => t.SelectedServer,
                t => t.SelectedServer.Login,
                (s, login) => s.Value != null && !string.IsNullOrWhiteSpace(login.Value));

            AcceptCommand = ReactiveUI.ReactiveCommand.Create(canAccept);
            AcceptCommand.Subscribe(_ =>
            {
                // Saving runs before DialogResult and the close request, so the config already
                // holds the chosen login when the window closes.
                SaveCurrent();
                DialogResult = true;
                OnClosingRequest();
            });

            CancelCommand = ReactiveUI.ReactiveCommand.Create();
            CancelCommand.Subscribe(_ =>
            {
                DialogResult = false;
                OnClosingRequest();
            });
        }

        public void StartCheckServersStatus()
        {
            // First check after 10 ms, then every 5000 ms; each tick starts a fresh round whether
            // or not earlier tasks have finished.
            CheckServersStatusTimer = new Timer(CheckServersStatusTimer_Callback, null, 10, 5000);
        }

        public void StopCheckServersStatus()
        {
            CheckServersStatusTimer?.Dispose();
        }

        private void CheckServersStatusTimer_Callback(object state)
        {
            // The try covers only scheduling the tasks; exceptions raised inside a task stay with
            // that task.
            try
            {
                for (int i = 0; i < ServersList.Count; i++)
                {
                    // One task per server; the server is passed as task state rather than read
                    // from the loop index inside the task, so each task works on its own entry.
                    Task.Factory.StartNew(s =>
                    {
                        ServerConnection server = s as ServerConnection;

                        TCPClient client = new TCPClient(server.IP.ToString(), server.Port);
                        try
                        {
                            // A failed Start only clears IsAvailable; GetServerInfo is still
                            // called with the same client and decides the final flags.
                            client.Start();
                        }
                        catch (Exception)
                        {
                            server.IsAvailable = false;
                        }

                        if (!ServerConfiguratorV1.GetServerInfo(client, server))
                        {
                            server.IsAvailable = false;
                            server.DbConnected = false;
                        }

                    }, ServersList[i]);
                }
            }
            catch (Exception)
            {
            }
        }

        #region SecureStringHelpers

        /// <summary>
        /// Copies the SecureString into an unmanaged Unicode buffer, builds a managed string from
        /// it, and zeroes and frees the buffer in finally even when conversion fails.
        /// </summary>
        string SecureStringToString(System.Security.SecureString value)
        {
            IntPtr valuePtr = IntPtr.Zero;
            try
            {
                valuePtr = Marshal.SecureStringToGlobalAllocUnicode(value);
                return Marshal.PtrToStringUni(valuePtr);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(valuePtr);
            }
        }

        #endregion

        /// <summary>
        /// Rebuilds the whole config section from ServersList in list order. Entries that save a
        /// password are re-encrypted with the same IP:port key the constructor uses; others are
        /// written with the CipheredPassword they already hold.
        /// </summary>
        private void SaveServers()
        {
            RijndaelManaged rm = new RijndaelManaged
            {
                Padding = PaddingMode.ISO10126,
                Mode = CipherMode.CBC,
                KeySize = 256,
                BlockSize = 128
            };

            ServerConfigSection.ServerConnectionsItems.Clear();
            for (int i = 0; i < ServersList.Count; i++)
            {
                ServerConnection server = ServersList[i];

                if (server.SavePassword)
                {
                    //Шифруем пароль
                    string aesKey = $"{server.IP}:{server.Port}";
                    rm.IV = rm.Key = Encoding.Default.GetBytes(aesKey + aesKey).ToList().GetRange(0, 16).ToArray();
                    server.CipheredPassword =
                        Convert.ToBase64String(rm.CreateEncryptor().TransformFinalBlock(Encoding.Default.GetBytes(SecureStringToString(server.Password)), 0, server.Password.Length));
                }

                ServerConfigSection.ServerConnectionsItems.Add(server.IP.ToString(), server.Port, server.Description, server.Login, server.CipheredPassword, server.SavePassword, server.IsDefault);
            }

            Config.Save(ConfigurationSaveMode.Full);
        }

        /// <summary>
        /// Updates only the selected server's element, looked up by IP and port: it sets the login,
        /// stores a freshly encrypted password if requested, and marks the element default. Other
        /// elements keep their IsDefault; on the next load the constructor keeps the first default
        /// in config order and clears the rest.
        /// </summary>
        private void SaveCurrent()
        {
            RijndaelManaged rm = new RijndaelManaged()
            {
                Padding = PaddingMode.ISO10126,
                Mode = CipherMode.CBC,
                KeySize = 256,
                BlockSize = 128
            };
            ServerConnectionElement serverElement = ServerConfigSection.ServerConnectionsItems.Get(SelectedServer.IP.ToString(), SelectedServer.Port);
            serverElement.Login = SelectedServer.Login;
            if (SelectedServer.SavePassword)
            {
                serverElement.SavedPassword = true;
                //Шифруем пароль
                string aesKey = $"{SelectedServer.IP}:{SelectedServer.Port}";
                rm.IV = rm.Key = Encoding.Default.GetBytes(aesKey + aesKey).ToList().GetRange(0, 16).ToArray();
                byte[] bytes = Encoding.Default.GetBytes(SecureStringToString(SelectedServer.Password));
                // The new cipher text is kept on the server object too, so it matches what is
                // written to the element.
                SelectedServer.CipheredPassword = Convert.ToBase64String(rm.CreateEncryptor().TransformFinalBlock(bytes, 0, bytes.Length));
                serverElement.Password = SelectedServer.CipheredPassword;
            }

            serverElement.IsDefault = true;

            Config.Save(ConfigurationSaveMode.Full);
        }

        private void OnClosingRequest()
        {
            ClosingRequest(this, EventArgs.Empty);
        }
    }
}

/*
 * Backs the server list editor: it works on a new collection built from GetCopy of each caller
 * entry, lets the user add, delete and test entries, and closes with DialogResult true or false.
 * AuthViewModel reads Servers only after a true result.
 */
using Extensions.Templates;
using IxriRo.Domain;
using IxriRo.Model;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using IxriRo.TCP.Client;
using IxriRo.Protocols.ServerConfigurator;
using System.Windows;
using System.Net;

namespace IxriRo.ViewModel.Auth
{
    public class ServerConnectionsViewModel : PropertyChangedBase, IClosableViewModel
    {
        #region PublicProperties

        /// <summary>
        /// Private setter: only Accept and Cancel set it, each right before ClosingRequest fires.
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
        public ObservableCollection<ServerConnection> Servers { get; }

        private ServerConnection _selectedServer;
        public ServerConnection SelectedServer
        {
            get { return _selectedServer; }
            set
            {
                if (_selectedServer != value)
                {
                    _selectedServer = value;
                    RaisePropertyChanged("SelectedServer");
                }
            }
        }

        public ReactiveUI.ReactiveCommand<object> DeleteServerCommand { get; }
        public ReactiveUI.ReactiveCommand<object> AddServerCommand { get; }
        public ReactiveUI.ReactiveCommand<object> AcceptCommand { get; }
        public ReactiveUI.ReactiveCommand<object> CancelCommand { get; }
        public ReactiveUI.ReactiveCommand<object> TestConnection { get; }

        public event EventHandler ClosingRequest = delegate { };

        #endregion PublicProperties




        public ServerConnectionsViewModel(ICollection<ServerConnection> servers)
        {
            // Adding or removing entries in this new collection never changes the caller's
            // collection; with an empty input nothing is selected.
            Servers = new ObservableCollection<ServerConnection>(servers.Select(s => s.GetCopy()));
            if (Servers.Count > 0)
                SelectedServer = Servers[0];

            // Delete and TestConnection are enabled only while something is selected.
            DeleteServerCommand = ReactiveUI.ReactiveCommand.Create(
                this.WhenAnyValue(t => t.SelectedServer)
                .Select(it => it != null));
            DeleteServerCommand.Subscribe(_ =>
            {
                // The index is taken before removal so a neighbour can be picked: with three
                // entries, deleting index 2 selects Math.Min(2, 1) = 1, the new last; deleting
                // index 0 selects the entry that moved into 0; deleting the only entry leaves
                // null.
                int index = Servers.IndexOf(SelectedServer);
                Servers.Remove(SelectedServer);
                SelectedServer = Servers.Count > 0 ? Servers[Math.Min(index, Servers.Count - 1)] : null;
            });

            AddServerCommand = ReactiveUI.ReactiveCommand.Create();
            AddServerCommand.Subscribe(_ =>
            {
                // New entries start at loopback on port 6565 and are selected right away so they
                // can be edited.
                Servers.Add(new ServerConnection
                {
                    IP = IPAddress.Parse("127.0.0.1"),
                    Port = 6565,
                    Description = "Сервер"
                });
                SelectedServer = Servers[Servers.Count - 1];
            });

            AcceptCommand = ReactiveUI.ReactiveCommand.Create();
            AcceptCommand.Subscribe(_ =>
            {
                DialogResult = true;
                OnClosingRequest();
            });

            CancelCommand = ReactiveUI.ReactiveCommand.Create();
            CancelCommand.Subscribe(_ =>
            {
                DialogResult = false;
                OnClosingRequest();
            });

            TestConnection = ReactiveUI.ReactiveCommand.Create(
                this.WhenAnyValue(t => t.SelectedServer)
                .Select(it => it != null));
            TestConnection.Subscribe(_ =>
            {
                try
                {
                    TCPClient client = new TCPClient(SelectedServer.IP.ToString(), SelectedServer.Port);
                    // Both flags are cleared before connecting, so values from an earlier check
                    // don't survive a failed attempt.
                    SelectedServer.IsAvailable = false;
                    SelectedServer.DbConnected = false;
                    // If Start throws, the catch below shows the same failure message as a false
                    // GetServerInfo.
                    client.Start();

                    if (ServerConfiguratorV1.GetServerInfo(client, SelectedServer))
                    {
                        // A true result with DbConnected false still counts as connected, but the
                        // message tells the user the server has no database link.
                        if (SelectedServer.DbConnected)
                            MessageBox.Show($"Соединение с сервером успешно установлено. Версия сервера {SelectedServer.Version.ToString()}", "Успешно", MessageBoxButton.OK, MessageBoxImage.Information);
                        else
                            MessageBox.Show($"Соединение с сервером успешно установлено, но сервер не подключен к БД. Проверьте настройки сервера и/или попробуйте перезапустить сервер", "Успешно", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                        MessageBox.Show("Соединение не установлено", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    client.Stop();
                }
                catch (Exception)
                {
                    MessageBox.Show("Соединение не установлено", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });
        }

        private void OnClosingRequest()
        {
            ClosingRequest(this, EventArgs.Empty);
        }
    }
}

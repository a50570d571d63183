using System.Collections.ObjectModel;
using System.Windows;
using Extensions.Templates;
using IxriRo.Domain;
using IxriRo.Model;
using IxriRo.Protocols.ServerConfigurator;

namespace IxriRo.ViewModel.Connections
{
    /// <summary>
    /// Изменение подключения (i-Guard или Surgard): правится копия настроек, AcceptCommand
    /// отправляет ее серверу, а список подключений меняется по сообщению сервера.
    /// </summary>
    public class ChangeConnectionViewModel : PropertyChangedBase, IViewModel
    {
        private IServerConfigurator ConfigProtocol { get; }

        /// <summary>
        /// Копия настроек подключения
        /// </summary>
        public ConnectionInfoModel Connection { get; }

        /// <summary>
        /// COM-порты компьютера сервера
        /// </summary>
        public ObservableCollection<string> PortNames { get; } = new ObservableCollection<string>();

        public bool AcceptEnable => !string.IsNullOrWhiteSpace(Connection.Description);

        public ChangeConnectionViewModel(IServerConfigurator configProtocol, ConnectionInfoModel connection)
        {
            ConfigProtocol = configProtocol;
            Connection = connection.MemberwiseClone();
            // Копия разделяет подписку оригинала, поэтому AcceptEnable следует за копией отдельно
            Connection.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(ConnectionInfoModel.Description))
                    RaisePropertyChanged(nameof(AcceptEnable));
            };
            if (!string.IsNullOrEmpty(Connection.ComPort))
                PortNames.Add(Connection.ComPort);
        }

        public void AcceptCommand()
        {
            if (!ConfigProtocol.ConnectionChanged(Connection, out var error) && !string.IsNullOrEmpty(error))
                MessageBox.Show(error, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Загружает список COM-портов сервера
        /// </summary>
        public void LoadPortNames()
        {
            LoadPortNames(ConfigProtocol, Connection, PortNames);
        }

        /// <summary>
        /// Заполняет список COM-портами сервера, сохраняя выбранный порт подключения
        /// </summary>
        internal static void LoadPortNames(IServerConfigurator configProtocol, ConnectionInfoModel connection, ObservableCollection<string> portNames)
        {
            var info = configProtocol.GetServerInfo(out var error);
            if (info == null)
            {
                if (!string.IsNullOrEmpty(error))
                    MessageBox.Show(error, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var current = connection.ComPort;
            portNames.Clear();
            foreach (var port in info.COMPorts ?? new string[0])
                portNames.Add(port);
            if (!string.IsNullOrEmpty(current) && !portNames.Contains(current))
                portNames.Add(current);
            // Очистка списка сбросила выбранный порт через привязку ComboBox.SelectedItem
            connection.ComPort = current;
        }
    }
}

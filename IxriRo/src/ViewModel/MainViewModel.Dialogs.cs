/*
 * Builds the main window's dialog and action commands. It runs once, from the constructor, after
 * View and App are set. Each command's availability comes from the user's permissions, and for the
 * change, delete, start and stop commands also from the current selection. Every server operation
 * returns success and fills an error text that ShowError displays. The alarm-colors dialog edits
 * its own rows, and ApplyAlarmsColors then compares them with App.AlarmsColors to send deletions,
 * additions and changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;
using IxriRo.Model;
using IxriRo.View.Alarms;
using IxriRo.View.Connections;
using IxriRo.View.Objects;
using IxriRo.View.Transmitters;
using IxriRo.View.Users;
using IxriRo.ViewModel.Alarms;
using IxriRo.ViewModel.Connections;
using IxriRo.ViewModel.Objects;
using IxriRo.ViewModel.Transmitters;
using IxriRo.ViewModel.Users;
using ReactiveUI;
using TordeMex;

namespace IxriRo.ViewModel
{
    /// <summary>
    /// Команды главного окна, открывающие диалоги (передатчики, объекты, подключения, цвета тревог,
    /// архив, пользователи), и удаление/запуск/остановка. Доступность следует правам пользователя;
    /// изменения уходят через IServerConfigurator, текст ошибки сервера показывается.
    /// </summary>
    public partial class MainViewModel
    {
        public ReactiveCommand<object> AddTransmitterCommand { get; private set; }
        public ReactiveCommand<object> ChangeTransmitterCommand { get; private set; }
        public ReactiveCommand<object> DeleteTransmitterCommand { get; private set; }

        public ReactiveCommand<object> AddObjectCommand { get; private set; }
        public ReactiveCommand<object> ChangeObjectCommand { get; private set; }
        public ReactiveCommand<object> DeleteObjectCommand { get; private set; }

        public ReactiveCommand<object> AddConnectionCommand { get; private set; }
        public ReactiveCommand<object> ChangeConnectionCommand { get; private set; }
        public ReactiveCommand<object> DeleteConnectionCommand { get; private set; }
        public ReactiveCommand<object> StartConnectionCommand { get; private set; }
        public ReactiveCommand<object> StopConnectionCommand { get; private set; }

        public ReactiveCommand<object> AlarmsColorsCommand { get; private set; }
        public ReactiveCommand<object> AlarmsArchiveCommand { get; private set; }
        public ReactiveCommand<object> UsersCommand { get; private set; }

        private void CreateDialogCommands()
        {
            // Permissions are read through this one object. In the Observable.Return commands a
            // permission is read once, here, so those commands stay enabled or disabled for the
            // view model's life. The selection-based commands read p again each time the selection
            // changes.
            var p = UserPermissions;

            #region Передатчики
            AddTransmitterCommand = ReactiveCommand.Create(Observable.Return(p.AddDeleteTransmitters));
            AddTransmitterCommand.Subscribe(_ =>
                new AddTransmitterWindow(new AddTransmitterViewModel(ConfigProtocol, App.Transmitters)) { Owner = View }.ShowDialog());

            // Enabled only when a transmitter is selected and the user may change transmitters.
            ChangeTransmitterCommand = ReactiveCommand.Create(this.WhenAnyValue(t => t.SelectedTransmitter).Select(t => t != null && p.ChangeTransmitters));
            ChangeTransmitterCommand.Subscribe(_ =>
                new ChangeTransmitterWindow(new ChangeTransmitterViewModel(ConfigProtocol, SelectedTransmitter)) { Owner = View }.ShowDialog());

            DeleteTransmitterCommand = ReactiveCommand.Create(this.WhenAnyValue(t => t.SelectedTransmitter).Select(t => t != null && p.AddDeleteTransmitters));
            DeleteTransmitterCommand.Subscribe(_ =>
            {
                // The selection is read once so the confirmation text and the deletion refer to
                // the same transmitter.
                var transmitter = SelectedTransmitter;
                // Only a Yes answer sends the deletion; the result is applied when the server
                // later updates the app's collections.
                if (Confirm($"Удалить передатчик {transmitter.ID} и его объекты?"))
                    ShowError(ConfigProtocol.TransmitterDeleted(transmitter, out var error), error);
            });
            #endregion

            #region Объекты
            AddObjectCommand = ReactiveCommand.Create(Observable.Return(p.AddDeleteObjects));
            // Passing null instead of SelectedObject is what separates adding from changing in
            // ShowObjectWindow.
            AddObjectCommand.Subscribe(_ => ShowObjectWindow(null));

            ChangeObjectCommand = ReactiveCommand.Create(this.WhenAnyValue(t => t.SelectedObject).Select(o => o != null && p.ChangeObjects));
            ChangeObjectCommand.Subscribe(_ => ShowObjectWindow(SelectedObject));

            DeleteObjectCommand = ReactiveCommand.Create(this.WhenAnyValue(t => t.SelectedObject).Select(o => o != null && p.AddDeleteObjects));
            DeleteObjectCommand.Subscribe(_ =>
            {
                var obj = SelectedObject;
                if (Confirm($"Удалить объект {obj.Number}?"))
                    ShowError(ConfigProtocol.ObjectDeleted(obj, out var error), error);
            });
            #endregion

            #region Подключения
            // Enabled if the user may add either direction. The permissions are passed on to the
            // dialog.
            AddConnectionCommand = ReactiveCommand.Create(Observable.Return(p.AddDeleteInputConnections || p.AddDeleteOutputConnections));
            AddConnectionCommand.Subscribe(_ =>
                new AddConnectionWindow(new AddConnectionViewModel(ConfigProtocol, p)) { Owner = View }.ShowDialog());

            // A Macroscop connection is changed in the Macroscop tab
            ChangeConnectionCommand = ReactiveCommand.Create(this.WhenAnyValue(t => t.SelectedConnection)
                .Select(c => c != null && c.ProtocolType != ProtocolTypes.Macroscop && (c.IsInputConnection ? p.ChangeInputConnections : p.ChangeOutputConnections)));
            // The window is chosen by protocol. Macroscop is already excluded by the command's
            // condition, and IGuard and Surgard each have their own window.
            ChangeConnectionCommand.Subscribe(_ =>
            {
                var vm = new ChangeConnectionViewModel(ConfigProtocol, SelectedConnection);
                if (SelectedConnection.ProtocolType == ProtocolTypes.IGuard)
                    new ChangeIGuardConnectionWindow(vm) { Owner = View }.ShowDialog();
                else if (SelectedConnection.ProtocolType == ProtocolTypes.Surgard)
                    new ChangeSurgardConnectionWindow(vm) { Owner = View }.ShowDialog();
            });

            // Unlike changing, deleting is allowed for any protocol, Macroscop included, within
            // the direction's permission.
            DeleteConnectionCommand = ReactiveCommand.Create(this.WhenAnyValue(t => t.SelectedConnection)
                .Select(c => c != null && (c.IsInputConnection ? p.AddDeleteInputConnections : p.AddDeleteOutputConnections)));
            DeleteConnectionCommand.Subscribe(_ =>
            {
                var connection = SelectedConnection;
                if (Confirm($"Удалить подключение \"{connection.Description}\"?"))
                    ShowError(ConfigProtocol.ConnectionDeleted(connection, out var error), error);
            });

            // Состояние запуска меняется по сообщению сервера об изменении подключения
            StartConnectionCommand = ReactiveCommand.Create(this.WhenAnyValue(t => t.SelectedConnection)
                .Select(c => c != null && (c.IsInputConnection ? p.StartStopInputConnections : p.StartStopOutputConnections)));
            // Start and stop share the same enabling condition and do not check whether the
            // connection is already running.
            StartConnectionCommand.Subscribe(_ => ShowError(ConfigProtocol.ConnectionStarting(SelectedConnection, out var error), error));

            StopConnectionCommand = ReactiveCommand.Create(this.WhenAnyValue(t => t.SelectedConnection)
                .Select(c => c != null && (c.IsInputConnection ? p.StartStopInputConnections : p.StartStopOutputConnections)));
            StopConnectionCommand.Subscribe(_ => ShowError(ConfigProtocol.ConnectionStopping(SelectedConnection, out var error), error));
            #endregion

            #region Цвета тревог, архив, пользователи
            AlarmsColorsCommand = ReactiveCommand.Create(Observable.Return(p.VisibleAlarmsColorsConfig));
            AlarmsColorsCommand.Subscribe(_ =>
            {
                var vm = new AlarmsColorsConfigurationViewModel(App.AlarmsColors, App.AlarmsGroups, p);
                // ShowDialog returns bool?, so only an explicit true counts. Edits are sent only
                // with the change permission; otherwise the dialog's edits are dropped with vm.
                if (new AlarmsColorsConfigurationsWindow(vm) { Owner = View }.ShowDialog() == true && p.ChangeAlarmsColorsConfig)
                    ApplyAlarmsColors(vm);
            });

            // The archive follows the objects visibility permission, not a permission of its own.
            AlarmsArchiveCommand = ReactiveCommand.Create(Observable.Return(p.VisibleObjects));
            AlarmsArchiveCommand.Subscribe(_ =>
                new AlarmsArchiveWindow(new AlarmsArchiveViewModel(App.Objects, App.AlarmsColors, ConfigProtocol)) { Owner = View }.ShowDialog());

            UsersCommand = ReactiveCommand.Create(Observable.Return(p.VisibleUsersConfig));
            UsersCommand.Subscribe(_ =>
            {
                // The view model is created before any window, so a failed user-list load can be
                // detected through DialogResult.
                var vm = new UsersConfigViewModel(ConfigProtocol, p);
                // DialogResult = false: список пользователей не загружен, ошибка уже показана
                if (vm.DialogResult != false)
                    new UsersConfigWindow(vm) { Owner = View }.ShowDialog();
            });
            #endregion
        }

        /// <summary>
        /// ObjectViewModel is disposed when the modal window closes, whatever the dialog's result.
        /// </summary>
        private void ShowObjectWindow(ObjectModel source)
        {
            using (var vm = new ObjectViewModel(App, source))
                new ChangeObjectWindow(vm) { Owner = View }.ShowDialog();
        }

        /// <summary>
        /// Отправляет серверу удаленные, новые и измененные в диалоге описания тревог
        /// </summary>
        private void ApplyAlarmsColors(AlarmsColorsConfigurationViewModel vm)
        {
            var errors = new List<string>();
            string error;
            // An application color counts as removed when no dialog row's AlarmColor matches it by
            // !=. ToList fixes the set before deletions are sent. A failed deletion is recorded
            // and the loop goes on.
            foreach (var removed in App.AlarmsColors.Where(ac => vm.AlarmsColors.All(row => row.AlarmColor != ac)).ToList())
                if (!ConfigProtocol.AlarmColorDeleted(removed, out error))
                    errors.Add(error);
            foreach (var row in vm.AlarmsColors)
            {
                if (row.IsNew)
                {
                    // Save runs before sending, so the row's AlarmColor carries the edited values.
                    row.Save();
                    if (!ConfigProtocol.AlarmColorAdded(row.AlarmColor, out error))
                        errors.Add(error);
                }
                else if (row.Changed)
                {
                    // The old protocol, code and attribute are read before Save, so they keep the
                    // pre-edit values even if Save updates that same object; they are sent
                    // alongside the saved color.
                    var old = row.AlarmColor;
                    ProtocolTypes oldProtocol = old.Protocol;
                    uint oldCode = old.Code, oldAttribute = old.Attribute;
                    row.Save();
                    if (!ConfigProtocol.AlarmColorChanged(row.AlarmColor, oldProtocol, oldCode, oldAttribute, out error))
                        errors.Add(error);
                }
            }
            // All operations are attempted first, then the errors are shown together. Empty texts
            // are dropped, so if every failure has an empty text, nothing is shown.
            ShowError(errors.Count == 0, string.Join(Environment.NewLine, errors.Where(e => !string.IsNullOrEmpty(e))));
        }

        /// <summary>
        /// True only for Yes; the box is owned by the main window and blocks it until answered.
        /// </summary>
        private bool Confirm(string question) =>
            MessageBox.Show(View, question, "Подтверждение", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

        /// <summary>
        /// Показывает текст ошибки сервера (пустой текст - соединение уже закрыто, об этом сообщает App)
        /// </summary>
        private void ShowError(bool ok, string error)
        {
            // On success, or on a failure with an empty text, nothing is shown.
            if (!ok && !string.IsNullOrEmpty(error))
                MessageBox.Show(View, error, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}

/*
 * Drives the user-administration window over an IServerConfigurator. The constructor asks the
 * server for the user list, and the callback fills Users through the constructing thread's
 * dispatcher; the constructor then wires four commands. Add, change-password and delete each
 * disable the view, call the server, report failure in a message box and re-enable the view, and
 * they update Users or the selection only after a successful call. Save sends the selected user's
 * permissions when that entry's Changed flag is set. If the load request is refused, the
 * constructor reports it, sets DialogResult to false and returns before creating any command.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Threading;
using Extensions.Templates;
using IxriRo.Domain;
using IxriRo.Model;
using IxriRo.Protocols.ServerConfigurator;
using IxriRo.View.Users;
using TordeMex.Domain;
using ReactiveUI;

namespace IxriRo.ViewModel.Users
{
    public class UsersConfigViewModel : PropertyChangedBase, IClosableViewModel
    {
        public event EventHandler ClosingRequest;

        /// <summary>
        /// Assigned only in the constructor, on the failed-load path; otherwise it stays null.
        /// </summary>
        public bool? DialogResult { get; }

        /// <summary>
        /// False until the load request is accepted, then cleared for the length of each command's
        /// dialog or server call.
        /// </summary>
        private bool viewEnable = false;
        public bool ViewEnable
        {
            get
            {
                return viewEnable;
            }
            private set
            {
                if (viewEnable != value)
                {
                    viewEnable = value;
                    RaisePropertyChanged("ViewEnable");
                }
            }
        }

        public ObservableCollection<UserInfoViewModel> Users { get; }

        UserInfoViewModel selectedUser;

        public UserInfoViewModel SelectedUser
        {
            get
            {
                return selectedUser;
            }
            set
            {
                if (selectedUser != value)
                {
                    selectedUser = value;
                    RaisePropertyChanged("SelectedUser");
                }
            }
        }

        /// <summary>
        /// True from the moment the load request is accepted until the callback has queued all user
        /// entries.
        /// </summary>
        bool usersListWaiting = false;

        public bool UsersListWaiting
        {
            get
            {
                return usersListWaiting;
            }
            set
            {
                if (usersListWaiting != value)
                {
                    usersListWaiting = value;
                    RaisePropertyChanged("UsersListWaiting");
                }
            }
        }

        public UsersConfigViewModel(IServerConfigurator serv, UserPermissions userPermissions)
        {            
            UserPermissions = userPermissions;

            ConfigProtocol = serv;

            // Captured here so LoadUsersInfoCallback can push Users.Add onto this thread's
            // dispatcher, whichever thread invokes the callback.
            MainDispatcher = Dispatcher.CurrentDispatcher;

            this.Users = new ObservableCollection<UserInfoViewModel>();

            string loadMsg = string.Empty;

            // LoadUsersInfo returns false with a message when the request cannot be made; the user
            // list itself is delivered through LoadUsersInfoCallback.
            if (!ConfigProtocol.LoadUsersInfo(LoadUsersInfoCallback, out loadMsg))
            {
                MessageBox.Show(string.Format("Ошибка при загрузке данных. {0}", loadMsg), "Error", MessageBoxButton.OK, MessageBoxImage.Error);

                DialogResult = false;
                OnClosingRequest();

                return;
            }

            UsersListWaiting = true;
            ViewEnable = true;            

            // Enabled only while a user is selected; DeleteUserCommand uses the same condition.
            ChangeUserPasswordCommand = ReactiveCommand.Create(this.WhenAny(
                t => t.SelectedUser,
                u => u.Value != null));

            ChangeUserPasswordCommand.Subscribe(_ =>
            {
                ViewEnable = false;
                
                ChangePwdViewModel vm = new ChangePwdViewModel();

                // ShowDialog blocks until the dialog closes; the password is sent only when it
                // returns true, and only FirstPwd is passed because Accept has already checked
                // that both entries match.
                bool? dialogResult = new ChangePwdWindow(vm) { Owner = Application.Current.MainWindow }.ShowDialog();

                if (dialogResult == true)
                {
                    string msg = "";
                    if (ConfigProtocol.SetUserPassword(SelectedUser.Login, vm.FirstPwd, out msg))
                    {
                        MessageBox.Show("Пароль успешно изменен", "Успешно", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show(string.Format("Ошибка при изменении пароля. {0}", msg), "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }

                ViewEnable = true;
            });

            AddUserCommand = ReactiveCommand.Create();
            AddUserCommand.Subscribe(_ =>
            {
                ViewEnable = false;

                AddUserViewModel vm = new AddUserViewModel();

                // The dialog is owned by the single window that reports IsActive, or by none when
                // no window is active.
                bool? dialogResult = new AddUserWindow(vm) { Owner = Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive) }.ShowDialog();

                if (dialogResult == true)
                {
                    string msg = "";
                    if (!ConfigProtocol.AddUser(vm.Login, vm.FirstPass, out msg))
                    {
                        MessageBox.Show(string.Format("Ошибка при добавлении пользователя. {0}", msg), "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    else
                    {
                        // Only the local list gains the entry, with default permissions, Current
                        // false and Changed false.
                        Users.Add(new UserInfoViewModel(
                            login: vm.Login,                            
                            up: new UserPermissions(),
                            current: false));
                    }
                }

                ViewEnable = true;
            });

            // Enabled when a user is selected and that user's Changed flag is true; WhenAnyValue
            // follows the SelectedUser.Changed chain, so changing the selection re-reads the flag
            // of the new entry.
            SaveCommand = ReactiveCommand.Create(
                this.WhenAnyValue(
                    t => t.SelectedUser,
                    t => t.SelectedUser.Changed).Select(p => p.Item1 != null && p.Item2));

            SaveCommand.Subscribe(_ =>
            {
                // Repeats the can-execute test when the command runs, so nothing is sent for an
                // unedited entry.
                if(!SelectedUser.Changed)
                {
                    return;
                }                                

                // Holds the entry being saved; the request and the final reselection read tmpUser,
                // not SelectedUser.
                UserInfoViewModel tmpUser = SelectedUser;
                
                ViewEnable = false;

                try
                {
                    UserInfoModel userInfo = new UserInfoModel(
                        userPermissions: tmpUser.UserPermissions,
                        userLogin: tmpUser.Login);

                    string msg = string.Empty;

                    if (!ConfigProtocol.ChangeUserInfo(userInfo, out msg))
                    {
                        MessageBox.Show(string.Format("Ошибка при изменении данных пользователя. {0}", msg), "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    }                    
                }
                catch (Exception ex)
                {
                    // Any exception from building the model or from the server call is shown in
                    // full here, and finally re-enables the view on every path.
                    MessageBox.Show(string.Format("{0}", ex), "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {                    
                    ViewEnable = true;
                }

                // Restores the saved entry as the selection; the setter raises a change only if
                // SelectedUser differs from tmpUser at this point.
                SelectedUser = tmpUser;

            });

            DeleteUserCommand = ReactiveCommand.Create(this.WhenAny(
                t => t.SelectedUser,
                u => u.Value != null));

            DeleteUserCommand.Subscribe(_ =>
            {
                // Nothing happens unless the user answers Yes to the confirmation that names the
                // login.
                if (MessageBox.Show(string.Format("Вы уверены что хотите удалить пользователя с логином - '{0}'?", SelectedUser.Login),
                    "Warning", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes)
                {
                    return;
                }

                ViewEnable = false;

                string msg = "";

                if(!ConfigProtocol.DeleteUser(SelectedUser.Login, out msg))
                {
                    MessageBox.Show(string.Format("Ошибка при удалении пользователя. {0}", msg), "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    // Removing the entry and clearing SelectedUser disables DeleteUserCommand,
                    // ChangeUserPasswordCommand and SaveCommand, since all three require a
                    // selection.
                    Users.Remove(SelectedUser);
                    SelectedUser = null;
                }

                ViewEnable = true;
            });
        }

        private void LoadUsersInfoCallback(List<UserInfoModel> users)
        {
            // UsersListWaiting is cleared between StopNotifyChanged and
            // ResumeNotifyChangedAndRaise.
            StopNotifyChanged();

            // Each entry is queued with BeginInvoke, which returns without waiting, so the adds
            // run later on the captured dispatcher in list order. Current is true only for the
            // entry whose login equals AppSettings.Instance.Login. An empty list queues nothing
            // and just clears UsersListWaiting.
            users.ForEach(info => 
            {
                MainDispatcher.BeginInvoke(new Action(() =>
                {
                    Users.Add(
                        new UserInfoViewModel(
                            login: info.Login,
                            up: info.UserPermissions,
                            current: AppSettings.Instance.Login.Equals(info.Login)));
                }));
            });

            UsersListWaiting = false;

            ResumeNotifyChangedAndRaise();
        }

        
        public ReactiveCommand<object> AddUserCommand { get; }
        public ReactiveCommand<object> DeleteUserCommand { get; }
        public ReactiveCommand<object> ChangeUserPasswordCommand { get; }
        public ReactiveCommand<object> SaveCommand { get; }
        public UserPermissions UserPermissions { get; }
        private IServerConfigurator ConfigProtocol { get; }
        private Dispatcher MainDispatcher { get; }

        private void OnClosingRequest()
        {
            ClosingRequest?.Invoke(this, EventArgs.Empty);
        }
    }
}

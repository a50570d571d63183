/*
 * Backs the change-password dialog, which has no login field. Accept is enabled once both
 * SecureString entries are non-empty. The two entries are then compared character by character
 * through unmanaged BSTR copies. On a match DialogResult becomes true and ClosingRequest fires; on
 * a mismatch an error box appears and the dialog stays open. Cancel sets DialogResult to false and
 * fires ClosingRequest.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows;
using Extensions.Templates;
using IxriRo.Domain;
using ReactiveUI;


namespace IxriRo.ViewModel.Users
{
    public class ChangePwdViewModel : PropertyChangedBase, IClosableViewModel
    {
        bool? dialogResult = null;

        public bool? DialogResult
        {
            get
            {
                return dialogResult;
            }
            private set
            {
                if (dialogResult != value)
                {
                    dialogResult = value;
                    RaisePropertyChanged("DialogResult");
                }
            }
        }

        public event EventHandler ClosingRequest;

        private SecureString firstPwd;

        public SecureString FirstPwd
        {
            get
            {
                return firstPwd;
            }
            set
            {
                if (firstPwd != value)
                {
                    firstPwd = value;
                    RaisePropertyChanged("FirstPwd");
                }
            }
        }

        private SecureString secondPwd;

        public SecureString SecondPwd
        {
            get
            {
                return secondPwd;
            }
            set
            {
                if (secondPwd != value)
                {
                    secondPwd = value;
                    RaisePropertyChanged("SecondPwd");
                }
            }
        }

        public ReactiveCommand<object> AcceptCommand { get; }
        public ReactiveCommand<object> CancelCommand { get; }

        public ChangePwdViewModel()
        {
            // Empty initial values keep the Length reads in the can-execute predicate from hitting
            // null.
            FirstPwd = new SecureString();
            SecondPwd = new SecureString();

            // Re-evaluated whenever FirstPwd or SecondPwd reports a change; both must have a
            // Length above zero.
            AcceptCommand = ReactiveCommand.Create(
                this.WhenAny(
                    t => t.FirstPwd,
                    t => t.SecondPwd,                    
                    (f, s) => f.Value.Length > 0 && s.Value.Length > 0));


            AcceptCommand.Subscribe(_ =>
            {
                // Length equality is checked first; when it fails, result is false and the scan
                // below is skipped.
                bool result = FirstPwd.Length == SecondPwd.Length;

                // The copies are read as UTF-16 chars and zeroed by ZeroFreeBSTR after the scan,
                // whether or not it found a difference.
                IntPtr valuePtr1 = Marshal.SecureStringToBSTR(FirstPwd);
                IntPtr valuePtr2 = Marshal.SecureStringToBSTR(SecondPwd);

                unsafe
                {
                    char* passbuf1 = (char*)valuePtr1.ToPointer();
                    char* passbuf2 = (char*)valuePtr2.ToPointer();

                    // Example: "pass1" against "pass2" passes the length check (5 and 5) and fails
                    // at the fifth char.
                    for (int i = 0; result && i < FirstPwd.Length; i++)
                    {
                        if (*passbuf1++ != *passbuf2++)
                        {
                            result = false;
                            break;
                        }
                    }
                }

                Marshal.ZeroFreeBSTR(valuePtr1);
                Marshal.ZeroFreeBSTR(valuePtr2);

                if (!result)
                {
                    MessageBox.Show("Введенные пароли не совпадают", "Error", MessageBoxButton.OK, MessageBoxImage.Error);

                    return;
                }

                // Set before ClosingRequest so whatever handles the event reads the final result.
                DialogResult = true;

                ClosingRequest.Invoke(this, EventArgs.Empty);                
            });

            CancelCommand = ReactiveCommand.Create();
            CancelCommand.Subscribe(_ =>
            {
                DialogResult = false;

                ClosingRequest.Invoke(this, EventArgs.Empty);
            });
        }
    }
}

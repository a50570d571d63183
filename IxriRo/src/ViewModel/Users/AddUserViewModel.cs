/*
 * Backs the add-user dialog. It holds a login and two password entries, and Accept is enabled only
 * when the login has non-blank text and both SecureStrings are non-empty. On Accept the two
 * passwords are compared character by character. A match sets DialogResult to true and raises
 * ClosingRequest, while a mismatch shows an error box and leaves the dialog open. Cancel sets
 * DialogResult to false and raises ClosingRequest.
 */
using System;
using System.Reactive;
using System.Reactive.Subjects;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows;
using Extensions.Templates;
using IxriRo.Domain;
using ReactiveUI;

namespace IxriRo.ViewModel.Users
{
    public class AddUserViewModel : PropertyChangedBase, IClosableViewModel
    {
        public event EventHandler ClosingRequest;

        /// <summary>
        /// Null until Accept succeeds (true) or Cancel runs (false).
        /// </summary>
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

        private string login;
        public string Login
        {
            get
            {
                return login;
            }
            set
            {
                if (login != value)
                {
                    login = value;
                    RaisePropertyChanged("Login");
                }
            }
        }

        private SecureString firstPass;

        public SecureString FirstPass
        {
            get
            {
                return firstPass;
            }
            set
            {
                if (firstPass != value)
                {
                    firstPass = value;
                    RaisePropertyChanged("FirstPass");
                }
            }
        }

        private SecureString secondPass;

        public SecureString SecondPass
        {
            get
            {
                return secondPass;
            }
            set
            {
                if (secondPass != value)
                {
                    secondPass = value;
                    RaisePropertyChanged("SecondPass");
                }
            }
        }

        public ReactiveCommand<object> AcceptCommand { get; }
        public ReactiveCommand<object> CancelCommand { get; }

        public AddUserViewModel()
        {            
            // Starting with empty SecureStrings keeps the can-execute predicate and the comparison
            // from reading Length on null at construction.
            FirstPass = new SecureString();
            SecondPass = new SecureString();            

            // Accept is enabled only while Login has non-whitespace text and both passwords hold
            // at least one character; the predicate is re-evaluated when any of the three
            // properties reports a change.
            AcceptCommand = ReactiveCommand.Create(
                this.WhenAny(
                    t => t.Login,
                    t => t.FirstPass,
                    t => t.SecondPass,
                    (l, f, s) => !string.IsNullOrWhiteSpace(l.Value) && f.Value.Length > 0 && s.Value.Length > 0));

            AcceptCommand.Subscribe(_ => 
            {
                // Unequal lengths decide the result at once and the loop below never runs; equal
                // lengths leave result true for the character scan.
                bool result = FirstPass.Length == SecondPass.Length;

                // Each SecureString is copied into an unmanaged BSTR so its UTF-16 characters can
                // be read through a char pointer.
                IntPtr valuePtr1 = Marshal.SecureStringToBSTR(FirstPass);
                IntPtr valuePtr2 = Marshal.SecureStringToBSTR(SecondPass);

                unsafe
                {
                    char* passbuf1 = (char*)valuePtr1.ToPointer();
                    char* passbuf2 = (char*)valuePtr2.ToPointer();

                    // Compares one char per step and stops at the first difference: for "abc" and
                    // "abd" the lengths match (3 and 3), and the third step sets result to false.
                    for (int i = 0; result && i < FirstPass.Length; i++)
                    {
                        if (*passbuf1++ != *passbuf2++)
                        {
                            result = false;
                            break;
                        }
                    }
                }

                // ZeroFreeBSTR overwrites each unmanaged copy with zeros before freeing it, so the
                // plain characters do not stay in memory after the check.
                Marshal.ZeroFreeBSTR(valuePtr1);
                Marshal.ZeroFreeBSTR(valuePtr2);

                if (!result)
                {
                    MessageBox.Show("Введенные пароли не совпадают", "Error", MessageBoxButton.OK, MessageBoxImage.Error);

                    return;
                }

                // DialogResult is set before ClosingRequest fires, so a handler that closes the
                // window already sees true.
                DialogResult = true;

                ClosingRequest?.Invoke(this, EventArgs.Empty);                
            });

            CancelCommand = ReactiveCommand.Create();
            CancelCommand.Subscribe(_ =>
            {
                DialogResult = false;

                ClosingRequest?.Invoke(this, EventArgs.Empty);
            });            
        }
    }
}

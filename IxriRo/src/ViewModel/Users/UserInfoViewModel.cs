/*
 * Wraps one user's login and permission set for the user list. It raises Changed as soon as the
 * permission object reports any property change, and the list's Save command watches that flag.
 * One constructor wraps an existing user; the other builds a placeholder marked IsNew.
 */
using System.ComponentModel;
using Extensions.Templates;
using IxriRo.ViewModel.Users;

namespace IxriRo.ViewModel.Users
{
    public class UserInfoViewModel : PropertyChangedBase
    {
        /// <summary>
        /// current marks the entry for the logged-in account; the subscription below is what makes
        /// edits to up set Changed.
        /// </summary>
        public UserInfoViewModel(string login, TordeMex.Domain.UserPermissions up, bool current = false)
        {
            Login = login;
            UserPermissions = up;
            Current = current;

            UserPermissions.PropertyChanged += UserPermissions_PropertyChanged;
        }

        private void UserPermissions_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Changed = true;
        }

        /// <summary>
        /// Builds a placeholder entry: login "user", permissions built from an empty string, and
        /// IsNew true, while Current stays false.
        /// </summary>
        public UserInfoViewModel()
        {
            Login = "user";
            UserPermissions = new TordeMex.Domain.UserPermissions("");
            IsNew = true;

            UserPermissions.PropertyChanged += UserPermissions_PropertyChanged;
        }

        string login;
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
        public TordeMex.Domain.UserPermissions UserPermissions { get; }
        public bool IsNew { get; }
        public bool Current { get; }

        private bool changed = false;

        public bool Changed
        {
            get
            {
                return changed;
            }
            // The setter is private, so the flag is only ever raised by a permission change and is
            // never cleared.
            private set
            {
                if (changed != value)
                {
                    changed = value;

                    RaisePropertyChanged("Changed");
                }
            }
        }
    }
}

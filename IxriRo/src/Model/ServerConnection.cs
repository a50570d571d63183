/*
 * Bindable description of one server connection. Each setter stores the new value and calls
 * RaisePropertyChanged only when it differs from the stored one, so listeners hear only about
 * actual changes. GetCopy returns a MemberwiseClone: the copy gets its own field values but shares
 * the same IPAddress and SecureString instances with the original.
 */
using Extensions.Templates;
using System.Net;
using System.Security;

namespace IxriRo.Model
{
    public class ServerConnection : PropertyChangedBase
    {
        #region --Свойства--
        /// <summary>
        /// IP адрес сервера
        /// </summary>
        public IPAddress IP
        {
            get => _ip;
            set
            {
                // The comparison is by reference. Assigning an equal address held in a different
                // IPAddress instance still stores it and raises a notification.
                if (!ReferenceEquals(_ip, value))
                {
                    _ip = value;
                    RaisePropertyChanged(nameof(IP));
                }
            }            
        }

        /// <summary>
        /// Порт
        /// </summary>
        public ushort Port
        { 
            get => _port;
            set
            {
                if (_port !=  value)
                {
                    _port = value;
                    RaisePropertyChanged(nameof(Port));
                }
            }
        }

        /// <summary>
        /// Описание
        /// </summary>
        public string Description
        {
            get => _desc;
            set
            {
                // Strings compare by value, so assigning the same text again neither stores it nor
                // notifies.
                if (_desc != value)
                {
                    _desc = value;
                    RaisePropertyChanged(nameof(Description));
                }
            }
        }

        /// <summary>
        /// Логин
        /// </summary>
        public string Login
        {
            get => _login;
            set
            {
                if (_login != value)
                {
                    _login = value;
                    RaisePropertyChanged(nameof(Login));
                }
            }
        }

        /// <summary>
        /// Пароль
        /// </summary>
        [Magic]
        public SecureString Password
        {
            get => _pass;
            set
            {
                // Also compared by reference, and the SecureString content is not examined. Any
                // new instance counts as a change, even one holding the same characters.
                if (!ReferenceEquals(_pass, value))
                {
                    _pass = value;
                    RaisePropertyChanged(nameof(Password));
                }
            }
        }

        /// <summary>
        /// Зашифрованный пароль
        /// </summary>
        public string CipheredPassword
        {
            get => _cipheredPass;
            set
            {
                if (_cipheredPass != value)
                {
                    _cipheredPass = value;
                    RaisePropertyChanged(nameof(CipheredPassword));
                }
            }
        }

        /// <summary>
        /// Сохранить пароль
        /// </summary>
        public bool SavePassword
        {
            get => _savedPass;
            set
            {
                if (_savedPass !=  value)
                {
                    _savedPass = value;
                    RaisePropertyChanged(nameof(SavePassword));
                }
            }
        }

        /// <summary>
        /// По умолчанию
        /// </summary>
        public bool IsDefault
        {
            get => _isDefault;
            set
            {
                if (_isDefault != value)
                {
                    _isDefault = value;                    
                    RaisePropertyChanged(nameof(IsDefault));
                }
            }
        }

        /// <summary>
        /// Доступность сервера
        /// </summary>
        public bool? IsAvailable
        {
            get => _isAvailable;
            set
            {
                // Nullable comparison treats null, true and false as three distinct values, so
                // going from null to false notifies.
                if (_isAvailable != value)
                {
                    _isAvailable = value;
                    RaisePropertyChanged(nameof(IsAvailable));
                }                    
            }
        }

        /// <summary>
        /// Версия сервера
        /// </summary>
        public System.Version Version
        {
            get => _version;
            set
            {
                // System.Version overloads != to compare version components. Two separate
                // instances of 2.1 therefore do not raise a notification.
                if (_version != value)
                {                    
                    _version = value;
                    RaisePropertyChanged(nameof(Version));
                }
            }
        }

        /// <summary>
        /// Подключен к БД?
        /// </summary>
        public bool DbConnected
        {
            get => _dbConnected;
            set
            {
                if (_dbConnected != value)
                {
                    _dbConnected = value;
                    RaisePropertyChanged(nameof(DbConnected));
                }
            }
        }
        #endregion

        #region --Поля--
        /// <summary>
        /// Has no initializer, so IP reads as null until it is assigned.
        /// </summary>
        private IPAddress _ip;
        private ushort _port;
        /// <summary>
        /// The text fields start as empty strings rather than null. Reading Description, Login or
        /// CipheredPassword before any assignment gives "".
        /// </summary>
        private string _desc = string.Empty;
        private string _login = string.Empty;
        private SecureString _pass;
        private string _cipheredPass = string.Empty;
        private bool _savedPass;
        private bool _isDefault;
        /// <summary>
        /// Starts as null and keeps that value until something sets IsAvailable.
        /// </summary>
        private bool? _isAvailable;
        private System.Version _version;
        private bool _dbConnected;
        #endregion

        public ServerConnection()
        {
            // Assigns through the setter, so Password is non-null from construction on, and the
            // setter's change notification fires for this first instance.
            Password = new SecureString();
        }

        /// <summary>
        /// Создание и возврат копии объекта
        /// </summary>
        public ServerConnection GetCopy() => MemberwiseClone() as ServerConnection;
    }
}

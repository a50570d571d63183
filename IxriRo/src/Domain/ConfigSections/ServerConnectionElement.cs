/*
 * Maps saved server connections onto an app.config section. Each ServerConnectionElement is one
 * entry. ServerConnectionsCollection keys entries by the string "IP:Port" and adds, looks up,
 * deletes and clears entries by that key. ServerConnectionsSection exposes the collection as its
 * "ServerConnections" property. All of IP, Port, Description, IsDefault, SavedPassword, Login and
 * Password are written as plain attributes of the entry.
 */
using System.Configuration;

namespace IxriRo.Domain.ConfigSections
{
    /// <summary>
    /// Элемент подключения к серверу
    /// </summary>
    public class ServerConnectionElement : ConfigurationElement
    {
        /// <summary>
        /// IP and Port are both marked as key properties, and GetElementKey joins the same two
        /// values, so an entry is identified by its address and port pair together.
        /// </summary>
        [ConfigurationProperty("IP", DefaultValue = "127.0.0.1", IsRequired = true, IsKey = true)]
        public string IP { get => (string)this["IP"];  set => this["IP"] = value; }
                
        [ConfigurationProperty("Port", DefaultValue = (ushort)6565, IsRequired = true, IsKey = true)]
        public ushort Port { get => (ushort)this["Port"]; set => this["Port"] = value; }

        [ConfigurationProperty("Description", DefaultValue = "", IsRequired = true)]
        public string Description { get => (string)this["Description"]; set => this["Description"] = value; }

        [ConfigurationProperty("IsDefault", DefaultValue = false, IsRequired = true)]
        public bool IsDefault { get => (bool)this["IsDefault"]; set => this["IsDefault"] = value; }

        [ConfigurationProperty("SavedPassword", DefaultValue = false, IsRequired = true)]
        public bool SavedPassword { get => (bool)this["SavedPassword"]; set => this["SavedPassword"] = value; }

        [ConfigurationProperty("Login", DefaultValue = "", IsRequired = true)]
        public string Login { get => (string)this["Login"]; set => this["Login"] = value; }

        [ConfigurationProperty("Password", DefaultValue = "", IsRequired = true)]
        public string Password { get => (string)this["Password"]; set => this["Password"] = value; }
    }

    /// <summary>
    /// Коллекция зарегистрированных подключений к серверам
    /// </summary>
    [ConfigurationCollection(typeof(ServerConnectionElement), AddItemName = "ServerConnection")]
    public class ServerConnectionsCollection : ConfigurationElementCollection
    {
        /// <summary>
        /// Called by the configuration system when it reads a "ServerConnection" item, so each
        /// loaded item becomes a ServerConnectionElement.
        /// </summary>
        protected override ConfigurationElement CreateNewElement() => new ServerConnectionElement();

        protected override object GetElementKey(ConfigurationElement element) 
        {
            var elem = (ServerConnectionElement)element;            
            return $"{elem.IP}:{elem.Port}"; 
        }

        /// <summary>
        /// Hides the base indexer so that a position lookup returns the typed element without a
        /// cast at the call site.
        /// </summary>
        public new ServerConnectionElement this[int ind] => (ServerConnectionElement)BaseGet(ind);

        public ServerConnectionElement Get(string ip, ushort port) => (ServerConnectionElement)BaseGet($"{ip}:{port}");

        /// <summary>
        /// Builds the element from the arguments and adds it under the key produced by
        /// GetElementKey.
        /// </summary>
        public void Add(string ip, ushort port, string description, string login, string pass, bool savedPas, bool isDefault) 
        { 
            BaseAdd(new ServerConnectionElement { IP = ip, Port = port, Description = description, Login = login, 
                Password = pass, SavedPassword = savedPas, IsDefault = isDefault});            
        }

        /// <summary>
        /// Removes entries from the last index down to zero, so each removal leaves the indices
        /// still to be visited in place.
        /// </summary>
        public new void Clear() { for (int i = Count - 1; i >= 0; i--) BaseRemoveAt(i); }

        public void Delete(string ip, ushort port) => BaseRemove($"{ip}:{port}");
    }

    /// <summary>
    /// Секция с зарегистрированными подключениями к серверам
    /// </summary>
    class ServerConnectionsSection : ConfigurationSection
    {
        [ConfigurationProperty("ServerConnections")]
        public ServerConnectionsCollection ServerConnectionsItems => (ServerConnectionsCollection)base["ServerConnections"];

        /// <summary>
        /// Same text as the configuration property name of the inner collection.
        /// </summary>
        public static string SectionName => "ServerConnections";
    }
}

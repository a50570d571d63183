/*
 * Connection details for one server, set once by the constructor. It also holds runtime fields
 * kept out of JSON: the password digest that ReloadSettings fills, and the availability and
 * version that LoadProfiles updates.
 */
using Newtonsoft.Json;
using System;

namespace EldeRix.Protocols.Macroscop
{
    public class MacroscopServerConfig
    {
        public uint ID { get; }
        public string IP { get; }
        public ushort Port { get; }
        public string Login { get; }
        public string Password { get; }

        /// <summary>
        /// Recomputed from Password on every settings reload, so it is never stored.
        /// </summary>
        [JsonIgnore]
        public string PasswordMd5 { get; set; }

        public string Description { get; }
        public string Note { get; }
        [JsonIgnore]
        public bool IsAvailable { get; set; }

        [JsonIgnore]
        public Version Version { get; set; }
        public MacroscopServerConfig(uint id, string ip, ushort port, string login, string password, string description, string note)
        {
            ID = id;
            IP = ip;
            Port = port;
            Login = login;
            Password = password;
            Description = description;
            Note = note;
        }
    }
}

/*
 * Describes one workplace: whether it is identified to the server by IP or by login, its monitor
 * numbers with parallel description and enabled arrays, and whether requests rotate across
 * monitors. CurrentMonitorNumber is runtime state kept out of JSON; the protocol's rotation reads
 * and writes it, and reloads carry it over by workplace ID.
 */
using Newtonsoft.Json;
using System.Threading;

namespace EldeRix.Protocols.Macroscop
{
    /// <summary>
    /// Marks the answer as failed unless parsing overwrites the code.
    /// </summary>
    public class MacroscopWorkplaceConfig
    {
        public uint ID { get; }

        public string IP { get; }
        public string Login { get; }
        public string Description { get; }
        /// <summary>
        /// Parallel by position with MonitorDescription and MonitorEnabled; SetProfileRequest reads
        /// MonitorEnabled at each MonitorNumber position.
        /// </summary>
        public ushort[] MonitorNumber { get; }

        [JsonIgnore]
        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();
        [JsonIgnore]
        private ushort _currentMonitorNum = 0;
        [JsonIgnore]
        public ushort CurrentMonitorNumber
        {
            get
            {
                try
                {
                    _lock.EnterReadLock();
                    return _currentMonitorNum;
                }
                finally
                {
                    _lock.ExitReadLock();
                }
            }

            set
            {
                try
                {
                    _lock.EnterWriteLock();
                    _currentMonitorNum = value;
                }
                finally
                {
                    _lock.ExitWriteLock();
                }
            }
        }
        public string[] MonitorDescription { get; }
        public bool[] MonitorEnabled { get; }
        public bool UseLoginToRequest { get; }
        /// <summary>
        /// When true and more than one monitor is enabled, each request starts at the monitor after
        /// the last one used.
        /// </summary>
        public bool AutoincrementMonitorNumber { get; }

        [JsonIgnore]
        public bool IsAvailable { get; set; }

        public MacroscopWorkplaceConfig(uint id, string ip, string login, string description, ushort[] monitorNumber, string[] monitorDescription, bool[] monitorEnabled, bool useLoginToRequest, bool autoincrementMonitorNumber)
        {
            ID = id;
            IP = ip;
            Login = login;
            Description = description;
            MonitorNumber = monitorNumber;
            MonitorDescription = monitorDescription;
            MonitorEnabled = monitorEnabled;
            UseLoginToRequest = useLoginToRequest;
            AutoincrementMonitorNumber = autoincrementMonitorNumber;
        }
    }
}

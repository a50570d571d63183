/*
 * Settings for one connection: the server and workplace lists, ID counters written to JSON, and
 * runtime state the protocol fills in while polling. The profile list and change flag are kept out
 * of JSON.
 */
using EldeRix.Domain;
using EldeRix.Protocols.Macroscop.Messages;
using Newtonsoft.Json;
using System.Threading;

namespace EldeRix.Protocols.Macroscop
{
    public class MacroscopSettings : IProtocolSettings
    {
        public MacroscopServerConfig[] Servers { get; set; }
        public MacroscopWorkplaceConfig[] Workplaces { get; set; }

        public IConnectionSetting ConnectionSetting { get; set; } = new DefaultConnectionSetting();

        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);

        /// <summary>
        /// Each read of WorkplacesIDs returns the stored counter and then advances it, so
        /// successive reads give 1, 2, 3 and reading is not free of side effects. The counter is
        /// written to JSON, so numbering continues across save and load.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        private uint _workplacesIds = 1;
        public uint WorkplacesIDs
        {
            get
            {
                return _workplacesIds++;
            }
        }

        /// <summary>
        /// Works like the workplace counter: each read of ServersIDs hands out the next value.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        private uint _serversIds = 1;
        public uint ServersIDs
        {
            get
            {
                return _serversIds++;
            }
        }

        [JsonIgnore]
        public ProfileInfo[] Profiles { get; set; } = new ProfileInfo[0];

        [JsonIgnore]
        private bool _changed = false;
        [JsonIgnore]
        public bool Changed
        {
            get
            {
                try
                {
                    _lock.EnterReadLock();
                    return _changed;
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
                    _changed = value;
                }
                finally
                {
                    _lock.ExitWriteLock();
                }
            }
        }
    }
}

/*
 * Wraps a bindable alarm list. Add goes through a private lock, so concurrent Add calls run one at
 * a time; reading AlarmsInfo takes no lock.
 */
using Extensions.Templates;

namespace EldeRix.Protocols.ServerConfigurator.Common
{
    public class AlarmInfoCollection
    {
        public MyBindingList<AlarmDescription> AlarmsInfo { get; private set; }
        private object LockObj { get; } = new object();
        public AlarmInfoCollection()
        {
            AlarmsInfo = new MyBindingList<AlarmDescription>();
        }
        public void Add(AlarmDescription alarmDescription)
        {
            lock (LockObj)
            {
                AlarmsInfo.Add(alarmDescription);
            } 
        }
    }
}

using Extensions.Templates;

namespace EldeRix.Protocols.ServerConfigurator.Common
{
    /// <summary>
    /// Guards only Add with the lock; callers that read or enumerate AlarmsInfo are not covered by
    /// it.
    /// </summary>
    public class AlarmInfoCollection
    {
        public MyBindingList<AlarmDescription> AlarmsInfo { get; private set; }
        private object LockObj { get; } = new object();
        public AlarmInfoCollection()
        {
            AlarmsInfo = new MyBindingList<AlarmDescription>();
        }
        /// <summary>
        /// The parameter is an alarm description, whatever its name says.
        /// </summary>
        public void Add(AlarmDescription color)
        {
            lock (LockObj)
            {
                AlarmsInfo.Add(color);
            } 
        }
    }
}

using System;

namespace EldeRix.Protocols.IGuard.Messages
{
    // Compile-only placeholder: issue 5 completes it (payload layout, ParseData, ToBytesArray).
    public class GuardV1AlarmMessage : IIGuardConcreteMessage
    {
        public enum GuardClassifiers : byte { Event = 1, Restore = 3 }

        public GuardMessageTypes MessageType => GuardMessageTypes.Alarm;
        public uint ID { get; set; }
        public uint ObjectID { get; set; }
        public ushort ObjectNum { get; set; }
        public ushort Code { get; set; }
        public GuardClassifiers Attribute { get; set; }
        public byte Section { get; set; }
        public byte ZoneNum { get; set; }
        public DateTime AlarmTime { get; set; }
        public DateTime ReceiveTime { get; set; }

        public void ParseData(byte[] data) => throw new NotImplementedException();
        public byte[] ToBytesArray() => throw new NotImplementedException();
    }
}

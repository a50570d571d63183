/*
 * Alarm event data that lives only in memory. ParseData and ToBytesArray both throw
 * NotSupportedException, so instances are never converted to or from bytes and callers must use
 * the properties directly.
 */
using System;

namespace EldeRix.Protocols.ServerConfigurator.LocalMessages
{
    class ServerConfigAlarmMessage : IServerConfigConcreteMessage
    {
        public uint ID { get; set; }

        public uint ObjectID { get; set; }
        public uint ObjectNum { get; set; }
        public DateTime EventTime { get; set; }
        public DateTime ReceiveTime { get; set; }
        public uint Code { get; set; }
        public byte Attribute { get; set; }
        public byte SectionNum { get; set; }
        public byte ZoneNumber { get; set; }
        public void ParseData(byte[] data)
        {
            throw new NotSupportedException();
        }

        public byte[] ToBytesArray()
        {
            throw new NotSupportedException();
        }

        public ServerConfigLocalMessageTypes MsgType { get; }
    }
}

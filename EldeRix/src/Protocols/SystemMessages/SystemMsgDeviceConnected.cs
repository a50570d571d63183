/*
 * Describes a device-connected system event by object ID, object number and time. The ID defaults
 * to 0 and stays settable after construction. The event has no wire form: ParseData and
 * ToBytesArray both throw NotSupportedException.
 */
using System;
using TordeMex;

namespace EldeRix.Protocols.SystemMessages
{
    public class SystemMsgDeviceConnected : IConcreteSystemMessage
    {
        public SystemMsgDeviceConnected(uint objectID, uint objectNum, DateTime time, uint id = 0)
        {
            ObjectID = objectID;
            ObjectNum = objectNum;
            Time = time;
            ID = id;
        }

        public SystemMessageType Type { get; } = SystemMessageType.DeviceConnected;

        public uint ObjectID { get; }

        public uint ObjectNum { get; }

        public DateTime Time { get; }

        public uint ID { get; set; }

        public void ParseData(byte[] data)
        {
            throw new NotSupportedException();
        }

        public byte[] ToBytesArray()
        {
            throw new NotSupportedException();
        }
    }
}

/*
 * Describes a device-disconnected system event with the same fields as the connected event: object
 * ID, object number, time and a settable ID defaulting to 0. Parsing and byte serialization are
 * not supported, and both throw NotSupportedException.
 */
using System;
using TordeMex;

namespace EldeRix.Protocols.SystemMessages
{
    public class SystemMsgDeviceDisconnected : IConcreteSystemMessage
    {
        public SystemMsgDeviceDisconnected(uint objectId, uint objectNum, DateTime time, uint id = 0)
        {
            ID = id;
            ObjectID = objectId;
            ObjectNum = objectNum;
            Time = time;
        }

        public SystemMessageType Type { get; } = SystemMessageType.DeviceDisconnected;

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

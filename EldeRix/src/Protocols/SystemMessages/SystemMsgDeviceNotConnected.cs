/*
 * Describes a system event for a device that is not connected, built from object ID, object number
 * and time, with a settable ID that defaults to 0. ParseData and ToBytesArray throw
 * NotSupportedException, so it has no byte form.
 */
using System;
using TordeMex;

namespace EldeRix.Protocols.SystemMessages
{
    class SystemMsgDeviceNotConnected : IConcreteSystemMessage
    {
        public SystemMsgDeviceNotConnected(uint objectId, uint objectNum, DateTime time, uint id = 0)
        {
            ID = id;
            ObjectID = objectId;
            ObjectNum = objectNum;
            Time = time;
        }

        public uint ObjectID { get; }

        public uint ObjectNum { get; }

        public DateTime Time { get; }

        public SystemMessageType Type { get; } = SystemMessageType.DeviceNotConnected;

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

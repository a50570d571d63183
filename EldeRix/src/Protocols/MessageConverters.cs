/*
 * Converts messages from one protocol's form into another's. The IMessage extension checks whether
 * conversion is needed, then switches on the source protocol and then the target protocol to pick
 * one private converter. Each converter unpacks the concrete message, checks its type and builds a
 * new wrapper for the target. A null result means the route or message type has no target form.
 * NotSupportedException means the concrete message is not the expected class. A second overload
 * rebuilds stored database events as Surgard messages.
 */
using TordeMex;
using EldeRix.DataBase.Data;
using EldeRix.Log;
using EldeRix.Protocols.IGuard.Messages;
using EldeRix.Protocols.Macroscop.Messages;
using EldeRix.Protocols.ServerConfigurator.LocalMessages;
using EldeRix.Protocols.Surgard.Messages;
using System;
using System.Linq;

namespace EldeRix.Protocols
{
    /// <summary>
    /// All members are static and keep no state between calls, apart from the shared logger.
    /// </summary>
    public static class MessageConverters
    {
        /// <summary>
        /// Only the Macroscop converter writes to this logger, to record the alarms it drops.
        /// </summary>
        private static ILogger _log = Logger.GetLogger(Logger.LoggerTypes.File, null, "MessageConverter");

        /// <summary>
        /// Returns the message unchanged if it needs no conversion, is already converted or targets
        /// its own protocol. Returns null for a route with no converter, and throws for an unknown
        /// source protocol.
        /// </summary>
        public static IMessage Convert(this IMessage msg)
        {
            // The same instance comes back here, so a caller cannot tell from the result alone
            // whether conversion ran.
            if (!msg.NeedConvert || msg.IsConverted || msg.FromProtocol == msg.ToProtocol)
                return msg;

            // The outer switch picks the source protocol and each inner switch picks the target,
            // so a route exists only where both cases are listed.
            switch (msg.FromProtocol)
            {
                case ProtocolTypes.IGuard:
                    switch (msg.ToProtocol)
                    {
                        case ProtocolTypes.Surgard:
                            return GuardV1ToSurgardConvert(msg);

                        case ProtocolTypes.ServerConfigurator:
                            return GuardV1ToServerConfigConvert(msg);

                        case ProtocolTypes.Macroscop:
                            return GuardV1ToMacroscopConvert(msg);

                        // A System target, or any target not named above, gives null rather than
                        // throwing.
                        default:
                            return null;
                    }

                case ProtocolTypes.System:
                    // A System message bound for Macroscop falls to the default and gives null.
                    switch (msg.ToProtocol)
                    {
                        case ProtocolTypes.Surgard:
                            return SystemToSurgardConvert(msg);

                        case ProtocolTypes.ServerConfigurator:
                            return SystemToServerConfigConvert(msg);
                        default:
                            return null;
                    }

                // These protocols are only ever conversion targets, so a message coming from them
                // gives null.
                case ProtocolTypes.Surgard:
                case ProtocolTypes.ServerConfigurator:
                case ProtocolTypes.Macroscop:
                    return null;

                default:
                    // A source value not named in any case throws, so callers must handle both
                    // null and an exception.
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Database events can only be rebuilt as Surgard messages; every other target throws.
        /// </summary>
        public static IMessage Convert(this DBEvent msg, ProtocolTypes toProtocol)
        {
            // The named cases under Surgard add no behaviour; each of them falls into the same
            // throw as default.
            switch (toProtocol)
            {
                case ProtocolTypes.Surgard:
                    return DBEventToSurgard(msg);

                case ProtocolTypes.System:
                case ProtocolTypes.IGuard:
                case ProtocolTypes.Macroscop:
                case ProtocolTypes.ServerConfigurator:
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Like the System converters, the result is a SurgardMessage built with positional
        /// arguments. The section is cast to byte, so section 300 becomes 44, while zone and code
        /// are cut to 16 bits.
        /// </summary>
        private static IMessage DBEventToSurgard(DBEvent e)
        {
            // Attribute 1 maps to an event and any other value maps to a restore.
            var attr = e.Attribute == 1 ? SurgardAlarmMessage.SurgardClassifiers.Event : SurgardAlarmMessage.SurgardClassifiers.Restore;
            // The casts cut off high bits, so an object number of 70000 becomes 4464.
            return new SurgardMessage(new SurgardAlarmMessage(e.ID, (ushort)e.ObjectNum, attr, (ushort)e.Code,
                (byte)e.Section, (ushort)e.Zone));
        }

        /// <summary>
        /// The three checks run in the same order in every guard converter. A concrete message that
        /// is not a guard message throws. A non-alarm gives null. An alarm of a class other than
        /// GuardV1AlarmMessage throws.
        /// </summary>
        private static IMessage GuardV1ToSurgardConvert(IMessage msg)
        {
            // A message that is not a guard message throws, but a guard message of another type
            // gives null.
            if (!(msg.ConcreteMessage is IIGuardConcreteMessage alarmBase))
                throw new NotSupportedException();

            if (alarmBase.MessageType != GuardMessageTypes.Alarm)
                return null;

            // Any guard attribute other than Event becomes a Surgard Restore, not only an explicit
            // restore.
            if (!(alarmBase is GuardV1AlarmMessage alarm))
                throw new NotSupportedException();

            // The Surgard payload is wrapped in a GuardMessage marked as already converted, so a
            // later Convert call returns it unchanged.
            return new GuardMessage(new SurgardAlarmMessage(alarmBase.ID)
            {
                ObjectNum = alarm.ObjectNum,
                AlarmCode = alarm.Code,
                SurgardClassifier = alarm.Attribute == GuardV1AlarmMessage.GuardClassifiers.Event
                    ? SurgardAlarmMessage.SurgardClassifiers.Event
                    : SurgardAlarmMessage.SurgardClassifiers.Restore,
                ZoneNum = alarm.ZoneNum,
                SectionNum = alarm.Section
            })
            {
                // Only the target protocol and the flags are set here.
                ToProtocol = ProtocolTypes.Surgard,
                NeedConvert = false,
                IsConverted = true,
            };
        }

        /// <summary>
        /// Unlike the Surgard route, the result carries no converted flags and keeps the guard
        /// classifier's own numeric value.
        /// </summary>
        private static IMessage GuardV1ToServerConfigConvert(IMessage msg)
        {
            if (!(msg.ConcreteMessage is IIGuardConcreteMessage alarmBase))
                throw new NotSupportedException();

            if (alarmBase.MessageType != GuardMessageTypes.Alarm)
                return null;

            if (!(alarmBase is GuardV1AlarmMessage alarm))
                throw new NotSupportedException();

            // ObjectID comes from the first device whose Number equals the alarm's object number,
            // and is 0 when no device matches. Attribute is the raw underlying value of the guard
            // classifier.
            return new ServerConfigLocalMessage(new ServerConfigAlarmMessage()
            {
                ID = alarm.ID,
                Code = alarm.Code,
                ObjectID = Domain.Devices.DevicesCollection.Instance.FirstOrDefault(d => d.Number == alarm.ObjectNum)?.ID ?? 0,
                Attribute = (byte) alarm.Attribute,
                ObjectNum = alarm.ObjectNum,
                ReceiveTime = alarm.ReceiveTime,
                EventTime = alarm.AlarmTime,
                SectionNum = alarm.Section,
                ZoneNumber = alarm.ZoneNum
            });
        }

        /// <summary>
        /// This converter takes the object ID straight from the alarm and does no device lookup.
        /// </summary>
        private static IMessage GuardV1ToMacroscopConvert(IMessage msg)
        {
            if (!(msg.ConcreteMessage is IIGuardConcreteMessage alarmBase))
                throw new NotSupportedException();

            if (alarmBase.MessageType != GuardMessageTypes.Alarm)
                return null;

            if (!(alarmBase is GuardV1AlarmMessage alarm))
                throw new NotSupportedException();

            // Only event alarms with codes from 100 to 199 switch the video profile; the rest are
            // logged and dropped.
            if (alarm.Attribute != GuardV1AlarmMessage.GuardClassifiers.Event || alarm.Code < 100 || alarm.Code > 199)
            {
                // Attribute and code are logged so a dropped alarm can be traced.
                _log.WriteLine($"GuardV1ToMacroscopConvert: AlarmAttribute={alarm.Attribute} AlarmNum={alarm.Code}");
                return null;
            }

            // For example, an Event alarm with code 150 reaches this line. Code 99, code 200 or a
            // Restore alarm with code 150 is dropped above.
            return new MacroscopMessage(new MacroscopV2SetProfileMessage(alarm.ObjectID));
        }

        /// <summary>
        /// Handles the three device-link message types. The classifier depends on the type, the
        /// code is always 350, and section and zone are 0.
        /// </summary>
        private static IMessage SystemToSurgardConvert(IMessage msg)
        {
            if (!(msg.ConcreteMessage is SystemMessages.IConcreteSystemMessage systemMsg))
                throw new NotSupportedException();

            switch (systemMsg.Type)
            {
                case SystemMessages.SystemMessageType.DeviceDisconnected:
                    var deviceDisconnectMsg = systemMsg as SystemMessages.SystemMsgDeviceDisconnected;
                    // The Type field and the concrete class must agree; a DeviceDisconnected type
                    // carried by another class throws.
                    if (deviceDisconnectMsg == null)
                        throw new NotSupportedException();
                    // Code 350 marks a loss of link: disconnected and never-connected devices
                    // raise an event, and a connected device raises a restore.
                    return new SurgardMessage(new SurgardAlarmMessage(systemMsg.ID,
                        (ushort) deviceDisconnectMsg.ObjectNum, SurgardAlarmMessage.SurgardClassifiers.Event, 350, 0, 0));
                case SystemMessages.SystemMessageType.DeviceNotConnected:
                    var deviceNotConnectMsg = systemMsg as SystemMessages.SystemMsgDeviceNotConnected;
                    if (deviceNotConnectMsg == null)
                        throw new NotSupportedException();
                    return new SurgardMessage(new SurgardAlarmMessage(systemMsg.ID,
                        (ushort) deviceNotConnectMsg.ObjectNum, SurgardAlarmMessage.SurgardClassifiers.Event, 350, 0, 0));
                // The connect case uses the same code 350 as the two loss cases and differs only
                // in its Restore classifier.
                case SystemMessages.SystemMessageType.DeviceConnected:
                    var deviceConnectMsg = systemMsg as SystemMessages.SystemMsgDeviceConnected;
                    if (deviceConnectMsg == null)
                        throw new NotSupportedException();
                    // The object number is cut to 16 bits here, as in the database route.
                    return new SurgardMessage(new SurgardAlarmMessage(systemMsg.ID, (ushort) deviceConnectMsg.ObjectNum,
                        SurgardAlarmMessage.SurgardClassifiers.Restore, 350, 0, 0));
            }

            // Any other system message type has no Surgard form and gives null.
            return null;
        }

        /// <summary>
        /// This route sets ObjectID from the system message itself and uses its single Time for
        /// both receive and event time.
        /// </summary>
        private static IMessage SystemToServerConfigConvert(IMessage msg)
        {
            if (!(msg.ConcreteMessage is SystemMessages.IConcreteSystemMessage systemMsg))
                throw new NotSupportedException();
            switch (systemMsg.Type)
            {
                // A never-connected device is reported as an Event with code 350, the same as a
                // disconnect.
                case SystemMessages.SystemMessageType.DeviceNotConnected:
                    var deviceNotConnectMsg = systemMsg as SystemMessages.SystemMsgDeviceNotConnected;
                    if (deviceNotConnectMsg == null)
                        throw new NotSupportedException();
                    return new ServerConfigLocalMessage(new ServerConfigAlarmMessage()
                    {
                        ID = deviceNotConnectMsg.ID,
                        Code = 350,
                        ObjectID = deviceNotConnectMsg.ObjectID,
                        Attribute = (byte) GuardV1AlarmMessage.GuardClassifiers.Event,
                        ObjectNum =  deviceNotConnectMsg.ObjectNum,
                        ReceiveTime = deviceNotConnectMsg.Time,
                        EventTime = deviceNotConnectMsg.Time,
                        SectionNum = 0,
                        ZoneNumber = 0
                    });
                // A connected device is reported as a Restore, using the guard classifier's byte
                // value so that it matches the guard route's encoding.
                case SystemMessages.SystemMessageType.DeviceConnected:
                    var deviceConnectedMsg = systemMsg as SystemMessages.SystemMsgDeviceConnected;
                    if (deviceConnectedMsg == null)
                        throw new NotSupportedException();
                    return new ServerConfigLocalMessage(new ServerConfigAlarmMessage()
                    {
                        ID = deviceConnectedMsg.ID,
                        Code = 350,
                        ObjectID = deviceConnectedMsg.ObjectID,
                        Attribute = (byte)GuardV1AlarmMessage.GuardClassifiers.Restore,
                        ObjectNum = deviceConnectedMsg.ObjectNum,
                        ReceiveTime = deviceConnectedMsg.Time,
                        EventTime = deviceConnectedMsg.Time,
                        SectionNum = 0,
                        ZoneNumber = 0
                    });
                // The disconnect case builds the same fields as the not-connected case.
                case SystemMessages.SystemMessageType.DeviceDisconnected:
                    var deviceDisconnectMsg = systemMsg as SystemMessages.SystemMsgDeviceDisconnected;
                    if (deviceDisconnectMsg == null)
                        throw new NotSupportedException();
                    return new ServerConfigLocalMessage(new ServerConfigAlarmMessage()
                    {
                        ID = deviceDisconnectMsg.ID,
                        Code = 350,
                        ObjectID = deviceDisconnectMsg.ObjectID,
                        Attribute = (byte)GuardV1AlarmMessage.GuardClassifiers.Event,
                        ObjectNum = deviceDisconnectMsg.ObjectNum,
                        ReceiveTime = deviceDisconnectMsg.Time,
                        EventTime = deviceDisconnectMsg.Time,
                        SectionNum = 0,
                        ZoneNumber = 0
                    });
                // Unlike the Surgard route, an unknown system message type throws here.
                default:
                    // The Surgard route returns null for these other types instead.
                    throw new NotSupportedException();
            }
        }
    }
}

using System;
using EldeRix.Exceptions;

namespace EldeRix.Protocols.IGuard.Messages
{
    /// <summary>
    /// Тревога (пакет 0x02) протокола i-Guard V1. Данные пакета (после байта типа), 13 байт, числа старшим байтом вперед:
    /// [0-1] номер объекта, [2] атрибут (1 - событие, 3 - восстановление), [3-4] код события, [5] раздел, [6] зона,
    /// [7-12] время события на приборе: год-2000, месяц, день, час, минута, секунда.
    /// </summary>
    public class GuardV1AlarmMessage : IIGuardConcreteMessage
    {
        public enum GuardClassifiers : byte { Event = 1, Restore = 3 }

        public const int DataLength = 13;

        public GuardMessageTypes MessageType => GuardMessageTypes.Alarm;
        public uint ID { get; set; }
        /// <summary>
        /// ID объекта в БД (0 - объект с таким номером у передатчика не заведен)
        /// </summary>
        public uint ObjectID { get; set; }
        public ushort ObjectNum { get; set; }
        public ushort Code { get; set; }
        public GuardClassifiers Attribute { get; set; }
        public byte Section { get; set; }
        public byte ZoneNum { get; set; }
        public DateTime AlarmTime { get; set; }
        public DateTime ReceiveTime { get; set; }

        public void ParseData(byte[] data)
        {
            if (data == null || data.Length < DataLength)
                throw new InvalidMessageSizeException(data == null ? "" : BitConverter.ToString(data).Replace('-', ' '));
            ObjectNum = (ushort)(data[0] << 8 | data[1]);
            Attribute = (GuardClassifiers)data[2];
            Code = (ushort)(data[3] << 8 | data[4]);
            Section = data[5];
            ZoneNum = data[6];
            AlarmTime = new DateTime(2000 + data[7], data[8], data[9], data[10], data[11], data[12]);
        }

        /// <summary>
        /// Тип пакета и данные (для IGuardExtensions.WritePacked(count, data))
        /// </summary>
        public byte[] ToBytesArray()
        {
            return new byte[]
            {
                (byte)MessageType, (byte)(ObjectNum >> 8), (byte)ObjectNum, (byte)Attribute, (byte)(Code >> 8), (byte)Code,
                Section, ZoneNum, (byte)(AlarmTime.Year - 2000), (byte)AlarmTime.Month, (byte)AlarmTime.Day,
                (byte)AlarmTime.Hour, (byte)AlarmTime.Minute, (byte)AlarmTime.Second
            };
        }

        public override string ToString()
        {
            return $"ID={ID} Object={ObjectNum} Attr={Attribute} Code={Code} Section={Section} Zone={ZoneNum} Time={AlarmTime:dd.MM.yyyy HH:mm:ss}";
        }
    }
}

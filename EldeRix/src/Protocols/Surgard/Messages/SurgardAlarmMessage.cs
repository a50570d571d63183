/*
 * Holds one Surgard alarm report as fixed-position ASCII digits. ParseData reads each field from a
 * byte buffer by character position. ToBytesArray writes the fields back in the same layout,
 * zero-padded and followed by the end symbol. The header fields keep their defaults until
 * ParseData overwrites them.
 */
using System;
using EldeRix.Protocols.Surgard.Messages;
using EldeRix.Parsers;

namespace EldeRix.Protocols.Surgard.Messages
{
    public class SurgardAlarmMessage : IConcreteMessage
    {
        /// <summary>
        /// ToBytesArray appends this character, and ParseData never reads it.
        /// </summary>
        public const char MessageEndSymbol = (char)0x14;
        /// <summary>
        /// Тип данных
        /// </summary>
        public byte DataTypeCode { get; private set; } = 0x05;
        /// <summary>
        /// Номер канала приемника
        /// </summary>
        public byte ReceiveChannelNum { get; private set; } = 0x01;
        /// <summary>
        /// Номер линии приемника
        /// </summary>
        public byte LineNum { get; private set; } = 0x01;
        /// <summary>
        /// Номер присоединенного протокола
        /// </summary>
        public byte FormatID { get; private set; } = 18;
        /// <summary>
        /// Номер объекта приемника
        /// </summary>
        public ushort ObjectNum { get; set; }
        public enum SurgardClassifiers
        {
            Event = 1,
            Restore = 3
        }
        public SurgardClassifiers SurgardClassifier { get; set; }
        public ushort AlarmCode { get; set; }
        public byte SectionNum { get; set; }
        public ushort ZoneNum { get; set; }
        /// <summary>
        /// All fields except ID stay at their defaults or zero until ParseData fills them.
        /// </summary>
        public SurgardAlarmMessage(uint id)
        {
            this.ID = id;
        }
        public SurgardAlarmMessage(uint id, ushort objectNum, SurgardClassifiers surgardClassifier, ushort code, byte section, ushort zone)
        {
            this.ID = id;
            this.ObjectNum = objectNum;
            this.SurgardClassifier = surgardClassifier;
            this.AlarmCode = code;
            this.SectionNum = section;
            this.ZoneNum = zone;
        }
        #region Члены IConcreteMessage
        public uint ID { get; set; }

        /// <summary>
        /// ParseData reads character indexes 0 to 19, so it needs at least 20 bytes, and anything
        /// after index 19 is ignored.
        /// </summary>
        private const int MinDataLength = 20;

        public void ParseData(byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));
            if (data.Length < MinDataLength)
                throw new ArgumentException("Недостаточная длина сообщения.", nameof(data));
            String dataStr = System.Text.Encoding.ASCII.GetString(data);
            DataTypeCode = (byte)(dataStr[0] - '0');
            ReceiveChannelNum = (byte)((dataStr[1] - '0') * 10 + (dataStr[2] - '0'));
            LineNum = (byte)(dataStr[3] - '0');
            // Index 4 is skipped; ToBytesArray writes a space there.
            FormatID = (byte)((dataStr[5] - '0') * 10 + (dataStr[6] - '0'));
            // Each field is decoded by subtracting '0' from each character and weighting it by
            // place; for example, "0123" at indexes 7 to 10 gives 0*1000+1*100+2*10+3 = 123.
            ObjectNum = (ushort)((dataStr[7] - '0') * 1000 + (dataStr[8] - '0') * 100 + (dataStr[9] - '0') * 10 + (dataStr[10] - '0'));
            // Only 'R' marks a restore, and any other character is read as an event.
            SurgardClassifier = (dataStr[11] == 'R') ? SurgardClassifiers.Restore : SurgardClassifiers.Event;
            AlarmCode = (ushort)((dataStr[12] - '0') * 100 + (dataStr[13] - '0') * 10 + (dataStr[14] - '0'));
            SectionNum = (byte)((dataStr[15] - '0') * 10 + (dataStr[16] - '0'));
            ZoneNum = (ushort)((dataStr[17] - '0') * 100 + (dataStr[18] - '0') * 10 + (dataStr[19] - '0'));
        }

        public byte[] ToBytesArray()
        {
            // For the default header with ObjectNum 123, Event, AlarmCode 130, SectionNum 1 and
            // ZoneNum 5, this gives "5011 180123E13001005" and the end symbol, which matches the
            // positions ParseData reads. A value wider than its padding, such as ObjectNum 12345,
            // lengthens the string and shifts every later field.
            String str = String.Format("{0}{1:D2}{2} {3:D2}{4:D4}{5}{6:D3}{7:D2}{8:D3}{9}", DataTypeCode, ReceiveChannelNum, LineNum, FormatID, ObjectNum, ((SurgardClassifier == SurgardClassifiers.Event) ? 'E' : 'R'), AlarmCode, SectionNum, ZoneNum, MessageEndSymbol);
            return System.Text.Encoding.ASCII.GetBytes(str);
        }

        #endregion
    }
}

/*
 * Messages about alarm events and their archive. Receive describes one incoming event: the object,
 * the event and receive times, the code, and byte-sized attribute, section and zone numbers (0 to
 * 255). ArchiveItem extends it with a list of Sended records, each giving the connection, the time
 * and the status. ErrorSended has exactly the fields of Sended and differs only by message type.
 * GetAlarmsArchive carries filter values plus flags that say which filters apply, and the begin
 * and end classes carry nothing beyond their type. Each class, derived ones included, keeps its
 * own static weight.
 */
using System;
using System.Collections.Generic;
using TordeMex.Converters;
using JsonProtocolBase.JsonMessages;
using Newtonsoft.Json;

namespace TordeMex.ConfigurationMessages
{
    public static class Events
    {
        public class Receive : IClientPcMessage
        {
            /// <summary>
            /// Virtual so that ArchiveItem can report AlarmArchiveItem while reusing all fields
            /// from p1 to p8.
            /// </summary>
            public virtual ClientPcMessageType MsgType { get; } = ClientPcMessageType.ReceiveAlarm;

            //ObjectID
            [JsonProperty("p1")]
            public uint ObjectID { get; set; }

            //ObjectNum
            [JsonProperty("p2")]
            public uint ObjectNum { get; set; }

            //Время события
            [JsonProperty("p3")]
            public DateTime EventTime { get; set; }

            //Время получения
            [JsonProperty("p4")]
            public DateTime ReceiveTime { get; set; }

            //Код события
            [JsonProperty("p5")]
            public uint Code { get; set; }

            //Раздел
            [JsonProperty("p6")]
            public byte Attribute { get; set; }

            //Номер участка
            [JsonProperty("p7")]
            public byte SectionNum { get; set; }

            //Номер зоны
            [JsonProperty("p8")]
            public byte ZoneNumber { get; set; }

            /// <summary>
            /// ID has no short key attribute, unlike the numbered fields above it.
            /// </summary>
            public uint ID { get; set; }

            /// <summary>
            /// This field belongs to Receive alone. ArchiveItem declares its own field and
            /// overrides these methods, so a call through a Receive reference on an ArchiveItem
            /// reads the ArchiveItem value.
            /// </summary>
            static int _weight;
            public virtual void SetStaticWeight(int w)
            {
                _weight = w;
            }
            public virtual int GetStaticWeight()
            {
                return _weight;
            }
        }

        public class Sended : IClientPcMessage
        {
            public virtual ClientPcMessageType MsgType { get; } = ClientPcMessageType.SendedAlarm;        

            //ID отправленного объекта
            [JsonProperty("p1")]
            public uint SendedConnectionID { get; set; }

            //Время отправки
            [JsonProperty("p2")]
            public DateTime SendedTime { get; set; }

            //Статус отправки
            [JsonProperty("p3")]
            public TranslatedMsgStatus Status { get; set; }

            static int _weight;
            public virtual void SetStaticWeight(int w)
            {
                _weight = w;
            }
            public virtual int GetStaticWeight()
            {
                return _weight;
            }

            /// <summary>
            /// As in Receive, ID carries no short key attribute.
            /// </summary>
            public uint ID { get; set; }
        }

        public class ErrorSended: Sended
        {
            /// <summary>
            /// The payload is the same as Sended; only the type tag and the weight storage differ,
            /// so MsgType is the only way to tell the two apart.
            /// </summary>
            public override ClientPcMessageType MsgType { get; } = ClientPcMessageType.ErrorSendedAlarm;
            static int _weight;
            public override void SetStaticWeight(int w)
            {
                _weight = w;
            }
            public override int GetStaticWeight()
            {
                return _weight;
            }
        }

        public class GetAlarmsArchive: IClientPcMessage
        {
            /// <summary>
            /// Key p2 is not used. The period and code filters travel alongside the UsePeriod and
            /// UseFilters flags, which BoolConverter writes as 1 or 0.
            /// </summary>
            public ClientPcMessageType MsgType { get;}=ClientPcMessageType.GetAlarmsArchive;

            //filter ObjectID
            [JsonProperty("p1")]
            public uint ObjectID { get; set; }
            
            //filter BeginPeriod
            [JsonProperty("p3")]
            public DateTime BeginPeriod { get; set; }
            
            //filter EndPeriod
            [JsonProperty("p4")]
            public DateTime EndPeriod { get; set; }
         
            //filter UsePeriod
            [JsonProperty("p5")]
            [JsonConverter(typeof(BoolConverter))]
            public bool UsePeriod { get; set; }

            //filter FiltersOnCodes
            [JsonProperty("p6")]
            public List<Tuple<uint, uint>> FiltersOnCodes { get; set; }

            //filter UseFilters
            [JsonProperty("p7")]
            [JsonConverter(typeof(BoolConverter))]
            public bool UseFilters { get; set; }

            /// <summary>
            /// Like the other flags here, this reads back as true only from the value 1.
            /// </summary>
            [JsonProperty("p8")]
            [JsonConverter(typeof(BoolConverter))]
            public bool NotTranslated { get; set; }

            static int _weight;
            public void SetStaticWeight(int w)
            {
                _weight = w;
            }
            public int GetStaticWeight()
            {
                return _weight;
            }
        }

        public class BeginSendArchive: IClientPcMessage
        {
            /// <summary>
            /// Carries no data besides its type. It and EndSendArchive differ only in MsgType and
            /// in weight storage.
            /// </summary>
            public ClientPcMessageType MsgType { get; } = ClientPcMessageType.BeginSendAlarmsArchive;

            static int _weight;
            public void SetStaticWeight(int w)
            {
                _weight = w;
            }
            public int GetStaticWeight()
            {
                return _weight;
            }
        }

        public class EndSendArchive: IClientPcMessage
        {
            public ClientPcMessageType MsgType { get; } = ClientPcMessageType.EndSendAlarmsArchive;
            static int _weight;
            public void SetStaticWeight(int w)
            {
                _weight = w;
            }
            public int GetStaticWeight()
            {
                return _weight;
            }
        }

        public class ArchiveItem: Receive
        {
            public override ClientPcMessageType MsgType { get; } = ClientPcMessageType.AlarmArchiveItem;

            /// <summary>
            /// Starts with an empty list, so a newly built item has a non-null SendedInfo and
            /// records can be added straight away.
            /// </summary>
            public ArchiveItem()
            {
                SendedInfo = new List<Sended>();
            }

            //Информация об отправке
            [JsonProperty("p9")]
            public List<Sended> SendedInfo { get; set; }
            static int _weight;
            public override void SetStaticWeight(int w)
            {
                _weight = w;
            }
            public override int GetStaticWeight()
            {
                return _weight;
            }
        }
    }
}

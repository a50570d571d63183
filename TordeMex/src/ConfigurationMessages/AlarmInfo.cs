/*
 * Message classes for editing alarm definitions: a list of alarm groups, plus add, change and
 * delete requests, each tagged with its message type and mapped to short JSON keys. Change
 * inherits every field and key of Add and differs only in MsgType and where its weight is stored.
 * Every class keeps its weight in a private static field, so a value set through any instance is
 * the value every instance of that same class reports.
 */
using System.Collections.Generic;
using JsonProtocolBase.JsonMessages;
using Newtonsoft.Json;

namespace TordeMex.ConfigurationMessages
{
    public static class AlarmInfo
    {
        public class AlarmsGroups : IClientPcMessage
        {
            public ClientPcMessageType MsgType { get; } = ClientPcMessageType.AlarmsGroups;

            /// <summary>
            /// Pairs of group number and name. The list starts empty, so a new message serializes
            /// an empty array, not null.
            /// </summary>
            [JsonProperty("p1")]
            public List<KeyValuePair<uint, string>> Groups { get; set; } = new List<KeyValuePair<uint, string>>();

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

        public class Add : IClientPcMessage
        {
            /// <summary>
            /// Virtual with a setter, so Change can override it with its own default value and a
            /// caller can retag an instance.
            /// </summary>
            public virtual ClientPcMessageType MsgType { get; set; } = ClientPcMessageType.AddAlarmInfo;

            /// <summary>
            /// Add sends the identifier under the key pID, while Delete sends its ID under p1.
            /// </summary>
            [JsonProperty("pID")]
            public uint ID { get; set; }

            //Протокол
            [JsonProperty("p1")]
            public ProtocolTypes Protocol { get; set; }

            //Код
            [JsonProperty("p2")]
            public uint Code { get; set; }

            //Раздел
            [JsonProperty("p3")]
            public uint Attribute { get; set; }

            //RU Дефолтное Описание
            [JsonProperty("p4")]
            public string Description { get; set; }

            //Цвет
            [JsonProperty("p5")]
            public string Color { get; set; }

            //Группы
            [JsonProperty("p6")]
            public uint[] GroupsID { get; set; }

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

        public class Delete : IClientPcMessage
        {
            public ClientPcMessageType MsgType { get; set; } = ClientPcMessageType.DeleteAlarmInfo;

            [JsonProperty("p1")]
            public uint ID { get; set; }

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

        public class Change : Add
        {
            public override ClientPcMessageType MsgType { get; set; } = ClientPcMessageType.ChangeAlarmInfo;

            /// <summary>
            /// Declared again here, so Change.SetStaticWeight leaves the weight of Add untouched,
            /// and the reverse.
            /// </summary>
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

/*
 * Defines the transmitter configuration messages. Add carries the full transmitter state as a flat
 * JSON object with short keys p2 to p29. Change reuses every Add field and differs only in its
 * message type and weight. Delete carries just the ID. Each message class keeps its weight in its
 * own static field, so a value set through any instance applies to every instance of that class,
 * and it stays 0 until SetStaticWeight is first called.
 */
using System;
using JsonProtocolBase.JsonMessages;
using Newtonsoft.Json;
using TordeMex;
using TordeMex.Converters;

namespace TordeMex.ConfigurationMessages
{
    public static class Transmitters
    {
        public class Add : IClientPcMessage
        {
            /// <summary>
            /// Has no JsonProperty attribute, so Newtonsoft writes and reads it under its own name
            /// ID rather than a p-key; the same holds for IP.
            /// </summary>
            public uint ID { get; set; }

            /// <summary>
            /// The bool flags go through BoolConverter, so their JSON form is set by that converter
            /// rather than by Newtonsoft's default bool handling.
            /// </summary>
            [JsonProperty(PropertyName = "p2"), JsonConverter(typeof(BoolConverter))]
            public bool IsConnected { get; set; }

            [JsonProperty(PropertyName = "p3"), JsonConverter(typeof(BoolConverter))]
            public bool Handled { get; set; }

            [JsonProperty(PropertyName = "p4"), JsonConverter(typeof(BoolConverter))]
            public bool ReconnectWait { get; set; }

            [JsonProperty(PropertyName = "p5")]
            public byte SWVersion { get; set; }

            [JsonProperty(PropertyName = "p6")]
            public byte SWRevision { get; set; }

            [JsonProperty(PropertyName = "p7")]
            public uint Password { get; set; }

            public string IP { get; set; }

            [JsonProperty(PropertyName = "p8")]
            public string Description { get; set; }

            [JsonProperty(PropertyName = "p9")]
            public ushort GPRSTimeout { get; set; }

            [JsonProperty(PropertyName = "p10")]
            public ushort CSDTimeout { get; set; }

            /// <summary>
            /// Nullable so that an unknown time can be kept as null rather than DateTime.MinValue;
            /// the same holds for p12 and p13.
            /// </summary>
            [JsonProperty(PropertyName = "p11")]
            public DateTime? FirstConnectTime { get; set; }

            [JsonProperty(PropertyName = "p12")]
            public DateTime? LostConnectTime { get; set; }

            [JsonProperty(PropertyName = "p13")]
            public DateTime? LastMessageTime { get; set; }

            [JsonProperty(PropertyName = "p14")]
            public byte GSMLevel { get; set; }

            [JsonProperty(PropertyName = "p15")]
            public byte Voltage { get; set; }

            [JsonProperty(PropertyName = "p16")]
            public byte Status { get; set; }

            [JsonProperty(PropertyName = "p17")]
            public int BufferSize { get; set; }

            [JsonProperty(PropertyName = "p18")]
            public byte ZoneCount { get; set; }

            [JsonProperty(PropertyName = "p19")]
            public byte GSMErrorsLevel { get; set; }

            /// <summary>
            /// Newtonsoft writes a byte[] as a single base64 string, not as an array of numbers.
            /// </summary>
            [JsonProperty(PropertyName = "p20")]
            public byte[] ChannelsStatus { get; set; }

            [JsonProperty(PropertyName = "p21")]
            public byte CurrentChannelNum { get; set; }

            [JsonProperty(PropertyName = "p22"), JsonConverter(typeof(BoolConverter))]
            public bool TamperControlling { get; set; }

            [JsonProperty(PropertyName = "p23"), JsonConverter(typeof(BoolConverter))]
            public bool TamperIsOpen { get; set; }

            [JsonProperty(PropertyName = "p24"), JsonConverter(typeof(BoolConverter))]
            public bool PowerAvailableControlling { get; set; }

            [JsonProperty(PropertyName = "p25"), JsonConverter(typeof(BoolConverter))]
            public bool PowerAvailable { get; set; }

            [JsonProperty(PropertyName = "p26"), JsonConverter(typeof(BoolConverter))]
            public bool VoltageAvailableControlling { get; set; }

            [JsonProperty(PropertyName = "p27"), JsonConverter(typeof(BoolConverter))]
            public bool VoltageAvailable { get; set; }
            
            [JsonProperty(PropertyName = "p28")]
            public string SimNumOne { get; set; }

            [JsonProperty(PropertyName = "p29")]
            public string SimNumTwo { get; set; }

            #region IClientPcMessage
            /// <summary>
            /// Static, so the weight is shared by all Add instances; being private, it cannot be
            /// reached from Change, which declares its own.
            /// </summary>
            private static int _weight;
            public virtual void SetStaticWeight(int w)
            {
                _weight = w;
            }
            public virtual int GetStaticWeight()
            {
                return _weight;
            }
            /// <summary>
            /// Virtual with an initializer, so a Change instance reports ChangeTransmitter through
            /// the override while still serializing every Add field.
            /// </summary>
            public virtual ClientPcMessageType MsgType { get; } = ClientPcMessageType.AddTransmitter;
            #endregion
        }

        public class Delete : IClientPcMessage
        {
            /// <summary>
            /// Delete holds its own static weight, independent of Add and Change.
            /// </summary>
            private static int _weight;
            public void SetStaticWeight(int w)
            {
                _weight = w;
            }
            public int GetStaticWeight()
            {
                return _weight;
            }
            public uint ID { get; set; }
            public ClientPcMessageType MsgType { get; } = ClientPcMessageType.DeleteTransmitter;
        }

        public class Change : Add
        {
            #region IClientPcMessage
            /// <summary>
            /// Separate from Add's field: setting the weight on a Change leaves Add's weight
            /// untouched, and the reverse.
            /// </summary>
            private static int _weight;
            public override void SetStaticWeight(int w)
            {
                _weight = w;
            }
            public override int GetStaticWeight()
            {
                return _weight;
            }
            public override ClientPcMessageType MsgType { get; } = ClientPcMessageType.ChangeTransmitter;
            #endregion
        }
    }
}

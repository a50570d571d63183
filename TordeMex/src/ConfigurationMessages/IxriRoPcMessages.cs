using System;
using JsonProtocolBase;
using JsonProtocolBase.JsonMessages;
using Newtonsoft.Json;
using JsonPropertyAttribute = Newtonsoft.Json.JsonPropertyAttribute;

namespace TordeMex.ConfigurationMessages
{
    /// <summary>
    /// Настройки для сериализации/десериализации JSON-сообщений IxriRoPcMessages
    /// </summary>
    public class SerializerClientPcMessages : DefaultSerializerJsonMessages
    {
        /// <summary>
        /// Настройки для сериализации/десериализации JSON-сообщений IxriRoPcMessages
        /// </summary>
        public SerializerClientPcMessages()
        {
        }
    }


    /// <summary>
    /// These extension methods route every call to DefaultSerializerJsonMessages, so all messages
    /// share its settings.
    /// </summary>
    public static class SerializerClientPcMessagesExtensions
    {
        /// <summary>
        /// This extends object, so it applies to every value in any file that imports this
        /// namespace.
        /// </summary>
        public static string SerializeObject(this object value)
        {
            return DefaultSerializerJsonMessages.SerializeObject(value);
        }

        public static T DeserializeObject<T>(this string value)
        {
            return DefaultSerializerJsonMessages.DeserializeObject<T>(value);
        }

        public static string SerializeMessage(this IClientPcMessage value)
        {
            return DefaultSerializerJsonMessages.SerializeMessage(value);
        }

        /// <summary>
        /// Throws InvalidCastException if the deserialized object does not implement
        /// IClientPcMessage. A null result passes through as null.
        /// </summary>
        public static IClientPcMessage DeserializeMessage(this string value)
        {
            // ClientPcMessageType is passed as the type argument, so message kinds are resolved
            // against its static fields.
            return (IClientPcMessage)DefaultSerializerJsonMessages.DeserializeMessage<ClientPcMessageType>(value);
        }
    }


    /// <summary>
    /// Holds the request and the answer for querying server state.
    /// </summary>
    public static class ServerInfoMessages
    {
        /// <summary>
        /// Has no payload. MsgType alone identifies the request.
        /// </summary>
        public class GetServerInfo : IClientPcMessage
        {
            private static int _weight;

            public void SetStaticWeight(int w)
            {
                _weight = w;
            }

            public int GetStaticWeight()
            {
                return _weight;
            }

            /// <summary>
            /// Тип сообщения
            /// </summary>
            public ClientPcMessageType MsgType { get; } = ClientPcMessageType.GetServerInfo;
        }

        /// <summary>
        /// The answer implements IClientPcMessageAnswer, which derives from IClientPcMessage, so
        /// DeserializeMessage's cast applies to it too.
        /// </summary>
        public class ServerInfo : IClientPcMessageAnswer
        {
            private static int _weight;

            public void SetStaticWeight(int w)
            {
                _weight = w;
            }

            public int GetStaticWeight()
            {
                return _weight;
            }

            /// <summary>
            /// Версия сервера
            /// </summary>
            [JsonProperty("p1")]
            public Version ServerVersion { get; set; }

            /// <summary>
            /// Признак подключения к БД
            /// </summary>
            [JsonProperty("p2")]
            [JsonConverter(typeof(Converters.BoolConverter))]
            public bool DBConnected { get; set; }

            /// <summary>
            /// Список доступных COM-портов на сервере
            /// </summary>
            [JsonProperty("p3")]
            public string[] COMPorts { get; set; }

            /// <summary>
            /// Тип сообщения
            /// </summary>
            public ClientPcMessageType MsgType { get; } = ClientPcMessageType.ServerInfo;
        }
    }

    /// <summary>
    /// Signals the start and end of a session. Neither message carries data.
    /// </summary>
    public static class Initialize
    {
        public class Begin : IClientPcMessage
        {
            private static int _weight;

            public void SetStaticWeight(int w)
            {
                _weight = w;
            }

            public int GetStaticWeight()
            {
                return _weight;
            }

            /// <summary>
            /// Тип сообщения
            /// </summary>
            public ClientPcMessageType MsgType { get; } = ClientPcMessageType.BeginInit;
        }

        public class End : IClientPcMessage
        {
            private static int _weight;

            public void SetStaticWeight(int w)
            {
                _weight = w;
            }

            public int GetStaticWeight()
            {
                return _weight;
            }

            /// <summary>
            /// Тип сообщения
            /// </summary>
            public ClientPcMessageType MsgType { get; } = ClientPcMessageType.EndInit;
        }
    }

    /// <summary>
    /// Keep-alive messages in each direction. Each has its own type and weight so the two
    /// directions can be told apart.
    /// </summary>
    public static class KeepAlive
    {
        public class FromClient : IClientPcMessage
        {
            private static int _weight;

            public void SetStaticWeight(int w)
            {
                _weight = w;
            }

            public int GetStaticWeight()
            {
                return _weight;
            }

            /// <summary>
            /// Тип сообщения
            /// </summary>
            public ClientPcMessageType MsgType { get; } = ClientPcMessageType.KeepAliveFromClient;
        }

        public class FromServer : IClientPcMessage
        {
            private static int _weight;

            public void SetStaticWeight(int w)
            {
                _weight = w;
            }

            public int GetStaticWeight()
            {
                return _weight;
            }

            /// <summary>
            /// Тип сообщения
            /// </summary>
            public ClientPcMessageType MsgType { get; } = ClientPcMessageType.KeepAliveFromServer;
        }
    }

    /// <summary>
    /// Messages that manage monitored objects. Change derives from Add and reuses all of its keys
    /// p1..p13.
    /// </summary>
    public static class Objects
    {
        public class Add : IClientPcMessage
        {
            /// <summary>
            /// Unlike the connection messages, these weight methods are virtual, so a call through
            /// an Add reference reaches the override in Change.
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
            /// Идентификатор объекта в БД
            /// </summary>
            [JsonProperty("p1")]
            public uint IDDB { get; set; }

            /// <summary>
            /// Тип настраиваемого объекта
            /// </summary>
            [JsonProperty("p2")]
            public ObjectsTypes Type { get; set; }

            /// <summary>
            /// Номер добавляемого объекта
            /// </summary>
            [JsonProperty("p3")]
            public uint Number { get; set; }

            /// <summary>
            /// Идентификатор передатчика
            /// </summary>
            [JsonProperty("p4")]
            public uint TransmitterID { get; set; }

            /// <summary>
            /// Признак обработанного объекта
            /// </summary>
            [JsonProperty("p5")]
            [JsonConverter(typeof(Converters.BoolConverter))]
            public bool Handled { get; set; }

            /// <summary>
            /// Описание объекта
            /// </summary>
            [JsonProperty("p6")]
            public string Description { get; set; }

            /// <summary>
            /// Номера маршрутов объекта
            /// </summary>
            [JsonProperty("p7")]
            public uint[] Routes { get; set; }

            /// <summary>
            /// Состояние объекта для отображения в Macroscop
            /// </summary>
            [JsonProperty("p8")]
            [JsonConverter(typeof(Converters.BoolConverter))]
            public bool MacroscopEnable { get; set; }

            /// <summary>
            /// Идентификатор подключения Macroscop
            /// </summary>
            [JsonProperty("p9")]
            public uint MacroscopConnectionID { get; set; }

            /// <summary>
            /// Идентификатор рабочего места
            /// </summary>
            [JsonProperty("p10")]
            public uint MacroscopWorkplaceID { get; set; }

            /// <summary>
            /// Идентификатор дублирующего рабочего места
            /// </summary>
            [JsonProperty("p11")]
            public uint MacroscopDuplicationWorkplaceID { get; set; }

            /// <summary>
            /// Идентификатор резервного рабочего места
            /// </summary>
            [JsonProperty("p12")]
            public uint MacroscopReserveWorkplaceID { get; set; }

            /// <summary>
            /// Идентификатор записи профиля
            /// </summary>
            [JsonProperty("p13")]
            public string MacroscopProfileID { get; set; }

            /// <summary>
            /// Тип сообщения
            /// </summary>
            public virtual ClientPcMessageType MsgType { get; } = ClientPcMessageType.AddObject;
        }

        /// <summary>
        /// Sends IDDB, Number and TransmitterID under p1..p3, which is a different layout from Add,
        /// where p2 is Type.
        /// </summary>
        public class Delete : IClientPcMessage
        {
            private static int _weight;

            public void SetStaticWeight(int w)
            {
                _weight = w;
            }

            public int GetStaticWeight()
            {
                return _weight;
            }

            /// <summary>
            /// Идентификатор объекта в БД
            /// </summary>
            [JsonProperty("p1")]
            public uint IDDB { get; set; }

            /// <summary>
            /// Избираемый номер объекта
            /// </summary>
            [JsonProperty("p2")]
            public uint Number { get; set; }

            /// <summary>
            /// Идентификатор передатчика
            /// </summary>
            [JsonProperty("p3")]
            public uint TransmitterID { get; set; }

            /// <summary>
            /// Тип сообщения
            /// </summary>
            public ClientPcMessageType MsgType { get; } = ClientPcMessageType.DeleteObject;
        }

        /// <summary>
        /// Inherits every payload field of Add unchanged. Only MsgType and the weight field differ.
        /// </summary>
        public class Change : Add
        {
            private static int _weight;

            /// <summary>
            /// Overrides rather than hides, so Change keeps a weight separate from Add even when it
            /// is accessed through an Add-typed variable.
            /// </summary>
            public override void SetStaticWeight(int w)
            {
                _weight = w;
            }

            public override int GetStaticWeight()
            {
                return _weight;
            }

            /// <summary>
            /// Тип сообщения
            /// </summary>
            public override ClientPcMessageType MsgType { get; } = ClientPcMessageType.ChangeObject;
        }
    }
}

/*
 * Shared Newtonsoft.Json settings and helpers for protocol messages. On writing, a JsonMessageType
 * goes out as its name, and message classes are written by default handling. On reading, whole
 * messages read through DeserializeMessage, and values declared as an interface or abstract
 * message type, are first buffered as a JObject. The class is then looked up by the MsgType string
 * in JsonMessageTypesLoader, created with its parameterless constructor and populated. Both paths
 * share ReadMessage and differ only in the kind type and base type passed to the lookup.
 */
using System;
using JsonProtocolBase.JsonMessages;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace JsonProtocolBase
{
    /// <summary>
    /// Общие настройки JSON: вид сообщения пишется строкой "MsgType", элементы с типом-интерфейсом
    /// восстанавливаются по нему. Без $type; перечисления числами; неизвестные поля пропускаются.
    /// </summary>
    public class DefaultSerializerJsonMessages
    {
        /// <summary>
        /// A single shared instance whose converters apply to every helper below.
        /// </summary>
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            Converters = { new JsonMessageTypeConverter(), new JsonMessageConverter(), new VersionConverter() }
        };

        public static string SerializeObject(object value)
        {
            return JsonConvert.SerializeObject(value, Settings);
        }

        public static T DeserializeObject<T>(string value)
        {
            return JsonConvert.DeserializeObject<T>(value, Settings);
        }

        public static string SerializeMessage(object value)
        {
            return JsonConvert.SerializeObject(value, Settings);
        }

        /// <summary>
        /// Создаёт класс, сопоставленный виду "MsgType" из реестра TType. Неизвестный вид - JsonSerializationException.
        /// </summary>
        public static object DeserializeMessage<TType>(string value) where TType : JsonMessageType
        {
            var serializer = JsonSerializer.Create(Settings);
            using (var reader = new JsonTextReader(new System.IO.StringReader(value)))
            {
                // Passes TType as the kind registry and object as the base type for the lookup.
                var msg = JsonMessageConverter.ReadMessage(reader, typeof(TType), typeof(object), serializer);
                // ReadMessage returns null both for JSON null and for an unknown kind. The current
                // token tells the two apart, so null is returned only when the text itself is JSON
                // null.
                if (msg == null && reader.TokenType != JsonToken.Null)
                    throw new JsonSerializationException("Unknown message type: " + value);
                return msg;
            }
        }

        class JsonMessageTypeConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                return typeof(JsonMessageType).IsAssignableFrom(objectType);
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                writer.WriteValue(((JsonMessageType)value).Name);
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null)
                    return null;
                // Unlike JsonMessageConverter, an unknown name here throws rather than giving
                // null.
                return JsonMessageTypesLoader.FindKind(objectType, reader.Value?.ToString())
                       ?? throw new JsonSerializationException("Unknown message type: " + reader.Value);
            }
        }

        /// <summary>
        /// Только чтение значений с типом-интерфейсом или абстрактным типом сообщения (элементы массивов).
        /// Неизвестный вид даёт null.
        /// </summary>
        class JsonMessageConverter : JsonConverter
        {
            /// <summary>
            /// Writing is left to default handling, which serializes the concrete runtime class.
            /// </summary>
            public override bool CanWrite => false;

            public override bool CanConvert(Type objectType)
            {
                // Concrete classes are excluded, so Populate in ReadMessage can fill a created
                // instance without coming back into this converter.
                return typeof(IJsonMessage).IsAssignableFrom(objectType) && (objectType.IsInterface || objectType.IsAbstract);
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                return ReadMessage(reader, typeof(JsonMessageType), objectType, serializer);
            }

            internal static object ReadMessage(JsonReader reader, Type kindType, Type baseType, JsonSerializer serializer)
            {
                var dateParse = reader.DateParseHandling;
                reader.DateParseHandling = DateParseHandling.None; //строки остаются как есть до заполнения полей
                JToken token;
                try
                {
                    token = JToken.ReadFrom(reader);
                }
                finally
                {
                    // Restored in finally so the reader keeps its setting even when the token
                    // cannot be read.
                    reader.DateParseHandling = dateParse;
                }
                if (!(token is JObject obj))
                {
                    if (token.Type == JTokenType.Null)
                        return null;
                    throw new JsonSerializationException("A message must be a JSON object");
                }
                // A missing MsgType property is cast to null and passed to the lookup as such.
                var cls = JsonMessageTypesLoader.FindClass(kindType, (string)obj["MsgType"], baseType);
                // An unknown kind gives null here. DeserializeMessage turns that into an
                // exception, while a nested value such as an array element is left null.
                if (cls == null)
                    return null;
                // Requires a parameterless constructor on the found class.
                var msg = Activator.CreateInstance(cls);
                // Fills the created instance from the buffered object, applying the same settings
                // and converters to its fields.
                using (var objReader = obj.CreateReader())
                    serializer.Populate(objReader, msg);
                return msg;
            }
        }
    }
}

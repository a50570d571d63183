/*
 * Json.NET converter that stores a bool as the number 1 or 0. When reading, it gives true only
 * when the value's text is exactly 1; anything else reads as false.
 */
using System;
using Newtonsoft.Json;

namespace TordeMex.Converters
{
    public class BoolConverter: JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(Boolean);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {            
            return reader.Value.ToString() == "1";
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue((bool)value ? 1 : 0);
        }
        
    }
}

/*
 * Login exchange. The client sends its address, login, password and Version. The answer reports
 * success, an access string and the MacroscopEnabled flag, and both flags are written as 1 or 0
 * through BoolConverter. Each class keeps its weight in its own static field.
 */
using System;
using TordeMex.Converters;
using JsonProtocolBase.JsonMessages;
using Newtonsoft.Json;

namespace TordeMex.ConfigurationMessages
{
    public static class Auth
    {
        public class ClientInfo: IClientPcMessage
        {
            public ClientPcMessageType MsgType { get; } = ClientPcMessageType.AuthClientInfo;

            [JsonProperty("p1")]
            public string Address { get; set; }
            [JsonProperty("p2")]
            public string Login { get; set; }
            [JsonProperty("p3")]
            public string Password { get; set; }
            [JsonProperty("p4")]
            public Version ClientVersion { get; set; }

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

        public class AuthAnswer: IClientPcMessageAnswer
        {
            public ClientPcMessageType MsgType { get; } = ClientPcMessageType.AuthAnswer;

            /// <summary>
            /// The parameterless constructor leaves both flags false and Access null until
            /// deserialization fills them.
            /// </summary>
            public AuthAnswer()
            {
                
            }

            public AuthAnswer(bool successful, string access, bool macroscopEnabled)
            {
                Successful = successful;
                Access = access;
                MacroscopEnabled = macroscopEnabled;
            }

            /// <summary>
            /// The setters are private, so code outside the class sets these values only through
            /// the three-argument constructor. The JsonProperty attributes let Json.NET set them
            /// while reading.
            /// </summary>
            [JsonProperty("p1")]
            [JsonConverter(typeof(BoolConverter))]
            public bool Successful { get; private set; }
            [JsonProperty("p2")]
            public string Access { get; private set; }
            [JsonProperty("p3")]
            [JsonConverter(typeof(BoolConverter))]
            public bool MacroscopEnabled { get; private set; }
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
    }
}

/*
 * Generic replies to a client request. Success carries any arguments under p1, and Error carries a
 * text description under p1. Each reports a fixed message type. Like the other messages, each
 * class stores its weight in its own static field, which all its instances share.
 */
using JsonProtocolBase.JsonMessages;
using Newtonsoft.Json;

namespace TordeMex.ConfigurationMessages
{
    public static class Answers
    {
        public class Success:IClientPcMessageAnswer
        {
            public ClientPcMessageType MsgType { get;}=ClientPcMessageType.SuccessAnswer;
            
            [JsonProperty("p1")]
            public object[] Args { get; set; }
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

        public class Error: IClientPcMessageAnswer
        {
            public ClientPcMessageType MsgType { get; } = ClientPcMessageType.ErrorAnswer;

            [JsonProperty("p1")]
            public string Description { get; set; }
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

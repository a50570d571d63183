/*
 * Wraps several messages into one. They are sent under key pM as an array of IClientPcMessage,
 * with the single MessagesList type and the usual per-class static weight.
 */
using JsonProtocolBase.JsonMessages;
using Newtonsoft.Json;

namespace TordeMex.ConfigurationMessages
{
    public class ClientPcMessagesList: IClientPcMessage
    {
        public ClientPcMessageType MsgType { get; } = ClientPcMessageType.MessagesList;

        [JsonProperty("pM")]
        [ArrayLengthProperty(0)]
        public IClientPcMessage[] Messages { get; set; }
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

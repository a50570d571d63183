using JsonProtocolBase.JsonMessages;

namespace TordeMex.ConfigurationMessages
{
    /// <summary>
    /// Сообщение конфигуратора; вид - статический экземпляр ClientPcMessageType.
    /// </summary>
    public interface IClientPcMessage : IJsonMessage
    {
        ClientPcMessageType MsgType { get; }
    }

    /// <summary>
    /// Ответ на запрос; тоже IClientPcMessage.
    /// </summary>
    public interface IClientPcMessageAnswer : IClientPcMessage
    {
    }
}

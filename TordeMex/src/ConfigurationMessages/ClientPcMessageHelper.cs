using JsonProtocolBase.JsonMessages;

namespace TordeMex.ConfigurationMessages
{
    public static class ClientPcMessageHelper
    {
        public const int TcpBufferSize = 1048576; //1Мбайт
        /// <summary>
        /// 1048576 minus 1024 is 1047552 bytes, which leaves 1024 bytes for writing the length.
        /// </summary>
        public const int TcpBufferSendSize = TcpBufferSize - 1024; //для записи длинны 1кбайт 

        /// <summary>
        /// Вызвать перед началом работы
        /// </summary>
        public static void Init()
        {
            JsonMessageTypesLoader.Load();
        }
    }
}

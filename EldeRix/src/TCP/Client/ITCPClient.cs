using EldeRix.Domain;

namespace EldeRix.TCP.Client
{
    /// <summary>
    /// TCP клиент: подключение, которое само является потоковым ресурсом
    /// </summary>
    internal interface ITCPClient : IClient, IStreamResource
    {
    }
}

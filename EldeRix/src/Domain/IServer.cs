using EldeRix.Protocols;

namespace EldeRix.Domain
{
	public interface IServer : IConnection
	{	
		/// <summary>
		/// Фабрика конкретного протокола взаимодействия
		/// </summary>
		IProtocolFactory ProtocolFactory { get; }

		/// <summary>
		/// Удалить соединение
		/// </summary>
		/// <returns>Успешность удаления соединения</returns>
		bool DeleteClient(IProtocol client);
	}
}

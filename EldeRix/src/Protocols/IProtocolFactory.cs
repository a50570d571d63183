using TordeMex;

using EldeRix.Domain;

namespace EldeRix.Protocols
{
	/// <summary>
	/// Абстрактная фабрика, предоставляющая возможность создавать подключения по любому протоколу
	/// </summary>
	public interface IProtocolFactory
	{
		/// <summary>
		/// Тип протокола
		/// </summary>
		ProtocolTypes Type	{	get;	}

		/// <summary>
		/// Обрабатывает запросы на подключения по протоколу
		/// </summary>
		IProtocol Auth(IConnection connection, IStreamResource stream);

		/// <summary>
		/// Обрабатывает запросы на подключения по протоколу
		/// </summary>
		/// <param name="authMsg">Авторизационное сообщение</param>
		IProtocol Auth(byte[] authMsg, IConnection connection, IStreamResource stream);
	}
}

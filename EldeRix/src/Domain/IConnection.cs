using System;

using TordeMex;

namespace EldeRix.Domain
{
	/// <summary>
	/// Values start at 1, so a default 0 matches no named status.
	/// </summary>
	public enum ConnectionStatus
	{
		Disconnected = 1,

		Connected = 2,

		TryToConnect = 3
	}

	/// <summary>
	/// Базовый интерфейс сетевого ресурса - сервера или клиента TCP
	/// </summary>
	public interface IConnection
	{
		/// <summary>
		/// Raised with the connection itself whenever IsStarted changes.
		/// </summary>
		event Action<IConnection> IsStartedChanged;

		/// <summary>
		/// Тип (клиент, сервер, прямое соединение)
		/// </summary>
		ConnectionTypes Type { get; }

		/// <summary>
		/// Уникальный id сетевого ресурса
		/// </summary>
		uint ID { get; }

		/// <summary>
		/// IP адрес и порт
		/// </summary>
		string Address { get; }

		/// <summary>
		/// Состояние
		/// </summary>
		bool IsStarted { get; }

		/// <summary>
		/// Нужно ли использовать или нет
		/// </summary>
		bool IsUsed { get; set; }

		/// <summary>
		/// Запустить
		/// </summary>
		void Start();

		/// <summary>
		/// Остановить
		/// </summary>
		void Stop();

		/// <summary>
		/// The meaning of the parameters depends on the concrete connection type.
		/// </summary>
		IStreamResource GetStreamResource(params Object[] parameters);
	}

	public interface IConnectionSetting
	{
		bool IsUsed { get; set; }
		string Description { get; set; }
	}

	/// <summary>
	/// Every protocol settings type carries the common connection settings.
	/// </summary>
	public interface IProtocolSettings
	{
		IConnectionSetting ConnectionSetting { get; set; }
	}
}

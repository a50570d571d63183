using TordeMex;

namespace EldeRix.Protocols
{
	/// <summary>
	/// Базовый интерфейс для сообщения любого протокола
	/// </summary>
	public interface IMessage
	{
		/// <summary>
		/// Тип входящего протокола
		/// </summary>
		ProtocolTypes FromProtocol
		{
			get;
		}

		/// <summary>
		/// Протокол в который необходимо конвертировать сообщение
		/// </summary>
		ProtocolTypes ToProtocol
		{
			get;
			set;
		}

		/// <summary>
		/// Нужно ли конвертировать сообщение
		/// </summary>
		bool NeedConvert
		{
			// NeedConvert and IsConverted together let a message be converted once, into
			// ToProtocol.
			get;
			set;
		}

		/// <summary>
		/// Флаг отмечающий конвертировано ли сообщение
		/// </summary>
		bool IsConverted
		{
			get;
			set;
		}

		/// <summary>
		/// Информация разобранного сообщения
		/// </summary>
		IConcreteMessage ConcreteMessage
		{
			get;
		}
	}
}

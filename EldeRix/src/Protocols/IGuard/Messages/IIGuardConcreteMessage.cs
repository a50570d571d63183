namespace EldeRix.Protocols.IGuard.Messages
{
	/// <summary>
	/// Each answer code is its request code plus 2, e.g. Alarm 0x02 gets AlarmAnswer 0x04; Error
	/// 0xFF is the only exception.
	/// </summary>
	public enum GuardMessageTypes : byte
	{
		/// <summary>
		/// Пакет инициализации
		/// </summary>
		Init = 0x0A,

		/// <summary>
		/// Ответ на пакет инициализации
		/// </summary>
		InitAnswer = 0x0C,

		/// <summary>
		/// Событие
		/// </summary>
		Alarm = 0x02,

		/// <summary>
		/// Ответ на Alarm
		/// </summary>
		AlarmAnswer = 0x04,

		/// <summary>
		/// Keep Alive
		/// </summary>
		KeepAlive = 0x06,

		/// <summary>
		/// Ответ на Keep Alive
		/// </summary>
		KeepAliveAnswer = 0x08,

		/// <summary>
		/// Ошибка выполнения первичной команды
		/// </summary>
		Error = 0xFF,

		/// <summary>
		/// Команда управления реле
		/// </summary>
		RelayStatus = 0x30,

		/// <summary>
		/// Команда запроса состояния реле
		/// </summary>
		RelayStatusAnswer = 0x32
	}

	public interface IIGuardConcreteMessage : IConcreteMessage
	{		
		/// <summary>
		/// Тип пакета
		/// </summary>
		GuardMessageTypes MessageType	{	get;	}
	}

	/// <summary>
	/// Статусы команды RelayStatus
	/// </summary>
	public enum RequestStatus : byte
	{
		/// <summary>
		/// Запрос
		/// </summary>
		Request = 0x00,

		/// <summary>
		/// Управление не было выполнено, реле выключено
		/// </summary>
		RelayOff = 0x01,

		/// <summary>
		/// Неверная команда
		/// </summary>
		InvCommand = 0x02,

		/// <summary>
		/// 485 интерфейс не подключен
		/// </summary>
		NotConnRS485 = 0x03,

		/// <summary>
		/// Номер объекта не подключен
		/// </summary>
		ObjNumNotConn = 0x04,

		/// <summary>
		/// Не поддерживается прошивкой
		/// </summary>
		FirmWareNotSup = 0x05,

		/// <summary>
		/// Предыдущая команда выполняется
		/// </summary>
		PreviousComm = 0x06,

		/// <summary>
		/// Запрос состояния повторяется несколько раз
		/// </summary>
		RepeatReq = 0x07
	}
}

namespace EldeRix.Protocols.Macroscop.Messages
{
	/// <summary>
	/// Order matters, since members have implicit values 0 to 4.
	/// </summary>
	public enum MacroscopMessagesTypes
	{
		/// <summary>
		/// Установить профиль
		/// </summary>
		SetProfile,

		/// <summary>
		/// Получить конфигурацию объектов
		/// </summary>
		GetConfig,
		
		/// <summary>
		/// Ответ на запрос конфигурации
		/// </summary>
		GetConfigAnswer,

		/// <summary>
		/// Получить профили
		/// </summary>
		GetProfiles,
		
		/// <summary>
		/// Отвеь на запрос профилей
		/// </summary>
		GetProfilesAnswer
	}

	public enum ResponseTypes
	{
		/// <summary>
		/// Xml формат
		/// </summary>
		Xml,

		/// <summary>
		/// Json формат
		/// </summary>
		Json
	}

	public interface IMacroscopConcreteMessage : IConcreteMessage
	{
		MacroscopMessagesTypes MsgType
		{
			get;
		}

		/// <summary>
		/// Builds the request text for sending to the video system.
		/// </summary>
		string GetRequest();
	}
}

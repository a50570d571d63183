namespace EldeRix.Protocols.ServerConfigurator.LocalMessages
{
	/// <summary>
	/// Типы сообщений используемые для внутреннего обмена между сервером и инструментами настройки. Например - Serial.exe
	/// </summary>
	internal enum ServerConfigLocalMessageTypes
	{
		/// <summary>
		/// Тревожное событие (нарушение тревожного шлейфа)
		/// </summary>
		Alarm,
	}

	internal interface IServerConfigConcreteMessage : IConcreteMessage
	{
		ServerConfigLocalMessageTypes MsgType
		{
			get;
		}
	}
}

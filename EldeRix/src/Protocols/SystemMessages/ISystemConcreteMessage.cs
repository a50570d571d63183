namespace EldeRix.Protocols.SystemMessages
{
	/// <summary>
	/// Системные сообщения
	/// </summary>
	public enum SystemMessageType
	{
		/// <summary>
		/// Устройство не подключено
		/// </summary>
		DeviceNotConnected,

		/// <summary>
		/// Устройство подключено
		/// </summary>
		DeviceConnected,

		/// <summary>
		/// Устройство отключено
		/// </summary>
		DeviceDisconnected
	}

	/// <summary>
	/// Status notices made by the server itself, not by a device.
	/// </summary>
	public interface IConcreteSystemMessage : IConcreteMessage
	{
		SystemMessageType Type
		{
			get;
		}
	}
}

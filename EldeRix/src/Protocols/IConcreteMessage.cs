namespace EldeRix.Protocols
{
	/// <summary>
	/// Конкретное сообщение
	/// </summary>
	public interface IConcreteMessage
	{
		/// <summary>
		/// Settable so the message can take the stored event ID.
		/// </summary>
		uint ID
		{
			get;
			set;
		}

		/// <summary>
		/// Парсит(разбирает) сообщение заполняя свойства класса
		/// </summary>
		/// <param name="data">Array данных</param>
		void ParseData(byte[] data);

		/// <summary>
		/// Перевести сообщение в массив байт.
		/// </summary>
		/// <returns>Сообщение в виде массива байт.</returns>
		byte[] ToBytesArray();
	}
}

using static EldeRix.Log.Logger;

namespace EldeRix.Log
{
	/// <summary>
	/// Минимальный интерфейс логгера
	/// </summary>
	public interface ILogger
	{
		/// <summary>
		/// Имя файла лога (пути) включая имя
		/// </summary>
		string FilePath
		{
			get;
		}

		/// <summary>
		/// Открыт ли лог файл для записей
		/// </summary>
		bool IsOpen
		{
			get;
		}

		/// <summary>
		/// Разрешена ли запись debug сообщений в лог файл
		/// </summary>
		bool DebugEnable
		{
			get;
			set;
		}

		/// <summary>
		/// Тип лога (объекта Logger)
		/// </summary>
		LoggerTypes Type
		{
			get;
		}

		/// <summary>
		/// Запись в лог файл
		/// </summary>
		/// <param name="logText">Текстовое сообщение</param>
		void WriteLine(string logText);

		/// <summary>
		/// Запись в лог файл
		/// </summary>
		/// <param name="format">Формат текстовой строки</param>
		/// <param name="args">Параметры необходимые для формата</param>
		void WriteLine(string format, params object[] args);

		/// <summary>
		/// Запись debug сообщения в лог файл
		/// </summary>
		/// <param name="logText">Текстовое сообщение</param>
		void Debug(string logText);

		/// <summary>
		/// Запись debug сообщения в лог файл
		/// </summary>
		/// <param name="logText">Текстовое сообщение</param>
		void Debug(byte[] logText);

		/// <summary>
		/// Запись debug сообщения в лог файл
		/// </summary>
		/// <param name="format">Формат текстовой строки</param>
		/// <param name="args">Параметры необходимые для формата</param>
		void Debug(string format, params object[] args);

		/// <summary>
		/// Сброс буфера лога из памяти в лог файл
		/// </summary>
		void Save();

		/// <summary>
		/// Закрыть лог файл (при закроется буфер сохранится в лог файл)
		/// </summary>
		void Close();
	}
}

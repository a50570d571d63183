namespace EldeRix.Log
{
	internal interface ILog : ILogger
	{
		/// <summary>
		/// Открыть лог-файл, для последующей записи
		/// </summary>
		/// <param name="filePath">Имя лог-файла</param>
		void Open(string filePath = null);

		/// <summary>
		/// Закрыть лог файл и открыть с новым именем
		/// </summary>
		/// <param name="filePath">Новое имя лог-файла</param>
		void Reopen(string filePath);
	}
}

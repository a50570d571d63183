using System;

using TordeMex;

using EldeRix.Domain;

namespace EldeRix.Protocols
{
	/// <summary>
	/// Базовый класс протокола обработки сообщений между устройствами/сервером
	/// </summary>
	public interface IProtocol
	{		
		/// <summary>
		/// Версия протокола
		/// </summary>
		byte Version	{	get;	}

		/// <summary>
		/// Тип протокола
		/// </summary>
		ProtocolTypes Type
		{
			get;
		}

		/// <summary>
		/// Отправить сообщение
		/// </summary>
		/// <param name="data">Сообщение</param>
		void Send(IMessage data);

		/// <summary>
		/// Переподключить протокол на другой ресурс
		/// </summary>
		/// <param name="resource"></param>
		void Reconnect(IStreamResource resource);

		/// <summary>
		/// Запустить протокол
		/// </summary>
		/// <remarks>
		/// необходимо для старта асинхронного чтения
		/// </remarks>
		void StartReceive();

		/// <summary>
		/// Закрыть соединение
		/// </summary>
		void Close();
	}
}

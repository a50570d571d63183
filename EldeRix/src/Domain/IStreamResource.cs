using System;

namespace EldeRix.Domain
{
	/// <summary>
	/// Интерфейс потокового ресурса ввода и вывода.
	/// Это может быть TCP поток, RS232, COM-порт или любой другой ресурс с потоковой записью и чтением, Серверы и клиенты корректно работают с этим ресурсом
	/// </summary>
	/// <remarks>
	/// Необходимо использовать интерфейс в конструкторах протоколов
	/// TCP Server - При запуске сервера будет выделен поток прослушки порта, возвращающий ресурс представляющий подключившегося клиента.
	/// TCP Client - При запуске клиента будет выделен поток переподключения, непрерывно проверяющий соединение клиента с сервером
	/// </remarks>
	public interface IStreamResource
	{
		#region Base

		/// <summary>
		/// Уникальный id потокового ресурса
		/// </summary>
		uint ID { get; }

		/// <summary>
		/// Установлено ли соединение (для TCP) или открыт ли COM-порт (для RS232/CSD)
		/// </summary>
		bool IsStarted { get; }

		/// <summary>
		/// Адрес представляющий устройство - IP-адрес (при необходимости с портом)
		/// </summary>
		string Address { get; }

		/// <summary>
		/// Размер доступных для чтения данных
		/// </summary>
		int Available { get; }

		/// <summary>
		/// Размер буфера приема
		/// </summary>
		int ReceiveBufferSize { get; set; }

		/// <summary>
		/// Размер буфера отправки
		/// </summary>
		int SendBufferSize { get; set; }

		/// <summary>
		/// Время ожидания операции чтения
		/// </summary>
		int ReadTimeout { get; set; }

		/// <summary>
		/// Время ожидания операции записи
		/// </summary>
		int WriteTimeout { get; set; }
		#endregion

		#region Read
		/// <summary>
		/// Прочитать из потока array размер данных array.Lenght в буфер array с текущим временем ожидания.
		/// </summary>
		/// <param name="buffer">Буфер для чтения данных</param>
		/// <returns>Количество прочтенных байт.</returns>
		int Read(byte[] buffer);

		/// <summary>
		/// Прочитать из потока array размер данных array.Lenght в буфер array за время timeout. Текущее время ожидания не меняет.
		/// </summary>
		/// <param name="buffer">Буфер для чтения данных</param>
		/// <param name="timeout">Время ожидания операции чтения.</param>
		/// <returns>Количество прочтенных байт.</returns>
		int Read(byte[] buffer, int timeout);

		/// <summary>
		/// Прочитать из потока count байт в буфер array с текущим временем ожидания.
		/// </summary>
		/// <param name="buffer">Буфер для чтения данных</param>
		/// <param name="count">Количество читаемых байт</param>
		/// <returns>Количество прочтенных байт.</returns>
		int Read(byte[] buffer, int count, int timeout);

		/// <summary>
		/// Прочитать из потока count байт в буфер array начиная с отступа offset за время timeout.
		/// </summary>
		/// <param name="buffer">Буфер для чтения данных</param>
		/// <param name="offset">Отступ (начиная с которого поместить прочитанные байты в буфре)</param>
		/// <param name="count">Количество читаемых байт</param>
		/// <param name="timeout">Время ожидания операции чтения.</param>
		/// <returns>Количество прочтенных байт.</returns>
		int Read(byte[] buffer, int offset, int count, int timeout);

		/// <summary>
		/// Асинхронное чтение данных в буфе от начала буфера до его конца.
		/// </summary>
		/// <param name="buffer">Буфер для чтения данных</param>
		/// <param name="callback">Метод обратного вызова</param>
		/// <param name="state">Какое-либо состояние или объект</param>
		/// <returns>Объект, имплементирующий IAsyncResult</returns>
		IAsyncResult BeginRead(byte[] buffer, AsyncCallback callback, object state);

		/// <summary>
		/// Асинхронное чтение данных в буфе начиная с offset длины size.
		/// </summary>
		/// <param name="buffer">Буфер для чтения данных</param>
		/// <param name="offset">Отступ (начиная с которого записать прочитанные байты в буфре)</param>
		/// <param name="size">Количество читаемых байт</param>
		/// <param name="callback">Метод обратного вызова</param>
		/// <param name="state">Какое-либо состояние или объект</param>
		/// <returns>Объект, имплементирующий IAsyncResult</returns>
		IAsyncResult BeginRead(byte[] buffer, int offset, int size, AsyncCallback callback, object state);

		/// <summary>
		/// Завершение чтения
		/// </summary>
		/// <param name="asyncResult">Объект, имплементирующий IAsyncResult</param>
		/// <returns>Количество прочтенных байт</returns>
		int EndRead(IAsyncResult asyncResult);
		#endregion

		#region Write

		/// <summary>
		/// Записать в поток array. с текущей сткоростью
		/// </summary>
		/// <param name="buffer">Буфер записи</param>
		/// <returns>Кол-во записанных байт</returns>
		int Write(byte[] buffer);

		/// <summary>
		/// Записать в поток array.Lenght байт с задержкой задержечку timeout.
		/// </summary>
		/// <param name="buffer">Буфер записи</param>
		/// <param name="timeout">Время задержки после отправки</param>
		/// <returns>Кол-во записанных байт</returns>
		int Write(byte[] buffer, int timeout);

		/// <summary>
		/// Начать асинхронную операцию записи в поток buffer.Length байт данных из buffer, начиная с позиции 0
		/// </summary>
		/// <param name="buffer">Массив байт</param>
		/// <param name="callback">Объект выполняемый после завершения чтения в поток</param>
		/// <param name="state">Состояние</param>
		/// <returns>Объект, содержащий состояние записи</returns>
		IAsyncResult BeginWrite(byte[] buffer, AsyncCallback callback, object state);

		/// <summary>
		/// Начать асинхронную операцию записи size байт данных из buffer, начиная с позиции offset
		/// </summary>
		/// <param name="buffer">Массив байт</param>
		/// <param name="offset">Отступ внутри массива buffer</param>
		/// <param name="size">Количество байт</param>
		/// <param name="callback">Объект выполняемый после завершения чтения в поток</param>
		/// <param name="state">Состояние</param>
		/// <returns>Объект, содержащий состояние записи</returns>
		IAsyncResult BeginWrite(byte[] buffer, int offset, int size, AsyncCallback callback, object state);

		/// <summary>
		/// Завершить асинхронную операцию записи
		/// </summary>
		/// <param name="asyncResult">Состояние</param>
		/// <returns>Кол-во записанных байт</returns>
		int EndWrite(IAsyncResult asyncResult);
		#endregion

		#region Open/Close
		/// <summary>
		/// Перезапуск соединения
		/// Например, при работе с ресурсом rs232, перезапустит порт COM.
		/// </summary>
		void Restart();

		/// <summary>
		/// Запустить данный сетевой ресурс
		/// </summary>
		void Start();

		/// <summary>
		/// Закрыть данный сетевой ресурс
		/// </summary>
		void Stop();
		#endregion
	}
}

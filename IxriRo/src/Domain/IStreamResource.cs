namespace IxriRo.Domain
{
    /// <summary>
    /// Contract for a byte stream that is started and stopped explicitly. Timeouts are in
    /// milliseconds, and the overloads that take one throw when it expires instead of returning.
    /// Read returns the number of bytes actually read, which can be below the requested count, so a
    /// caller needing an exact count must keep reading. Each BeginRead or BeginWrite is completed
    /// by EndRead or EndWrite with the IAsyncResult it returned. Available reports bytes ready to
    /// read, and IsStarted reports the state set by Start, Stop and Restart.
    /// </summary>
    public interface IStreamResource
    {
        #region --Свойства--

        /// <summary>
        /// Получает состояние стриминга
        /// </summary>
        bool IsStarted { get; }

        /// <summary>
        /// Получает количество байт для чтения в потоке
        /// </summary>
        int Available { get; }

        /// <summary>
        /// Получает или задает значение, определяющее, через сколько времени (в миллисекундах)
        /// поток выдаст исключение истечения, если чтение не произойдет успешно.
        /// </summary>
        int ReadTimeout { get; set; }

        /// <summary>
        /// Получает или задает значение, определяющее, через сколько времени (в миллисекундах)
        /// поток выдаст исключение истечения, если запись не произойдет успешно.
        /// </summary>
        int WriteTimeout { get; set; }

        /// <summary>
        /// Получает или задает размер буфера приема для потока.
        /// </summary>
        int ReceiveBufferSize { get; set; }

        /// <summary>
        /// Получает или задает размер буфера передачи для потока. 
        /// </summary>
        int SendBufferSize { get; set; }
        #endregion

        #region --Public Methods--

        /// <summary>
        /// Считывает данные из стрима
        /// </summary>
        /// <param name="buffer">Буфер, в который будут записаны данные</param>
        /// <returns>Количество байт, фактически считанных из стрима</returns>
        int Read(byte[] buffer);

        /// <summary>
        /// Считывает данные из стрима
        /// </summary>
        /// <param name="buffer">Буфер, в который будут записаны данные</param>
        /// <param name="timeout">Таймаут в миллисекундах после которого выбрасывается исключение, 
        /// если в стриме нет данных</param>
        /// <returns>Количество байт, фактически считанных из стрима</returns>
        int Read(byte[] buffer, int timeout);

        /// <summary>
        /// Считывает данные из стрима
        /// </summary>
        /// <param name="buffer">Буфер, в который будут записаны данные</param>
        /// <param name="count">Количество байт, которые необходимо прочитать из стрима</param>
        /// <param name="timeout">Таймаут в миллисекундах после которого выбрасывается исключение, 
        /// если в стриме нет данных</param>
        /// <returns>Количество байт, фактически считанных из стрима</returns>
        int Read(byte[] buffer, int count, int timeout);

        /// <summary>
        /// Считывает данные из стрима
        /// </summary>
        /// <param name="buffer">Буфер, в который будут записаны данные</param>
        /// <param name="offset">Offset, с которого необходимо записывать данные в буфер</param>
        /// <param name="count">Количество байт, которые необходимо прочитать из стрима</param>
        /// <param name="timeout">Таймаут в миллисекундах после которого выбрасывается исключение, 
        /// если в стриме нет данных</param>
        /// <returns>Количество байт, фактически считанных из стрима</returns>
        int Read(byte[] buffer, int offset, int count, int timeout);

        /// <summary>
        /// Начинает асинхронное чтение данных из потока
        /// </summary>
        /// <param name="buffer">Буфер, в который будут записаны данные</param>
        /// <param name="callback">Метод, вызываемый после окончания асинхронной операции.</param>
        /// <param name="state">Объект, который содержит информацию о состоянии асинхронной операции.</param>
        /// <returns>response</returns>
        System.IAsyncResult BeginRead(byte[] buffer, System.AsyncCallback callback, object state);

        /// <summary>
        /// Начинает асинхронное чтение данных из потока
        /// </summary>
        /// <param name="buffer">Буфер, в который будут записаны данные</param>
        /// <param name="offset">Offset, с которого необходимо записывать данные в буфер</param>
        /// <param name="size">Количество байт, которые необходимо прочитать из стрима</param>
        /// <param name="callback">Метод, вызываемый после окончания асинхронной операции.</param>
        /// <param name="state">Объект, который содержит информацию о состоянии асинхронной операции.</param>
        System.IAsyncResult BeginRead(byte[] buffer, int offset, int size, System.AsyncCallback callback, object state);

        /// <summary>
        /// Обрабатывает завершение асинхронного чтения данных из потока
        /// </summary>
        /// <param name="asyncResult">Объект, который хранит информацию о состоянии асинхронной операции чтения.</param>
        /// <returns>Количество байт, считанных из потока</returns>
        int EndRead(System.IAsyncResult asyncResult);

        /// <summary>
        /// Записывает в стрим массив байт
        /// </summary>
        /// <param name="buffer">Записываемый буфер</param>
        /// <returns>Количество записанных байт</returns>
        int Write(byte[] buffer);

        /// <summary>
        /// Записывает в стрим массив байт
        /// </summary>
        /// <param name="buffer">Записываемый буфер</param>
        /// <param name="timeout">Таймаут в миллисекундах после которого выбрасывается исключение, 
        /// если в стрим не будет записан буфер</param>
        /// <returns>Количество записанных байт</returns>
        int Write(byte[] buffer, int timeout);

        /// <summary>
        /// Начинает асинхронную запись данных в стрим
        /// </summary>
        /// <param name="buffer">Буфер, который необходимо записать</param>
        /// <param name="callback">Метод, вызываемый после окончания асинхронной операции.</param>
        /// <param name="state">Объект, который содержит информацию о состоянии асинхронной операции.</param>
        System.IAsyncResult BeginWrite(byte[] buffer, System.AsyncCallback callback, object state);

        /// <summary>
        /// Начинает асинхронную запись данных в стрим
        /// </summary>
        /// <param name="buffer">Буфер, который необходимо записать</param>
        /// <param name="offset">Offset, с которого необходимо записывать данные в поток.</param>
        /// <param name="size">Размер записаваемых данных</param>
        /// <param name="callback">Метод, вызываемый после окончания асинхронной операции.</param>
        /// <param name="state">Объект, который содержит информацию о состоянии асинхронной операции.</param>
        System.IAsyncResult BeginWrite(byte[] buffer, int offset, int size, System.AsyncCallback callback, object state);

        /// <summary>
        /// Обрабатывает завершение асинхронной записи данных из потока
        /// </summary>
        /// <param name="asyncResult">Объект, который хранит информацию о состоянии асинхронной операции записи.</param>
        /// <returns>Количество байт, записанных из потока</returns>
        int EndWrite(System.IAsyncResult asyncResult);        

        /// <summary>
        /// Перезапускает стриминг
        /// </summary>
        void Restart();

        /// <summary>
        /// Запускает стриминг
        /// </summary>
        void Start();

        /// <summary>
        /// Останавливает стриминг
        /// </summary>
        void Stop();
        #endregion
    }
}

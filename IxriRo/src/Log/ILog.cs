namespace IxriRo.Log
{
    /// <summary>
    /// Adds a file lifecycle to ILogger. Open accepts no path because filePath defaults to null,
    /// while Reopen always takes one.
    /// </summary>
    interface ILog : ILogger
    {                             
        /// <summary>
        /// Открывает поток для записи в файл лога
        /// </summary>
        /// <param name="filePath">Полный путь к файлу.</param>        
        void Open(string filePath = null);
        /// <summary>
        /// Переоткрывает поток для записи в новый файл
        /// </summary>
        /// <param name="filePath"></param>
        void Reopen(string filePath);
        /// <summary>
        /// Закрывает поток
        /// </summary>                      
        void Close();
    }
}

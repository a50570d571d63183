namespace IxriRo.Log
{
    /// <summary>
    /// WriteLine writes ordinary lines, and Debug writes debug output as text or raw bytes.
    /// </summary>
    public interface ILogger
    {
        string FilePath { get; }
        bool IsOpen { get; }
        /// <summary>
        /// Settable at runtime, unlike the other properties.
        /// </summary>
        bool DebugEnable { get; set; }
        Logger.LoggerTypes Type { get; }

        /// <summary>
        /// Записывает строку в лог 
        /// </summary>
        /// <param name="logText">Текст лога</param>
        void WriteLine(string logText);
        /// <summary>
        /// Записывает текст отладки в лог 
        /// </summary>
        /// <param name="logText">Текст лога</param>
        void Debug(string logText);
        /// <summary>
        /// Записывает текст отладки в конкретный подпоток
        /// </summary>
        /// <param name="logText">Текст лога</param>
        void Debug(byte[] logText);
    }
}

using System;
using System.IO;
using IxriRo.Domain;

namespace IxriRo.Log
{
    /// <summary>
    /// Выдает логгеры клиента: один файл на тип владельца в папке дня внутри AppSettings.LogDirectory.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Методы создания логгеров
        /// </summary>
        public enum LoggerTypes
        {
            File
        }

        public static ILogger GetLogger(LoggerTypes logType, object owner)
        {
            if (logType != LoggerTypes.File)
                throw new NotSupportedException("Данный тип не поддерживается");

            var path = Path.Combine(AppSettings.Instance.LogDirectory ?? "Log", DateTime.Now.ToShortDateString(), $"{owner.GetType().Name}.log");
            var logger = new FileLog(path);
            try
            {
                logger.Open();
            }
            catch (Exception)
            {
                // Без файла лога клиент продолжает работу
            }
            return logger;
        }

        /// <summary>
        /// Файловый лог из Extensions с членами, которые требует ILogger клиента
        /// </summary>
        private class FileLog : Extensions.Log.FileLogger, ILog
        {
            public FileLog(string filePath) : base(filePath, false) { }

            public LoggerTypes Type => LoggerTypes.File;

            void ILogger.WriteLine(string logText)
            {
                if (IsOpen)
                    WriteLine(logText);
            }

            void ILogger.Debug(string logText)
            {
                if (IsOpen)
                    Debug(logText);
            }

            void ILogger.Debug(byte[] logText)
            {
                if (IsOpen)
                    Debug(logText);
            }
        }
    }
}

/*
 * Parsed answer of one HTTP request. The parameterless constructor starts it as failed, with code
 * 99 and a failure message, so an answer lacking an error code line stays a failure for callers.
 */
using System;

namespace EldeRix.Protocols.Macroscop
{
    class MacroscopWebRequestAnswer
    {
        /// <summary>
        /// Стандартный код ошибки, который мы устанавливаем для неудачных результатов запросов.
        /// </summary>
        public const uint StandardErrorCode = 99;
        public MacroscopWebRequestAnswer(DateTime timestamp, uint errorCode, string message, string body)
        {
            Timestamp = timestamp;
            ErrorCode = errorCode;
            Message = message;
            Body = body;
        }
        public MacroscopWebRequestAnswer()
        {
            ErrorCode = StandardErrorCode;
            Message = "Запрос не выполнен";
        }
        public DateTime Timestamp { get; set; }
        public uint ErrorCode { get; set; }
        public string Message { get; set; }
        public string Body { get; set; }
    }
}

/*
 * Exception raised when a message has the wrong size, built like its sibling exceptions with a
 * constant Russian prefix ahead of any caller detail.
 */
using System;
using System.Runtime.Serialization;

namespace EldeRix.Exceptions
{
    [Serializable]
    public class InvalidMessageSizeException : Exception
    {
        public InvalidMessageSizeException()
            : base("Неверный размер сообщения.")
        {
        }

        public InvalidMessageSizeException(string message)
            : base("Неверный размер сообщения. " + message)
        {
        }

        public InvalidMessageSizeException(string message, Exception inner)
            : base("Неверный размер сообщения. " + message, inner)
        {
        }

        /// <summary>
        /// Restores the message stored at serialization time, which already includes the prefix, so
        /// the prefix is not added a second time.
        /// </summary>
        protected InvalidMessageSizeException(SerializationInfo info,
                                   StreamingContext context)
            : base(info, context)
        {
        }
    }
}

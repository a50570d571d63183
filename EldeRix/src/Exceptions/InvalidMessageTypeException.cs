/*
 * Exception raised when a message's type is not the one expected, prefixing a fixed Russian text
 * to any caller detail.
 */
using System;
using System.Runtime.Serialization;

namespace EldeRix.Exceptions
{
    [Serializable]
    public class InvalidMessageTypeException : Exception
    {
        public InvalidMessageTypeException()
            : base("Неверный тип сообщения")
        {
        }

        public InvalidMessageTypeException(string message)
            : base("Неверный тип сообщения" + message)
        {
        }

        public InvalidMessageTypeException(string message, Exception inner)
            : base("Неверный тип сообщения" + message, inner)
        {
        }

        /// <summary>
        /// Deserialization restores the stored message unchanged, because the prefix was already
        /// part of it when the exception was serialized.
        /// </summary>
        protected InvalidMessageTypeException(SerializationInfo info,
                                   StreamingContext context)
            : base(info, context)
        {
        }
    }
}

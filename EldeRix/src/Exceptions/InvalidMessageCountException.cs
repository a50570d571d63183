/*
 * Exception raised when a message counter holds an unexpected value; each constructor prepends a
 * fixed Russian prefix, and the protected one restores instances from serialized data.
 */
using System;
using System.Runtime.Serialization;

namespace EldeRix.Exceptions
{
    [Serializable]
    public class InvalidMessageCountException : Exception
    {
        public InvalidMessageCountException()
            : base("Неверное значение счетчика посылок.")
        {
        }

        public InvalidMessageCountException(string message)
            : base("Неверное значение счетчика посылок. " + message)
        {
        }

        /// <summary>
        /// Keeps the triggering exception as InnerException while still adding the prefix and a
        /// separating space before the caller's text.
        /// </summary>
        public InvalidMessageCountException(string message, Exception inner)
            : base("Неверное значение счетчика посылок. " + message, inner)
        {
        }

        protected InvalidMessageCountException(SerializationInfo info,
                                   StreamingContext context)
            : base(info, context)
        {
        }
    }
}

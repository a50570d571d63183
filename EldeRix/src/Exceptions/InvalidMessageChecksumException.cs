/*
 * Exception raised when a message's checksum does not match, with a fixed Russian prefix on every
 * message it builds and the serializable pattern of attribute plus deserialization constructor.
 */
using System;
using System.Runtime.Serialization;

namespace EldeRix.Exceptions
{
    [Serializable]
    public class InvalidMessageChecksumException : Exception
    {
        public InvalidMessageChecksumException()
            : base("Неверная контрольная сумма сообщения.")
        {
        }

        /// <summary>
        /// The caller's text follows the prefix and a space, so an empty string yields the prefix
        /// with a trailing space.
        /// </summary>
        public InvalidMessageChecksumException(string message) 
            : base("Неверная контрольная сумма сообщения. " + message)
        {
        }

        public InvalidMessageChecksumException(string message, Exception inner)
            : base("Неверная контрольная сумма сообщения. " + message, inner)
        {
        }

        protected InvalidMessageChecksumException(SerializationInfo info,
                                   StreamingContext context)
            : base(info, context)
        {
        }
    }
}

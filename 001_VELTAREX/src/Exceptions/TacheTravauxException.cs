/*
 * Exception type that carries only what Exception carries, so a catch clause can tell this failure
 * apart from others.
 */
using System;
using System.Runtime.Serialization;

namespace VELTAREX.Exceptions
{
    public class TacheTravauxException : Exception
    {
        public TacheTravauxException()
        {
        }

        public TacheTravauxException(string message) : base(message)
        {
        }

        /// <summary>
        /// Keeps the underlying error as InnerException so its stack trace is not lost.
        /// </summary>
        public TacheTravauxException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected TacheTravauxException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}

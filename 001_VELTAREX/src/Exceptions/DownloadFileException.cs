/*
 * Exception type that adds nothing to Exception, so callers can catch this case on its own.
 */
using System;
using System.Runtime.Serialization;

namespace VELTAREX.Exceptions
{
    public class DownloadFileException : Exception
    {
        public DownloadFileException()
        {
        }

        public DownloadFileException(string message) : base(message)
        {
        }

        public DownloadFileException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Rebuilds the exception from serialized state by passing both arguments unchanged to the
        /// base constructor.
        /// </summary>
        protected DownloadFileException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}

/*
 * Exception type with the four usual constructors, each forwarding its arguments to Exception
 * without adding data.
 */
using System;
using System.Runtime.Serialization;

namespace VELTAREX.Exceptions
{
    public class UploadActionException : Exception
    {
        public UploadActionException()
        {
        }

        public UploadActionException(string message) : base(message)
        {
        }

        /// <summary>
        /// Wraps a lower-level error as InnerException, leaving the message free to describe this
        /// case.
        /// </summary>
        public UploadActionException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected UploadActionException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}

/*
 * Exception type that only forwards to Exception; its own type is the only thing that sets it
 * apart when caught.
 */
using System;
using System.Runtime.Serialization;

namespace VELTAREX.Exceptions
{
    public class UploadFileMesureActionException : Exception
    {
        public UploadFileMesureActionException()
        {
        }

        public UploadFileMesureActionException(string message) : base(message)
        {
        }

        public UploadFileMesureActionException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Used when the exception is rebuilt from serialized data; it keeps no extra fields of its
        /// own.
        /// </summary>
        protected UploadFileMesureActionException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}

/*
 * Internal, serializable exception type whose constructors forward message, inner cause or
 * serialized state to Exception unchanged.
 */
using System;
using System.Runtime.Serialization;

namespace VELTAREX.Exceptions
{
    [Serializable]
    class UploadPhotoException : Exception
    {
        public UploadPhotoException()
        {
        }

        public UploadPhotoException(string message) : base(message)
        {
        }

        public UploadPhotoException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Restores the exception from serialized state; the class adds no fields to restore.
        /// </summary>
        protected UploadPhotoException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}

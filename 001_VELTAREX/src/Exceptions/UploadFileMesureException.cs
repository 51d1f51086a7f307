/*
 * Internal exception type, having no access modifier, so only code in the same assembly can throw
 * or catch it by name.
 */
using System;
using System.Runtime.Serialization;

namespace VELTAREX.Exceptions
{
    /// <summary>
    /// Marks the type as serializable, which the protected serialization constructor below relies
    /// on.
    /// </summary>
    [Serializable]
    class UploadFileMesureException : Exception
    {
        public UploadFileMesureException()
        {
        }

        public UploadFileMesureException(string message) : base(message)
        {
        }

        public UploadFileMesureException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected UploadFileMesureException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}

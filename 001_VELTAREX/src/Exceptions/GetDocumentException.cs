/*
 * Exception type with no members of its own; its constructors hand message, inner cause or
 * serialized state straight to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace VELTAREX.Exceptions
{
    public class GetDocumentException : Exception
    {
        public GetDocumentException()
        {
        }

        public GetDocumentException(string message) : base(message)
        {
        }

        public GetDocumentException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Serialization constructor; it is protected, so only a subclass or the serializer can use
        /// it.
        /// </summary>
        protected GetDocumentException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}

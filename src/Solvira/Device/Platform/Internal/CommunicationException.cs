/*
 * Declares an internal, serializable exception type with no members of its own; each constructor
 * passes its arguments unchanged to the matching Exception constructor, including the protected
 * deserialization one.
 */
using System;
using System.IO.Ports;
using System.Runtime.Serialization;

namespace Solvira.Device.Platform
{
    [Serializable]
    internal class CommunicationException : Exception
    {
        public CommunicationException() { }

        public CommunicationException(string message) : base(message) { }

        public CommunicationException(string message, Exception innerException)
            : base(message, innerException) { }

        protected CommunicationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }
}

/*
 * An exception type with the four standard constructors: empty, message only, message with inner
 * exception, and the serialization one.
 */
using System;
using System.Runtime.Serialization;

namespace Brimerel.MIP.Reader.Simulator
{
    [Serializable]
    public class CriticalDeviceException : Exception
    {
        public CriticalDeviceException()
        {
        }

        public CriticalDeviceException(string message) : base(message)
        {
        }

        public CriticalDeviceException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Rebuilds an instance from serialized data, as the Serializable attribute requires.
        /// </summary>
        protected CriticalDeviceException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}

using System;

using VMServerSupport;

namespace VMwareSupport
{
    /// <summary>
    /// This class defines Exceptions specifically for VMwareSupport
    /// </summary>
    public class NoSCSILunFoundException : VMServerException
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public NoSCSILunFoundException() { }

        /// <summary>
        /// Constructor with message
        /// </summary>
        /// <param name="message">The message of the exception</param>
        public NoSCSILunFoundException(string message) : base(message) { }

        /// <summary>
        /// Constructor with message and inner exception
        /// </summary>
        /// <param name="message">The message of the exception</param>
        /// <param name="innerException">The inner exception</param>
        public NoSCSILunFoundException(string message, Exception innerException) : base(message, innerException)
        {
        }

    }
}

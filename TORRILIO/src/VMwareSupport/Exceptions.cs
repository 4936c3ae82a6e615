/*
 * Two exception types derived from ApplicationException, each offering the standard three
 * constructors (none, message, message plus inner exception) and adding no members of their own.
 */
using System;

namespace VMwareSupport
{
    public class VimException : System.ApplicationException
    {
        public VimException() : base()
        {
        }

        public VimException(string message) : base(message)
        {
        }

        /// <summary>
        /// The inner exception keeps the original failure available through InnerException.
        /// </summary>
        public VimException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class NoSCSILunFoundException : System.ApplicationException
    {
        public NoSCSILunFoundException()
            : base()
        {
        }

        public NoSCSILunFoundException(string message)
            : base(message)
        {
        }

        public NoSCSILunFoundException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}

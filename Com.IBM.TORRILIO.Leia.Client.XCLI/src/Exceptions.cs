using System;
using System.Text;

namespace Com.IBM.TORRILIO.Leia.Client.XCLI
{
    /// <summary>
    /// Base exception class. This exception will be thrown if not specific exception is related to the problem.
    /// </summary>
    public class XCLIBaseException : ApplicationException
    {
        /// <summary>
        /// Catching this type also catches the volume, transport and command execution exceptions,
        /// since all derive from it.
        /// </summary>
        public XCLIBaseException() : base() { }
        public XCLIBaseException(string message) : base(message) { }
        public XCLIBaseException(string message, Exception innerException)
            : base(message, innerException)
        {
        }


    }

    /// <summary>
    /// Volume exception class
    /// </summary>
    public class TORRILIOVolumeException : XCLIBaseException
    {
        public TORRILIOVolumeException() : base() { }
        public TORRILIOVolumeException(string message) : base(message) { }
        public TORRILIOVolumeException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }


    /// <summary>
    /// An exception of class XCLITransportException is throwen if some network or transport error (connection failure, client cert/user-password error etc) occurs.
    /// </summary>
    public class XCLITransportException : XCLIBaseException
    {
        public XCLITransportException() : base() { }
        public XCLITransportException(string message) : base(message) { }
        public XCLITransportException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// An exception of class XCLICommandExecutionException is throwen if some error occurs while executing command. 
    /// For example some parameters error.
    /// Exception contains command code name, status code and status description.
    /// </summary>
    public class XCLICommandExecutionException : XCLIBaseException
    {
        /// <summary>
        /// Set only by the two code-and-status constructors. The other constructors leave both
        /// null.
        /// </summary>
        public readonly string commandCode, commandStatusStr;

        public XCLICommandExecutionException() : base() { }
        public XCLICommandExecutionException(string message) : base(message) { }
        public XCLICommandExecutionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }


        /// <summary>
        /// The status text doubles as Message. A null second argument matches both this overload
        /// and the (string, Exception) one, so it needs a cast.
        /// </summary>
        public XCLICommandExecutionException(string commandCode, string commandStatusStr)
            : base(commandStatusStr)
        {
            this.commandCode = commandCode;
            this.commandStatusStr = commandStatusStr;
        }

        /// <summary>
        /// Message here is separate from the status text and does not appear in ToString.
        /// </summary>
        public XCLICommandExecutionException(string commandCode, string commandStatusStr, string message)
            : base(message)
        {
            this.commandCode = commandCode;
            this.commandStatusStr = commandStatusStr;
        }

        /// <summary>
        /// Output holds only the command code and status lines. Message, stack trace and inner
        /// exception are left out. Example: code "X" and status "Y" give "Command Code:X", a line
        /// break, "Y", then a line break.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Command Code:");
            // A null code or status appends just a line break.
            sb.AppendLine(commandCode);
            sb.AppendLine(commandStatusStr);
            return sb.ToString();
        }
    }
}

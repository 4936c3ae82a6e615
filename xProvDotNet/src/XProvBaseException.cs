using System;

namespace xProvDotNet
{
	/// <summary>
	///  A base exception for Torrilio Provider exceptions
	/// </summary>
	public class XProvBaseException : ApplicationException
	{
		public XProvBaseException() : base()
		{
		}

		/// <summary>
		///  A wrapper class for TORRILIO provider exceptions.
		/// </summary>
		/// <param name="message">Exception Message.</param>
		public XProvBaseException(string message) : base(message)
		{
		}
		/// <summary>
		/// A wrapper class for TORRILIO provider exceptions.
		/// </summary>
		/// <param name="message">Exception Message.</param>
		/// <param name="innerException">The inner exception.</param>
		public XProvBaseException(string message, Exception innerException) : base(message,innerException)
		{
		}
	}
}

using log4net;
using System;

namespace VMwareSupport.CredentialStore
{
	/// <summary>
	/// Credential Store exception.
	/// </summary>
	public class VMwareCredentialStoreException : System.ApplicationException
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="VMwareCredentialStoreException"/> class.
		/// </summary>
		public VMwareCredentialStoreException()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="VMwareCredentialStoreException"/> class.
		/// </summary>
		/// <param name="message">The message.</param>
		public VMwareCredentialStoreException(string message)
			: base(message)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="VMwareCredentialStoreException"/> class.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="innerException">The inner exception.</param>
		public VMwareCredentialStoreException(string message, System.Exception innerException)
			: base(message, innerException)
		{
		}
	}
}

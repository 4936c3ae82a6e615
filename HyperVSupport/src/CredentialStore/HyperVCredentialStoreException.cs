namespace HyperVSupport.CredentialStore
{
	/// <summary>
	/// Credential Store exception.
	/// </summary>
	public class HyperVCredentialStoreException : System.ApplicationException
	{
		public HyperVCredentialStoreException(string message)
			: base(message)
		{
		}
	}
}

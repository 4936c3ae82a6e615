namespace HyperVSupport.CredentialStore
{
	/// <summary>
	/// The stored Hyper-V host credential: one domain, user and password.
	/// </summary>
	public interface HyperVICredentialStore
	{
		bool AddPassword(string domain, string username, string password);
		void ClearPasswords();
		string GetDomain();
		string GetUsername();
	}
}

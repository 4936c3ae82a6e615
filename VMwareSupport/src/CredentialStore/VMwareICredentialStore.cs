/*
 * Declares a per-host credential store: add, fetch, remove or clear passwords, read host and
 * username, set timeout, close.
 */
namespace VMwareSupport.CredentialStore
{
    public interface VMwareICredentialStore
    {
        string GetPassword();
        bool AddPassword(string host, string username, string password);
        bool RemovePassword();
        void ClearPasswords();

        string GetHost();
        string GetUsername();

        bool SetTimeout(int timeout);
        int GetTimeout();

        void Close();
    }
}

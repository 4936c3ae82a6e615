/*
 * Holds one Hyper-V host credential in an XML file, through a single instance shared by the
 * process. AddPassword and ClearPasswords each build a new document and save it over the file, so
 * a save always replaces whatever was there. GetDomain and GetUsername load the file afresh on
 * each call. No member here reads the password back.
 */
using System;
using System.IO;
using System.Xml;
using Com.IBM.TORRILIO.Leia.Client.XCLI;

namespace HyperVSupport.CredentialStore
{
	/// <summary>
	/// Keeps the Hyper-V host credential in hypervcredentials.xml, beside vicredentials.xml in the
	/// etc folder beside the assembly's folder, with the password encrypted as the pool file's.
	/// </summary>
	public sealed class HyperVCredentialStore : HyperVICredentialStore
	{
		private const string credentialsElementName = "hypervCredentials";
		private const string credentialEntryElementName = "passwordEntry";
		private const string domainElementName = "domain";
		private const string usernameElementName = "username";
		private const string passwordElementName = "password";

		private static readonly HyperVCredentialStore instance = new HyperVCredentialStore();
		private readonly string _credentialFilePath;

		public static HyperVCredentialStore Instance
		{
			get { return instance; }
		}

		private HyperVCredentialStore()
		{
			string executablePath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
			// GetFullPath folds the "..": an assembly in C:\App\bin gives
			// C:\App\etc\hypervcredentials.xml.
			_credentialFilePath = Path.GetFullPath(Path.Combine(executablePath, Path.Combine("..", Path.Combine("etc", "hypervcredentials.xml"))));
		}

		/// <summary>
		/// Replaces the stored credential.
		/// </summary>
		public bool AddPassword(string domain, string username, string password)
		{
			// The check runs before the file is touched, so a rejected call leaves the earlier
			// credential in place.
			if (String.IsNullOrEmpty(domain) || String.IsNullOrEmpty(username) || String.IsNullOrEmpty(password))
			{
				throw new ArgumentException("Domain, user name and password cannot be empty.");
			}
			XmlDocument document = new XmlDocument();
			XmlElement entry = document.CreateElement(credentialEntryElementName);
			AddElement(entry, domainElementName, domain);
			AddElement(entry, usernameElementName, username);
			AddElement(entry, passwordElementName, P10Client.EncryptPassword(password));
			// The new root gets the single entry, and Save overwrites any existing file, so only
			// one credential is ever kept.
			document.AppendChild(document.CreateElement(credentialsElementName)).AppendChild(entry);
			document.Save(_credentialFilePath);
			return true;
		}

		private static void AddElement(XmlElement entry, string name, string value)
		{
			entry.AppendChild(entry.OwnerDocument.CreateElement(name)).InnerText = value;
		}

		public void ClearPasswords()
		{
			XmlDocument document = new XmlDocument();
			// The file is kept with an empty root rather than deleted, so GetValue later finds the
			// file but no entry and throws.
			document.AppendChild(document.CreateElement(credentialsElementName));
			document.Save(_credentialFilePath);
		}

		public string GetDomain()
		{
			return GetValue(domainElementName);
		}

		public string GetUsername()
		{
			return GetValue(usernameElementName);
		}

		/// <summary>
		/// A missing file, entry or value all end in HyperVCredentialStoreException.
		/// </summary>
		private string GetValue(string name)
		{
			string value = null;
			if (File.Exists(_credentialFilePath))
			{
				XmlDocument document = new XmlDocument();
				document.Load(_credentialFilePath);
				// Gives, for example, /hypervCredentials/passwordEntry/domain; SelectSingleNode
				// takes only the first match.
				XmlNode node = document.SelectSingleNode("/" + credentialsElementName + "/" + credentialEntryElementName + "/" + name);
				value = node == null ? null : node.InnerText;
			}
			// A missing file, a missing element and an empty element all reach this check as null
			// or empty.
			if (String.IsNullOrEmpty(value))
			{
				throw new HyperVCredentialStoreException("The Hyper-V Host " + name + " is empty.");
			}
			return value;
		}
	}
}

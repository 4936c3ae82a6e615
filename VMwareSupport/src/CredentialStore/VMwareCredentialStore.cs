using log4net;
using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using Com.IBM.TORRILIO.Leia.Client.XCLI;

namespace VMwareSupport.CredentialStore
{
	/// <summary>
	/// The credential store that is used to manage credential information.
	/// </summary>
	public sealed class VMwareCredentialStore : VMwareICredentialStore
	{
		/// <summary>
		/// The element name for the credential entry in the xml
		/// </summary>
		private const string credentialEntryElementName = "passwordEntry";

		/// <summary>
		/// The element name for the credentials element in the xml
		/// </summary>
		private const string credentialsElementXPath = "/viCredentials";

		/// <summary>
		/// The xpath to credential element
		/// </summary>
		private const string credentialElementXPath = "/viCredentials/passwordEntry";

		/// <summary>
		/// The host element name
		/// </summary>
		private const string hostElementName = "host";

		/// <summary>
		/// The password element name
		/// </summary>
		private const string passwordElementName = "password";

		/// <summary>
		/// The username element name
		/// </summary>
		private const string usernameElementName = "username";

		/// <summary>
		/// The timeout element name
		/// </summary>
		private const string timeoutElementName = "timeout";

		/// <summary>
		/// The default timeout value in milliseconds.
		/// </summary>
		private const int timeoutValue = 600000; // this is 10 minutes

		/// <summary>
		/// The VI credentials element name
		/// </summary>
		private const string viCredentialsElementName = "viCredentials";

		/// <summary>
		/// The sleep interval if file is locked by another read/write proc/thread
		/// </summary>
		private const int aquireLockSleepIntervalMilliseconds = 500; // 500 ms

		/// <summary>
		/// How long to wait for a file lock
		/// </summary>
		private const int aquireLockTimeoutSeconds = 20;

		/// <summary>
		/// The Xsd that is used to validate the credential xml data.
		/// </summary>
		private const string xsd = @"<xsd:schema xmlns:xsd='http://www.w3.org/2001/XMLSchema'>
        <xsd:element name='viCredentials'>
            <xsd:complexType>
                <xsd:sequence>
                    <xsd:element name='passwordEntry' minOccurs='0' maxOccurs='1'>
                        <xsd:complexType>
                            <xsd:sequence>
                                <xsd:element name='host' minOccurs='0' maxOccurs='1' />
                                <xsd:element name='username' minOccurs='0' maxOccurs='1' />
                                <xsd:element name='password' minOccurs='0' maxOccurs='1' />
                                <xsd:element name='timeout' minOccurs='0' maxOccurs='1' />
                            </xsd:sequence>
                        </xsd:complexType>
                    </xsd:element>
                </xsd:sequence>
            </xsd:complexType>
        </xsd:element>
        </xsd:schema>";

        // The host credential store instance.
        private static readonly VMwareCredentialStore instance = new VMwareCredentialStore();

		/// <summary>
		/// The file that contain the connection information and credentials
		/// </summary>
		private readonly string _credentialFilePath;

		/// <summary>
		/// Whether the object is disposed
		/// </summary>
		private bool _objectAlreadyDisposed;

		/// <summary>
		/// The logger
		/// </summary>
		protected readonly ILog logger;

		/// <summary>
		/// Gets the default credential file path.
		/// </summary>
		/// <value>
		/// The default credential file path.
		/// </value>
		private static string defaultCredentialFilePath
		{
			get
			{
				string executablePath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
				return executablePath
					+ Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + "etc"
					+ Path.DirectorySeparatorChar + "vicredentials.xml";
			}
		}

        /// <summary>
        /// Starts true. LoadCredentialsDocument sets it true again before each load, and it and
        /// ValidationCallBack set it false when that file is invalid.
        /// </summary>
        private bool isValidCredential = true;

		/// <summary>
		/// Initializes a new instance of the <see cref="VMwareCredentialStore"/> class.
		/// </summary>
		public VMwareCredentialStore()
		{
			// The file sits in an etc folder beside the assembly's folder. With the assembly in
			// C:\app\bin, the file is C:\app\etc\vicredentials.xml, and FullName resolves the
			// "..".
			FileInfo file = new FileInfo(System.Environment.ExpandEnvironmentVariables(defaultCredentialFilePath));
			this.logger = LogManager.GetLogger(this.GetType());
			this._credentialFilePath = file.FullName;
			if (!file.Directory.Exists)
			{
				string directory = Path.GetDirectoryName(System.Environment.ExpandEnvironmentVariables(defaultCredentialFilePath));
				// The missing directory is created only when the unresolved directory text matches
				// the resolved one, ignoring case. Otherwise the constructor throws
				// DirectoryNotFoundException.
				if (file.DirectoryName.Equals(directory, StringComparison.OrdinalIgnoreCase))
				{
					file.Directory.Create();
				}
				else
				{
					throw new DirectoryNotFoundException(file.DirectoryName);
				}
			}

            // Runs on every construction, including the static instance. A corrupt file or a lock
            // timeout here surfaces from the first use of Instance as a
            // TypeInitializationException.
            this.TransformOldXML();
		}

		/// <summary>
		/// Transform Old XML to match the new schema
		/// </summary>
		/// <remarks>
		/// Older CLIs will create a credentials file that is out of date
		/// with the current schema. They need to be updated in order for
		/// the PMP to properly find credentials. So whenever the credential
		/// store is created, we will call this method to check to see if the
		/// file is out of date. If it is, we do the transform.
		/// </remarks>
		private void TransformOldXML()
		{
			// If the object has been disposed, throw an error
			if (this._objectAlreadyDisposed)
			{
				this.logger.Info("Credential Store Object is already disposed");
				throw new ObjectDisposedException("CredentialStore");
			}

			// The default timeout value.
			int timeout = timeoutValue;

			// Create an open stream for credential store file.
			FileStream credentialFile = null;
			try
			{
				// If the file already exists, we need to transform it into the
				// new format.
				if (File.Exists(this._credentialFilePath))
				{
					// A missing file needs no upgrade, so only an existing one is opened.
					credentialFile = this.OpenFile(FileShare.ReadWrite);
					XmlDocument credentialsXmlDocument = this.LoadCredentialsDocument(credentialFile);
					if (this.isValidCredential)
					{
						XmlNode node = credentialsXmlDocument.SelectSingleNode(VMwareCredentialStore.credentialElementXPath);
						if (node != null)
						{
							// Old format means host, username and password are present but timeout
							// is not. Such an entry is rebuilt with the 600000 ms default, which
							// is 600000 / 1000 / 60 = 10 minutes.
							if (this.isOldFormat(node))
							{
								logger.Info("Performing transformation.");

								string host = node[VMwareCredentialStore.hostElementName].InnerText;
								string username = node[VMwareCredentialStore.usernameElementName].InnerText;
								string password = node[VMwareCredentialStore.passwordElementName].InnerText;

								node.RemoveAll();
								// The password text is kept as stored and is not passed through
								// EncryptPassword.
								this.FillCredentialNode(node, host, username, password, timeout);
								Array.Clear(password.ToCharArray(), 0, password.Length);

								XmlNode credentialsNode = credentialsXmlDocument.SelectSingleNode(VMwareCredentialStore.credentialsElementXPath);
								// AppendChild on a node already under viCredentials just moves it
								// to the end. The schema allows only one entry, so nothing is
								// reordered.
								credentialsNode.AppendChild(node);

								this.SaveCredentialsDocument(credentialsXmlDocument, credentialFile);
							}
						}
					}
					else
					{
						this.ShowValidationError();
					}
				}
			}
			finally
			{
				if (credentialFile != null)
				{
					credentialFile.Dispose();
				}
			}
		}

		/// <summary>
		/// Determines whether credential information is stored in an old format,
		/// i.e. an entry with host, username and password but without a timeout.
		/// </summary>
		/// <param name="node">The node.</param>
		/// <returns>
		///   <c>true</c> if credential information is stored in old format; otherwise, <c>false</c>.
		/// </returns>
		private bool isOldFormat(XmlNode node)
		{
			bool isOldFormat = true;
			isOldFormat &= (node.Name == VMwareCredentialStore.credentialEntryElementName);
			isOldFormat &= node[VMwareCredentialStore.hostElementName] != null;
			isOldFormat &= node[VMwareCredentialStore.usernameElementName] != null;
			isOldFormat &= node[VMwareCredentialStore.passwordElementName] != null;
			// This differs from IsValidPasswordEntryNode only in the timeout check, so an upgraded
			// entry always passes that check.
			isOldFormat &= node[VMwareCredentialStore.timeoutElementName] == null;

			if (isOldFormat)
			{
				logger.Info("The format of XML file which is used to store VMware credential information is out-of-date.");
			}

			return isOldFormat;
		}

		/// <summary>
		/// Gets the instance.
		/// </summary>
		/// <value>The instance.</value>
		public static VMwareCredentialStore Instance
		{
			get
			{
				// Created once when the type initializes. The public constructor still allows
				// separate instances, each working on the same file.
				return instance;
			}
		}

		/// <summary>
		/// Adds the password.
		/// </summary>
		/// <param name="host">The host name of the ESX/vCenter Host.</param>
		/// <param name="username">The user name for the ESX/vCenter Host.</param>
		/// <param name="password">The password for the ESX/vCenter Host.</param>
		/// <returns><c>True</c> if the operation succeede; otherwise, <c>false</c>.</returns>
		public bool AddPassword(string host, string username, string password)
		{
			// If the object has been disposed, throw an error
			if (this._objectAlreadyDisposed)
			{
				this.logger.Info("Credential Store Object is already disposed");
				throw new ObjectDisposedException("CredentialStore");
			}
			if (String.IsNullOrEmpty(host))
			{
				throw new ArgumentException("Host name cannot be empty.", VMwareCredentialStore.hostElementName);
			}
			if (String.IsNullOrEmpty(username))
			{
				throw new ArgumentException("User name cannot be empty.", VMwareCredentialStore.usernameElementName);
			}
			if (String.IsNullOrEmpty(password))
			{
				throw new ArgumentException("Password cannot be empty.", VMwareCredentialStore.passwordElementName);
			}

			// The default timeout value.
			int timeout = timeoutValue;

			bool result = false;

			// Create an open stream for credential store file.
			FileStream credentialFile = null;
			try
			{
				if (!File.Exists(this._credentialFilePath))
				{
					// Create and close the file first, because OpenFile uses FileMode.Open and
					// would fail on a missing file. The empty file then gets an empty
					// viCredentials root, which the schema accepts.
					using (File.Create(this._credentialFilePath, 8192, FileOptions.RandomAccess))
					{
						// No logging required
					}

					credentialFile = this.OpenFile(FileShare.ReadWrite);
					this.InitializeCredentialsDocument(credentialFile);
				}
				else
				{
					credentialFile = this.OpenFile(FileShare.ReadWrite);
				}

				XmlDocument credentialsXmlDocument = this.LoadCredentialsDocument(credentialFile);

				if (this.isValidCredential)
				{
					XmlNode node = this.GetCredentialNode(credentialsXmlDocument);
					if (node == null)
					{
						node = credentialsXmlDocument.CreateElement(VMwareCredentialStore.credentialEntryElementName);
					}
					else
					{
						// An existing timeout survives a new password; only a new entry gets the
						// default.
						timeout = GetTimeoutInternal(node);

						node.RemoveAll();
					}

					// Only this path encrypts. GetPassword decrypts whatever text is stored, so
					// the password element must hold EncryptPassword output.
					string encryptedPassword = VMwareCredentialStore.EncryptPassword(password);

					this.FillCredentialNode(node, host, username, encryptedPassword, timeout);
					Array.Clear(password.ToCharArray(), 0, password.Length);

					XmlNode credentialsNode = credentialsXmlDocument.SelectSingleNode(VMwareCredentialStore.credentialsElementXPath);
					// A newly created entry is attached here. An existing one is only moved, which
					// leaves the single entry in place.
					credentialsNode.AppendChild(node);

					this.SaveCredentialsDocument(credentialsXmlDocument, credentialFile);

					result = true;
				}
				else
				{
					this.ShowValidationError();
				}
			}
			finally
			{
				if (credentialFile != null)
				{
					credentialFile.Dispose();
				}
			}

			return result;
		}

		/// <summary>
		/// Removes the password.
		/// </summary>
		/// <returns><c>True</c> if the operation succeede; otherwise, <c>false</c>.</returns>
		public bool RemovePassword()
		{
			// If the object has been disposed, throw an error
			if (this._objectAlreadyDisposed)
			{
				this.logger.Info("Credential Store Object is already disposed");
				throw new ObjectDisposedException("CredentialStore");
			}

			// Stays false when the file or the entry is missing, and the file is then left
			// unchanged.
			bool isRemoved = false;
			if (File.Exists(this._credentialFilePath))
			{
				FileStream credentialFile = null;
				try
				{
					credentialFile = this.OpenFile(FileShare.ReadWrite);
					XmlDocument credentialsXmlDocument = this.LoadCredentialsDocument(credentialFile);

					if (this.isValidCredential)
					{
						XmlNode node = this.GetCredentialNode(credentialsXmlDocument);
						if (node != null)
						{
							XmlNode credentialsNode = credentialsXmlDocument.SelectSingleNode(VMwareCredentialStore.credentialsElementXPath);
							credentialsNode.RemoveChild(node);

							this.SaveCredentialsDocument(credentialsXmlDocument, credentialFile);

							isRemoved = true;
						}
					}
					else
					{
						this.ShowValidationError();
					}
				}
				finally
				{
					if (credentialFile != null)
					{
						credentialFile.Dispose();
					}
				}
			}

			return isRemoved;
		}

		/// <summary>
		/// Clears the passwords.
		/// </summary>
		public void ClearPasswords()
		{
			// If the object has been disposed, throw an error
			if (this._objectAlreadyDisposed)
			{
				this.logger.Info("Credential Store Object is already disposed");
				throw new ObjectDisposedException("CredentialStore");
			}

			if (File.Exists(this._credentialFilePath))
			{
				FileStream credentialFile = null;

				try
				{
					credentialFile = this.OpenFile(FileShare.ReadWrite);
					XmlDocument credentialsXmlDocument = this.LoadCredentialsDocument(credentialFile);

					if (this.isValidCredential)
					{
						XmlNode credentialsNode = credentialsXmlDocument.SelectSingleNode(VMwareCredentialStore.credentialsElementXPath);
						XmlNodeList credentialNodes = credentialsXmlDocument.SelectNodes(VMwareCredentialStore.credentialElementXPath);

						// Unlike RemovePassword, an empty store is an error here, whether the file
						// is missing or holds no entry.
						if (credentialNodes.Count == 0)
						{
							throw new VMwareCredentialStoreException("There is no ESXi Server or vCenter Information stored.");
						}

						foreach (XmlNode node in credentialNodes)
						{
							credentialsNode.RemoveChild(node);
						}

						this.SaveCredentialsDocument(credentialsXmlDocument, credentialFile);
					}
					else
					{
						this.ShowValidationError();
					}
				}
				finally
				{
					if (credentialFile != null)
					{
						credentialFile.Dispose();
					}
				}
			}
			else
			{
				throw new VMwareCredentialStoreException("There is no ESXi Server or vCenter Information stored.");
			}
		}

		/// <summary>
		/// Gets the host.
		/// </summary>
		/// <returns>The Host address.</returns>
		public string GetHost()
		{
			// If the object has been disposed, throw an error
			if (this._objectAlreadyDisposed)
			{
				this.logger.Info("Credential Store Object is already disposed");
				throw new ObjectDisposedException("CredentialStore");
			}

			string host = null;
			if (File.Exists(this._credentialFilePath))
			{
				FileStream credentialFile = null;
				try
				{
					credentialFile = this.OpenFile(FileShare.Read);
					XmlDocument credentialsXmlDocument = this.LoadCredentialsDocument(credentialFile);

					if (this.isValidCredential)
					{
						XmlNode node = this.GetCredentialNode(credentialsXmlDocument);
						if (node != null)
						{
							host = node[VMwareCredentialStore.hostElementName].InnerText;
						}
					}
					else
					{
						this.ShowValidationError();
					}
				}
				finally
				{
					if (credentialFile != null)
					{
						credentialFile.Dispose();
					}
				}
			}

			// A missing file, a missing entry and empty text all end in the same exception.
			if (String.IsNullOrEmpty(host))
			{
				this.logger.Error("The ESX/vCenter Host Host-name is empty.");
				throw new VMwareCredentialStoreException("The ESX/vCenter Host Host-name is empty.");
			}

			return host;
		}

		/// <summary>
		/// Gets the username.
		/// </summary>
		/// <returns>The user name for the ESX/vCenter Host.</returns>
		public string GetUsername()
		{
			// If the object has been disposed, throw an error
			if (this._objectAlreadyDisposed)
			{
				this.logger.Info("Credential Store Object is already disposed");
				throw new ObjectDisposedException("CredentialStore");
			}

			string username = null;
			if (File.Exists(this._credentialFilePath))
			{
				FileStream credentialFile = null;
				try
				{
					credentialFile = this.OpenFile(FileShare.Read);
					XmlDocument credentialsXmlDocument = this.LoadCredentialsDocument(credentialFile);

					if (this.isValidCredential)
					{
						XmlNode node = this.GetCredentialNode(credentialsXmlDocument);
						if (node != null)
						{
							username = node[VMwareCredentialStore.usernameElementName].InnerText;
						}
					}
					else
					{
						this.ShowValidationError();
					}
				}
				finally
				{
					if (credentialFile != null)
					{
						credentialFile.Dispose();
					}
				}
			}

			if (String.IsNullOrEmpty(username))
			{
				this.logger.Error("The ESX/vCenter Host Username is empty.");
				throw new VMwareCredentialStoreException("The ESX/vCenter Host Username is empty.");
			}

			return username;
		}

		/// <summary>
		/// Gets the password.
		/// </summary>
		/// <returns>The password for the ESX/vCenter Host.</returns>
		public string GetPassword()
		{
			// If the object has been disposed, throw an error
			if (this._objectAlreadyDisposed)
			{
				this.logger.Info("Credential Store Object is already disposed");
				throw new ObjectDisposedException("CredentialStore");
			}

			string password = null;
			if (File.Exists(this._credentialFilePath))
			{
				FileStream credentialFile = null;
				try
				{
					credentialFile = this.OpenFile(FileShare.Read);
					XmlDocument credentialsXmlDocument = this.LoadCredentialsDocument(credentialFile);

					if (this.isValidCredential)
					{
						XmlNode node = this.GetCredentialNode(credentialsXmlDocument);
						if (node != null)
						{
							// Decrypts the stored text as it is; the result must be non-empty or
							// the call throws below.
							password = VMwareCredentialStore.DecryptPassword(node[VMwareCredentialStore.passwordElementName].InnerText);
						}
					}
					else
					{
						this.ShowValidationError();
					}
				}
				finally
				{
					if (credentialFile != null)
					{
						credentialFile.Dispose();
					}
				}
			}

			if (String.IsNullOrEmpty(password))
			{
				this.logger.Error("The ESX/vCenter Host Password is empty.");
				throw new VMwareCredentialStoreException("The ESX/vCenter Host Password is empty.");
			}

			return password;
		}

		/// <summary>
		/// Sets the timeout.
		/// </summary>
		/// <param name="timeout">The timeout.</param>
		/// <returns><c>true</c> if the operation succeeds; otherwise, <c>false</c>.</returns>
		public bool SetTimeout(Int32 timeout)
		{
			// If the object has been disposed, throw an error
			if (this._objectAlreadyDisposed)
			{
				this.logger.Info("Credential Store Object is already disposed");
				throw new ObjectDisposedException("CredentialStore");
			}

			string host = "";
			string username = "";
			string password = "";

			bool result = false;

			// Create an open stream for credential store file.
			FileStream credentialFile = null;
			try
			{
				if (!File.Exists(this._credentialFilePath))
				{
					using (File.Create(this._credentialFilePath, 8192, FileOptions.RandomAccess))
					{
						// No logging required
					}

					credentialFile = this.OpenFile(FileShare.ReadWrite);
					this.InitializeCredentialsDocument(credentialFile);
				}
				else
				{
					credentialFile = this.OpenFile(FileShare.ReadWrite);
				}

				XmlDocument credentialsXmlDocument = this.LoadCredentialsDocument(credentialFile);

				if (this.isValidCredential)
				{
					XmlNode node = this.GetCredentialNode(credentialsXmlDocument);
					if (node == null)
					{
						node = credentialsXmlDocument.CreateElement(VMwareCredentialStore.credentialEntryElementName);
					}
					else
					{
						// The stored password is copied back still encrypted, so GetPassword keeps
						// working.
						host = node[VMwareCredentialStore.hostElementName].InnerText;
						username = node[VMwareCredentialStore.usernameElementName].InnerText;
						password = node[VMwareCredentialStore.passwordElementName].InnerText;

						node.RemoveAll();
					}

					// With no entry yet, host, username and password are written as empty strings.
					// GetHost, GetUsername and GetPassword then throw until AddPassword fills
					// them. The timeout is not range-checked, and a stored 0 makes GetTimeout
					// throw as if it were missing.
					this.FillCredentialNode(node, host, username, password, timeout);
					Array.Clear(password.ToCharArray(), 0, password.Length);

					XmlNode credentialsNode = credentialsXmlDocument.SelectSingleNode(VMwareCredentialStore.credentialsElementXPath);
					credentialsNode.AppendChild(node);

					this.SaveCredentialsDocument(credentialsXmlDocument, credentialFile);

					result = true;
				}
				else
				{
					this.ShowValidationError();
				}
			}
			finally
			{
				if (credentialFile != null)
				{
					credentialFile.Dispose();
				}
			}

			return result;
		}

		/// <summary>
		/// Gets the timeout.
		/// </summary>
		/// <returns>The timeout value.</returns>
		public Int32 GetTimeout()
		{
			// If the object has been disposed, throw an error
			if (this._objectAlreadyDisposed)
			{
				this.logger.Info("Credential Store Object is already disposed");
				throw new ObjectDisposedException("CredentialStore");
			}
			int timeout = 0;

			if (File.Exists(this._credentialFilePath))
			{
				FileStream credentialFile = null;
				try
				{
					credentialFile = this.OpenFile(FileShare.Read);
					XmlDocument credentialsXmlDocument = this.LoadCredentialsDocument(credentialFile);

					if (this.isValidCredential)
					{
						XmlNode node = this.GetCredentialNode(credentialsXmlDocument);
						if (node != null)
						{
							// Int32.Parse throws FormatException or OverflowException on text that
							// the untyped schema let through.
							timeout = Int32.Parse(node[VMwareCredentialStore.timeoutElementName].InnerText);
						}
					}
					else
					{
						this.ShowValidationError();
					}
				}
				finally
				{
					if (credentialFile != null)
					{
						credentialFile.Dispose();
					}
				}
			}

			// Zero covers a missing file, a missing entry and a stored 0, and all are reported the
			// same way.
			if (timeout == 0)
			{
				this.logger.Error("The ESX/vCenter Host Timeout is empty.");
				throw new VMwareCredentialStoreException("The ESX/vCenter Host Timeout is empty.");
			}

			return timeout;
		}


		/// <summary>
		/// Gets the timeout.
		/// </summary>
		/// <param name="node">the xml node.</param>
		/// <returns>The timeout value.</returns>
		private int GetTimeoutInternal(XmlNode node)
		{
			// Same parse as GetTimeout, so the same FormatException or OverflowException can leave
			// AddPassword before anything is written.
			return Int32.Parse(node[VMwareCredentialStore.timeoutElementName].InnerText);
		}

		/// <summary>
		/// Closes this instance.
		/// </summary>
		public void Close()
		{
			// Dispose only sets the flag, after which every public method throws
			// ObjectDisposedException. Closing Instance affects every user of the shared store.
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Finalizes an instance of the <see cref="VMwareCredentialStore"/> class.
		/// </summary>
		~VMwareCredentialStore()
		{
			// Nothing is released here; only the disposed flag is set.
			this.Dispose(false);
		}

		private void SaveCredentialsDocument(XmlDocument credentialsXmlDocument, Stream credentialFile)
		{
			// Truncate before saving. Otherwise a shorter document would leave the tail of the old
			// content after it, and the file would no longer parse.
			credentialFile.Position = 0;
			credentialFile.SetLength(0);
			// Saves through the same handle that was loaded, so the file stays open from load to
			// save.
			credentialsXmlDocument.Save(credentialFile);
		}

		private void FillCredentialNode(XmlNode element, string host, string username, string password, int timeout)
		{
			XmlElement xmlElement = element.OwnerDocument.CreateElement(VMwareCredentialStore.hostElementName);
			xmlElement.InnerText = host;
			element.AppendChild(xmlElement);

			xmlElement = element.OwnerDocument.CreateElement(VMwareCredentialStore.usernameElementName);
			xmlElement.InnerText = username;
			element.AppendChild(xmlElement);

			xmlElement = element.OwnerDocument.CreateElement(VMwareCredentialStore.passwordElementName);
			xmlElement.InnerText = password;
			element.AppendChild(xmlElement);

			xmlElement = element.OwnerDocument.CreateElement(VMwareCredentialStore.timeoutElementName);
			xmlElement.InnerText = timeout.ToString();
			element.AppendChild(xmlElement);
		}

		/// <summary>
		/// Returns the single passwordEntry, or null only when there is none. An entry missing any
		/// of host, username, password or timeout never yields null, because
		/// IsValidPasswordEntryNode throws first. Callers may therefore index the four children
		/// without null checks.
		/// </summary>
		private XmlNode GetCredentialNode(XmlDocument credentialsXmlDocument)
		{
			XmlNode matchingNode = null;

			XmlNode node = credentialsXmlDocument.SelectSingleNode(VMwareCredentialStore.credentialElementXPath);
			if (node != null)
			{
				if (this.IsValidPasswordEntryNode(node))
				{
					matchingNode = node;
				}
			}
			
			return matchingNode;
		}

		private static string EncryptPassword(string password)
		{
			return P10Client.EncryptPassword(password);
		}

		private static string DecryptPassword(string encryted_password)
		{
			return P10Client.DecryptPassword(encryted_password);
		}

		private void InitializeCredentialsDocument(Stream credentialsFile)
		{
			XmlDocument credentialsXmlDocument = new XmlDocument();
			// A fresh file holds only the declaration and the empty root, which GetCredentialNode
			// treats as no entry.
			credentialsXmlDocument.AppendChild(credentialsXmlDocument.CreateXmlDeclaration("1.0", "UTF-8", null));

			XmlElement element = credentialsXmlDocument.CreateElement(VMwareCredentialStore.viCredentialsElementName);
			credentialsXmlDocument.AppendChild(element);

			this.SaveCredentialsDocument(credentialsXmlDocument, credentialsFile);
		}
		
		private XmlDocument LoadCredentialsDocument(Stream credentialsFile)
		{
			XmlDocument credentialsXmlDocument = new XmlDocument();
			// With no resolver, no external DTD or entity is fetched while parsing.
			credentialsXmlDocument.XmlResolver = null;

			// Rewind first, since the stream may have just been written by
			// InitializeCredentialsDocument and sit at its end.
			credentialsFile.Position = 0;
			this.isValidCredential = true;
			try
			{
				credentialsXmlDocument.Load(credentialsFile);
			}
			catch (XmlException xmlException)
			{
				this.isValidCredential = false;
				this.logger.Error(String.Format("Cannot load credential file! Error message: {0}", xmlException.Message));
				// Returns null on a parse error, so callers must check isValidCredential before
				// using the result.
				return null;
			}

			XmlSchemaSet schemas = new XmlSchemaSet();
			// The empty target namespace matches the un-namespaced elements this class writes. The
			// schema allows one optional passwordEntry whose four children are optional and
			// untyped, so any text passes as a timeout.
			schemas.Add(String.Empty, XmlReader.Create(new StringReader(VMwareCredentialStore.xsd)));

			credentialsXmlDocument.Schemas = schemas;
			ValidationEventHandler eventHandler = new ValidationEventHandler(this.ValidationCallBack);
			// Because a handler is given, Validate reports problems through ValidationCallBack
			// instead of throwing.
			credentialsXmlDocument.Validate(eventHandler);

			return credentialsXmlDocument;
		}

		private void ValidationCallBack(object sender, ValidationEventArgs e)
		{
			// Any validation event, warning or error alike, marks the file invalid.
			this.isValidCredential = false;
			this.logger.Error(String.Format("Validation Error! Error message: {0}", e.Message));
		}

		private void ShowValidationError()
		{
			// This always ends in a throw. Every branch that calls it leaves its method by
			// exception and never returns that method's default result.
			System.Console.WriteLine(String.Format("Error: The credential xml file ({0}) is corrupt!", this._credentialFilePath));
			System.Console.WriteLine("Please remove this file and use MachinePoolCLI to create new credential file.");
			this.logger.Error(String.Format("Error: The credential xml file ({0}) is corrupt!", this._credentialFilePath));
			throw new XmlSchemaValidationException("The credential xml file is not well formed.");
		}

		/// <summary>
		/// Opens the file.
		/// </summary>
		/// <returns>a stream of the opened credentials file</returns>
		private FileStream OpenFile(FileShare fileShare)
		{
			// Every caller opens with ReadWrite access. fileShare only decides what other handles
			// may do meanwhile: Read for the getters, ReadWrite for the writers. FileMode.Open
			// never creates the file.
			FileStream credentialFile;

			// The deadline is fixed once, before the loop. With a 20 second limit and 500 ms
			// pauses that allows about 40 attempts, and the first attempt always runs.
			DateTime tryUntil = DateTime.Now.AddSeconds(VMwareCredentialStore.aquireLockTimeoutSeconds);
			while (true)
			{
				try
				{
					// if we try for longer than the time limit, throw an exception
					if (DateTime.Now > tryUntil)
					{
						throw new TimeoutException("Could not aquire access to credential file: " + this._credentialFilePath + ". Another process/thread has locked the file.");
					}

					// throws an exception if the file locked by another proc/thread
					credentialFile = File.Open(this._credentialFilePath, FileMode.Open, FileAccess.ReadWrite, fileShare);
				}
				catch (Exception e) when (e is UnauthorizedAccessException || (e is IOException && e.HResult == unchecked((int)0x80070020)))
				{
					// UnauthorizedAccessException and a sharing violation (another process or thread
					// holds the file open) are retried. Any other exception from File.Open,
					// including one for a missing file, propagates at once.
					System.Threading.Thread.Sleep(VMwareCredentialStore.aquireLockSleepIntervalMilliseconds);
					continue;
				}
				break;
			}

			return credentialFile;
		}

		/// <summary>
		/// Determines whether [is valid for user credential node] [the specified node].
		/// </summary>
		/// <param name="node">The node.</param>
		/// <returns>
		///   <c>true</c> if [is valid for user credential node] [the specified node]; otherwise, <c>false</c>.
		/// </returns>
		private bool IsValidPasswordEntryNode(XmlNode node)
		{
			bool valid = true;
			valid &= (node.Name == VMwareCredentialStore.credentialEntryElementName);
			valid &= node[VMwareCredentialStore.hostElementName] != null;
			valid &= node[VMwareCredentialStore.usernameElementName] != null;
			valid &= node[VMwareCredentialStore.passwordElementName] != null;
			valid &= node[VMwareCredentialStore.timeoutElementName] != null;

			if (!valid)
			{
				this.ShowValidationError();
			}

			return valid;
		}

		/// <summary>
		/// Releases unmanaged and - optionally - managed resources.
		/// </summary>
		/// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
		private void Dispose(bool disposing)
		{
			this._objectAlreadyDisposed = true;
		}
	}
}

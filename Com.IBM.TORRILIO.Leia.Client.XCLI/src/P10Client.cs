/*
 * Drives an XCLI transport for systems at version 10.0 and above, sending commands built from
 * stored credentials and reading machine identity from their XML replies. The instantiateOverTCP
 * factories build an SSLTCPTransport and call Initialize, which runs config_get and version_get,
 * chooses XPath expressions by the parsed version, and lists OLVM targets from version 11.3 on.
 * Serialize writes serial, username, snapshot flags, the Base64 AES-encrypted password, aserver
 * endpoints and OLVM targets into a machine element. DeSerialize reads that element back into a
 * new client that has not been initialized. Every command overload ends in RunCommand(P10Command),
 * which casts the transport's reply to Response.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using System.Net;
using System.IO;
using System.Globalization;
using log4net;

namespace Com.IBM.TORRILIO.Leia.Client.XCLI
{
    //
	//  Provides XCLI functionality for the TORRILIO Nextra V10 and above.
	//  
	//  To create an instance over TCP, use the static methods etc.
    //	
	//	See Also:
	//		BaseClient
	//		SSLTCPTransport
	public class P10Client:BaseClient
	{		

		public string Username
        { get { return username; }
		}

		/// <summary>
		/// Hides BaseClient.Transport with a typed view; the cast throws InvalidCastException when
		/// the client was built over another IXCLITransport, and RunCommand and Serialize both go
		/// through it.
		/// </summary>
		public SSLTCPTransport Transport
        { get { return (SSLTCPTransport)transport; }
		}

		private readonly string username;

		public string Password
        { get { return password; }
		}

		private readonly string password;
		private string machineLongId;
		private string systemName;
		/// <summary>
		/// Set only as the last step of Initialize, so a client from the constructor or DeSerialize
		/// reports false.
		/// </summary>
		private bool initialized = false;

		public bool Initialized
		{
            get  { return initialized; }
		}


		public string SystemName
        { get  { return systemName; }
		}

		private string systemVersion;		
		/// <summary>
		/// Written as lowercase "true"/"false" by Serialize and read back by DeSerialize, where a
		/// missing attribute means false.
		/// </summary>
		private bool iscreateMirrorSnapshotsEnabled;
		private bool iscreateHASnapshotsEnabled;

		/// <summary>
		/// Compared with the lowercased role value in GetOlvmTargets, so only OLVM entries where
		/// this machine is the source are kept.
		/// </summary>
		private const string olvm_source_machine_tag = "source";

		public string SystemVersion
		{
            get { return systemVersion; }
		}

		public double SystemVersionAsDouble
		{
			get { string[] parts = systemVersion.Split('.'); return double.Parse(parts[0] + "." + (parts.Length > 1 ? parts[1] : "0"), usCulture); }
		}

		public string MachineLongId
		{
            get { return machineLongId; }
		}
		public bool isCreateMirrorSnapshotsEnabled
		{
			get { return iscreateMirrorSnapshotsEnabled; }
			set { iscreateMirrorSnapshotsEnabled = value; }
		}
		public bool isCreateHASnapshotsEnabled
		{
			get { return iscreateHASnapshotsEnabled; }
			set { iscreateHASnapshotsEnabled = value; }
		}

		/// <summary>
		/// Fixed culture so the decimal point in version parsing is always '.', whatever the
		/// thread's current culture.
		/// </summary>
		private CultureInfo usCulture = new CultureInfo("en-US");
		/// <summary>
		/// Returned by reference through OLVM_Targets; GetOlvmTargets clears and refills it, and
		/// DeSerialize replaces it with the list read from the element.
		/// </summary>
		internal List<string> olvm_Targets = new List<string>();
		public List<string> OLVM_Targets
		{
			get { return olvm_Targets; }
		}

		
		/// <summary>
		/// Only stores the credentials used by the overloads that take none; nothing is sent to the
		/// machine until Initialize or a RunCommand call.
		/// </summary>
		public P10Client(IXCLITransport transport, string username,string password)
			:base(transport)
		{
			this.username = username;
			this.password = password;
		}

		#region Serialization
		
		public override string Serialize()
		{
			logger.Debug("Serializing...");

			// The writer is never closed, so the Flush near the end is what pushes its buffered
			// output into this stream before ToArray.
			MemoryStream memoryStream = new MemoryStream();
			
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Indent               = true;
			settings.OmitXmlDeclaration   = true;
			// The result is a bare element with no XML declaration, decoded back to a string with
			// this same ASCII encoding.
			settings.Encoding = System.Text.Encoding.ASCII;

			XmlWriter writer = XmlWriter.Create(memoryStream,settings);

			writer.WriteStartElement("machine");
			writer.WriteAttributeString("serial",MachineSerial);
			writer.WriteAttributeString("username",Username);
			// bool.ToString gives "True"/"False"; lowering gives "true"/"false", which
			// XmlConvert.ToBoolean accepts in DeSerialize.
			writer.WriteAttributeString("create_mirror_snapshots", iscreateMirrorSnapshotsEnabled.ToString().ToLower());
			writer.WriteAttributeString("create_ha_snapshots", iscreateHASnapshotsEnabled.ToString().ToLower());
			try
			{
				// Stored as Base64 of the AES ciphertext; any failure, including a null or empty
				// password that AESCryptor rejects, is rethrown as XCLIBaseException.
				writer.WriteAttributeString("password",EncryptPassword(Password));
			}
			catch(Exception ex)
			{
				throw new XCLIBaseException("Error encrypting password",ex);
			}

			// Each transport endpoint becomes an aserver child holding the numeric address and
			// port, which DeSerialize turns back into endpoints.
			foreach (var aServerEndpoint in Transport.AServers)
			{
				writer.WriteStartElement("aserver");
				writer.WriteAttributeString("hostname",aServerEndpoint.Address.ToString());
				writer.WriteAttributeString("port",aServerEndpoint.Port.ToString());
				writer.WriteEndElement();
			}

			//olvm_Targets
			foreach (var target in OLVM_Targets)
			{
				writer.WriteStartElement("OLVM_Target");
				writer.WriteAttributeString("name", target);
				writer.WriteEndElement();
			}

			// Closes the machine element; without the Flush that follows, memoryStream could still
			// be missing the tail of the XML.
			writer.WriteEndElement();
			writer.Flush();
			
			byte[] serializedBytes = memoryStream.ToArray();
			string serialized = settings.Encoding.GetString(serializedBytes);
			logger.Debug("Serialized Data:" + serialized);
			return serialized;
			
		}

		/// <summary>
		/// Creates a client from a serialized machine element.
		/// </summary>
		/// <param name="machineDef"></param>
		/// <returns></returns>
		public static P10Client DeSerialize(XmlElement machineDef)
		{
			// GetAttribute returns an empty string for a missing attribute, so an absent username
			// or serial becomes "" rather than null.
			string userName = machineDef.GetAttribute("username");
			string password = null;
			bool isSnapshotEnabled;
			bool ishaSnapshotEnabled;

			if (machineDef.HasAttribute("create_mirror_snapshots"))
			{
				// Lowercasing lets "True" parse too, while other text such as "yes" makes
				// XmlConvert.ToBoolean throw FormatException.
				isSnapshotEnabled = XmlConvert.ToBoolean(machineDef.GetAttribute("create_mirror_snapshots").ToLower());
			}
			else
			{
				isSnapshotEnabled = false;
			}
			if (machineDef.HasAttribute("create_ha_snapshots"))
			{
				ishaSnapshotEnabled = XmlConvert.ToBoolean(machineDef.GetAttribute("create_ha_snapshots").ToLower());

			}
			else
			{
				ishaSnapshotEnabled = false;
			}

			try 
			{
				// An absent password attribute gives "", which Base64-decodes to an empty array
				// that AESCryptor rejects, so it ends in XCLIBaseException as well.
				password = DecryptPassword(machineDef.GetAttribute("password"));
			}
			catch(Exception ex)
			{
				throw new XCLIBaseException("Error decrypting password",ex);
			}

			string serial = machineDef.GetAttribute("serial");
		
			//olvm target name
			var olvm_Targets = new List<string>();
			XmlNodeList olvmTargetnodes = machineDef.SelectNodes("OLVM_Target");

			string value;
			// Duplicate names are kept once, in first-seen order; a node without a name attribute
			// throws NullReferenceException.
			foreach (XmlNode node in olvmTargetnodes)
			{
				value = node.Attributes["name"].Value;
				if (!olvm_Targets.Contains(value))
				{ 
					olvm_Targets.Add(value);
				}
			}


			XmlNodeList aserverNodes = machineDef.SelectNodes("aserver");
			int aserversNum = aserverNodes.Count;

			var aServerEndpoints = new List<IPEndPoint>(aserversNum);
			for (int i = 0; i < aserversNum; i++)
			{
				IPAddress ipAddress;
				// Text that is not a literal IP is resolved with DNS and the first returned
				// address is used; a port that is not an integer makes int.Parse throw.
				if (!IPAddress.TryParse(aserverNodes[i].Attributes["hostname"].Value, out ipAddress))
				{
					ipAddress = Dns.GetHostEntry(aserverNodes[i].Attributes["hostname"].Value)
						.AddressList[0];                                //hostname is dns name
				}
				aServerEndpoints.Add(new IPEndPoint(ipAddress, int.Parse(aserverNodes[i].Attributes["port"].Value)));
			}

			// Initialize is not run, so SystemVersion, SystemName and MachineLongId stay null and
			// Initialized stays false until it is called.
			var connection = new SSLTCPTransport(aServerEndpoints);

			return new P10Client(connection,userName,password)
                {
                    MachineSerial = serial, isCreateMirrorSnapshotsEnabled = isSnapshotEnabled, 
                    iscreateHASnapshotsEnabled = ishaSnapshotEnabled, 
                    olvm_Targets = olvm_Targets
                };
			
		}

		/// <summary>
		/// Adds each management address the machine reports as an endpoint on the default XCLI
		/// port; IPAddress.Parse throws if an address is not a literal IP.
		/// </summary>
		private void SyncAserversWithMachine()
		{
			logger.Debug("Syncing aServer addresses with machine...");

			List<string> aServerAddresses = GetMachineAservers();
			
			foreach (string aserverAddress in aServerAddresses)
			{
				var aserverEndpoint = new IPEndPoint(IPAddress.Parse(aserverAddress),Transport.DEFAULT_XCLI_PORT);
				Transport.AddAserver(aserverEndpoint);
			}
		}

		#endregion 

		#region Instantiation
		
		/// <summary>
		/// Only this overload also asks the initialized machine for its management addresses, so
		/// the transport ends up with them besides the single address given.
		/// </summary>
		public static P10Client instantiateOverTCP(string aServer,string username, string password)
		{	
			List<string> aServers = new List<string>();
			aServers.Add(aServer);
			SSLTCPTransport connection = new SSLTCPTransport(aServers);
			P10Client client = new P10Client(connection,username,password);
			client.Initialize();
			client.SyncAserversWithMachine();
			return client;
		}

		/// <summary>
		/// Keeps exactly the given addresses; no management addresses are fetched from the machine.
		/// </summary>
		public static P10Client instantiateOverTCP(List<string> aServers,string username, string password)
		{	
			SSLTCPTransport connection = new SSLTCPTransport(aServers);
			P10Client client = new P10Client(connection,username,password);
			client.Initialize();
			return client;
		}

		public static P10Client instantiateOverTCP(List<IPEndPoint> aServers,string username, string password)
		{	
			SSLTCPTransport connection = new SSLTCPTransport(aServers);
			P10Client client = new P10Client(connection,username,password);
			client.Initialize();
			return client;
		}

		#endregion		

		#region RunCommand 

		public Response RunCommand(string username,string password, string command, StringDictionary commandArgs)
		{
			return RunCommand(new P10Command(username,password,command,commandArgs));
		}

		/// <summary>
		/// All RunCommand overloads end here; the cast throws if the transport returns a
		/// BaseResponse that is not a Response.
		/// </summary>
		public Response RunCommand(P10Command command)
		{
			logger.Info("Running Command:" + command.Repr());
			string xcli_request = command.RawXML;

			return (Response)Transport.sendCommand(xcli_request);
		}

		public Response RunCommand(string username,string password, string command)
		{
			return RunCommand(new P10Command(username,password,command,new StringDictionary()));
		}

		/// <summary>
		/// Uses the client's stored username and password, adding an options dictionary to the
		/// command.
		/// </summary>
		public Response RunCommand(string command, StringDictionary commandArgs,StringDictionary options)
		{
			return RunCommand(new P10Command(username,password,command,commandArgs,options));
		}

		public Response RunCommand(string command, StringDictionary commandArgs)
		{
			return RunCommand(new P10Command(username,password,command,commandArgs));
		}

		public Response RunCommand(string command)
		{
			return RunCommand(new P10Command(username,password,command));
		}
        #endregion
        #region Initalize
        //
        //  Gets the relevant information from the machine and populates properties
        //    
        //  See Also:
        //		GetMachineSerialV10_0(XmlElement)	
        //		GetMachineSerialAboveV10_0(XmlElement)
        //		GetLongMachineIdV10_0(XmlElement)
        //		GetLongMachineIdAboveV10_0(XmlElement)	
        public void Initialize()
		{
			// config_get is fetched first but parsed only after version_get sets systemVersion,
			// because InitializeConfig and GetOlvmTargets branch on SystemVersionAsDouble; if any
			// step throws, initialized stays false.
			logger.Debug("Initializing Client...");
			XmlElement configGetResponse = RunCommand("config_get").ResultXMLElement;
			logger.Debug("RunCommand(\"config_get\").ResultXMLElement complete!");
			systemVersion = GetVersion();
			logger.Debug("GetVersion() complete!");
			logger.Debug("this.systemVersion" + this.systemVersion);
			InitializeConfig(configGetResponse);
			logger.Debug("InitializeConfig(configGetResponse) complete!");
			GetOlvmTargets();
			initialized = true;
			logger.Debug("Initialization Finished.");
		}

		public void GetOlvmTargets()
		{
			olvm_Targets.Clear();
			// A version below 11.3, e.g. 11.2 or 10.1, gets an empty list and olvm_list is never
			// sent.
			if (SystemVersionAsDouble < 11.3)
            {
                //do not support      
                olvm_Targets.Clear();
                return;                
			}			

			try { 
				Response olvmListResponse = RunCommand("olvm_list"); // require 11.3 or later
				XmlElement element = olvmListResponse.ResultXMLElement;
				XmlNodeList olvmNodes = element.SelectNodes("//olvm");

				if (olvmNodes.Count == 0)
				{
					return;
				}

				string value;
				foreach (XmlNode node in olvmNodes)
				{
					// The role match ignores case; an entry missing role or target_name throws
					// NullReferenceException, which the catch below does not handle.
					if (node.SelectSingleNode("role/@value").Value.ToLower().Equals(olvm_source_machine_tag))
					{
						value = node.SelectSingleNode("target_name/@value").Value;
						if (!olvm_Targets.Contains(value))
						{
							olvm_Targets.Add(value);
						}
					}
				}
			
			}	catch (XCLICommandExecutionException ex) {
				// Only command execution failures are absorbed: they are logged, printed to the
				// console, and leave the list empty, so Initialize still completes.
				logger.Debug($"Failed to run olvm_list, Exception: '{ex.Message}'");				
				System.Console.WriteLine($"Warning: Get OLVM Target failed, please make sure the olvm is supported, Warning: {ex.Message}");
				olvm_Targets.Clear();
			}

			return;
		}

        #endregion

        /// <summary>
        /// Returns the aservers as they are configured on the machine
        /// </summary>
        /// <returns></returns>
        public List<string> GetMachineAservers()
		{

			Response response = RunCommand("ipinterface_list");
			XmlElement element = response.ResultXMLElement;
			// Selects the address values of interfaces whose type is Management, anywhere in the
			// reply; empty values are skipped and the rest returned as plain strings.
			XmlNodeList attributeCollection = element.SelectNodes("//ipinterface[type/@value='Management']/address/@value");
			
			List<string> aServerList = new List<string>();

			foreach (XmlAttribute xa in attributeCollection){
                string value = xa.Value;
                if (!String.IsNullOrEmpty(value))
                {
                    aServerList.Add(value);
                }
            }

            return aServerList;
		}

		#region config_get

		private void InitializeConfig(XmlElement configGetResponse)
		{
			logger.Debug("Select SystemVersion");
			
			logger.Debug($"systemVersion.Substring(0, 4) {this.systemVersion}");
			logger.Debug($"SystemVersionAsDouble: {this.SystemVersionAsDouble}");

			// Exact equality holds because the value comes from at most two version parts, e.g.
			// "10.0.2" gives 10.0; 10.0 replies use flat element names, 10.1 and later use config
			// name/value pairs, and anything lower, such as 9.2, throws.
			if (SystemVersionAsDouble == 10.0)
			{
				logger.Debug("InitializeConfigV10_0 Before");
				InitializeConfigV10_0(configGetResponse);
				logger.Debug("InitializeConfigV10_0 Complete");
			
			} else if (SystemVersionAsDouble >= 10.1) {
				logger.Debug("InitializeConfigAboveV10_0 Before");
				InitializeConfigAboveV10_0(configGetResponse);
				logger.Debug("InitializeConfigAboveV10_0 Complete");
			} else{
				logger.Debug("Select throw exception");
				throw new XCLIBaseException("Unsupported version: " + systemVersion);
			}
			
		}

		private void InitializeConfigV10_0(XmlElement configGetResponse)
		{
			// Each lookup throws NullReferenceException when its element is absent, since
			// SelectSingleNode then returns null.
			machineSerial = GetMachineSerialV10_0(configGetResponse);
			machineLongId = GetLongMachineIdV10_0(configGetResponse);
			systemName = GetSystemNameV10_0(configGetResponse);
		}

		private string GetMachineSerialV10_0(XmlElement configGetResponse)
		{
			return configGetResponse.SelectSingleNode("//machine_serial_number/@value").Value;
		}

		private string GetSystemIdV10_0(XmlElement configGetResponse)
		{
			return configGetResponse.SelectSingleNode("//system_id/@value").Value;
		}

		private string GetSystemNameV10_0(XmlElement configGetResponse)
		{
			return configGetResponse.SelectSingleNode("//system_name/@value").Value;
		}

		private string GetLongMachineIdV10_0(XmlElement configGetResponse)
		{
			StringBuilder machineIdBuilder = new StringBuilder();
			// Joins type, model and serial with hyphens, e.g. type "A1", model "B2", serial "123"
			// give "A1-B2-123".
			machineIdBuilder.Append(configGetResponse.SelectSingleNode("//machine_type/@value").Value);
			machineIdBuilder.Append("-");
			machineIdBuilder.Append(configGetResponse.SelectSingleNode("//machine_model/@value").Value);
			machineIdBuilder.Append("-");
			machineIdBuilder.Append(configGetResponse.SelectSingleNode("//machine_serial_number/@value").Value);

			return machineIdBuilder.ToString();
		}

		private void InitializeConfigAboveV10_0(XmlElement configGetResponse)
		{
			logger.Debug("GetMachineSerialAboveV10_0 before");
			machineSerial = GetMachineSerialAboveV10_0(configGetResponse);
			logger.Debug("GetMachineSerialAboveV10_0 complete");
			machineLongId = GetLongMachineIdAboveV10_0(configGetResponse);
			logger.Debug("GetLongMachineIdAboveV10_0 complete");
			systemName = GetSystemNameAboveV10_0(configGetResponse);
			logger.Debug("GetSystemNameAboveV10_0 complete");
		}

		private string GetMachineSerialAboveV10_0(XmlElement configGetResponse)
		{
			logger.Debug("configGetResponse.SelectSingleNode before");
			// An absolute path is evaluated from the root of the response's document, not from the
			// element itself, and picks the value paired with the matching config name.
			return configGetResponse.SelectSingleNode("/command/administrator/command/return/config[name/@value='machine_serial_number']/value/@value").Value;
		}

		private string GetSystemIdV10_1(XmlElement configGetResponse)
		{
			return configGetResponse.SelectSingleNode("/command/administrator/command/return/config[name/@value='system_id']/value/@value").Value;
		}

		private string GetSystemNameAboveV10_0(XmlElement configGetResponse)
		{
			return configGetResponse.SelectSingleNode("/command/administrator/command/return/config[name/@value='system_name']/value/@value").Value;
		}

		private string GetLongMachineIdAboveV10_0(XmlElement configGetResponse)
		{
			StringBuilder machineIdBuilder = new StringBuilder();
			machineIdBuilder.Append(configGetResponse.SelectSingleNode("/command/administrator/command/return/config[name/@value='machine_type']/value/@value").Value);
			machineIdBuilder.Append("-");
			machineIdBuilder.Append(configGetResponse.SelectSingleNode("/command/administrator/command/return/config[name/@value='machine_model']/value/@value").Value);
			machineIdBuilder.Append("-");
			machineIdBuilder.Append(configGetResponse.SelectSingleNode("/command/administrator/command/return/config[name/@value='machine_serial_number']/value/@value").Value);

			return machineIdBuilder.ToString();		
		}

		#endregion 

		#region version_get 
		
		private string GetVersion()
		{
			Response versionResponse = RunCommand("version_get");
			XmlElement element = versionResponse.ResultXMLElement;
			// Searches the whole reply for system_version; a reply without it throws
			// NullReferenceException.
			return element.SelectSingleNode("//system_version/@value").Value;
		}

		#endregion

		/// <summary>
		/// Inverse of EncryptPassword: Base64-decodes, then decrypts with AESCryptor; malformed
		/// Base64 throws FormatException.
		/// </summary>
		public static string DecryptPassword(String encryptedBase64Password)
		{
			//convert ciphertext from base64
			byte[] cipherbytes = Convert.FromBase64String(encryptedBase64Password);

			return AESCryptor.DecryptString(cipherbytes);
		}

		/// <summary>
		/// Encrypts with AESCryptor and Base64-encodes the ciphertext so it fits in an XML
		/// attribute; null or empty input throws ArgumentNullException.
		/// </summary>
		public static string EncryptPassword(String clearTextPassword)
		{
			//cipherbytes contains the encrypted password.
			byte[] cipherbytes = AESCryptor.EncryptString(clearTextPassword);
			//convert to base64
			return Convert.ToBase64String(cipherbytes);
		}


	}
}

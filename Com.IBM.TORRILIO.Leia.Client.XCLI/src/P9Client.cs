using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;

namespace Com.IBM.TORRILIO.Leia.Client.XCLI
{
	//summary 
	//  Provides XCLI functionality over a given transport.
	//
	//  To run this class over TCP use the instantiateOverTCP methods. 
	//  Pass the system's addresses in the aServers argument.
	//
	//	@see  P10Client
	//  @see  BaseClient
	//  @see  TCPTransport

	public class P9Client:BaseClient
	{
		private string systemVersion;

		public string SystemVersion
		{
			get { return systemVersion; }
		}

		public P9Client(IXCLITransport transport):base(transport)
		{
			Initialize();		
		}

	
		/// <summary>
		/// Instatiate P9Client with a TCP transport.
		/// </summary>
		/// <param name="aServers"></param>
		/// <returns></returns>
		public static P9Client instantiateOverTCP(List<string> aServers)
		{	
			TCPTransport transport = new TCPTransport(aServers);
			return new P9Client(transport);
		}

		public static P9Client instantiateOverTCP(List<IPEndPoint> aServers)
		{
			TCPTransport transport = new TCPTransport(aServers);
			return new P9Client(transport);
		}

		public Response RunCommand(string command, StringDictionary commandArgs)
		{
			return RunCommand(new P9Command(command, commandArgs));
		}

		public Response RunCommand(P9Command command)
		{
			logger.Info("Running Command:" + command.Repr());
			
			string xcli_request = command.RawXML;

			return ((Response)Transport.sendCommand(xcli_request));
		}

		public Response RunCommand(string command)
		{
			return RunCommand(new P9Command(command, new StringDictionary()));
		}

		
		private void Initialize()
		{
			logger.Info("Initializing Client...");
			systemVersion = GetVersion();
			machineSerial = GetMachineSerial();
		}

		#region config_get 
		
		/// <summary>
		/// Returns the machine serial.
		/// </summary>
		/// <returns></returns>
		private string GetMachineSerial()
		{
			Response configGetResponse = RunCommand(new P9Command("config_get"));
			return configGetResponse.ResultXMLElement.SelectSingleNode("//machine_id/@value").Value;
		}
		
		#endregion

		#region version_get 
		
		private string GetVersion()
		{
			Response versionResponse = RunCommand(new P9Command("version_get"));
			return versionResponse.ResultXMLElement.SelectSingleNode("//version/@value").Value;
		}

		#endregion

		/// <summary>
		/// Should not be implemented.
		/// </summary>
		/// <returns></returns>
		public override string Serialize()
		{
			logger.Debug("Serializing not implemented here in p9client...");
			return "";
		}

	}
}

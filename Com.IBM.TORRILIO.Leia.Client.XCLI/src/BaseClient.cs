/*
 * Holds the logger, transport and machine serial shared by client subclasses, and sends a
 * command's RawXML through the transport unchanged, returning its response as is. Subclasses
 * supply Serialize and set the serial through its internal setter.
 */
using System;

using log4net;

namespace Com.IBM.TORRILIO.Leia.Client.XCLI
{
	public abstract class BaseClient
	{
		protected readonly ILog logger;
		protected IXCLITransport transport;

		public abstract string Serialize();
		
		public IXCLITransport Transport
        { get { return transport; }
		}

		/// <summary>
		/// The TORRILIO serial number.
		/// </summary>
		protected string machineSerial = null;
		
		/// <summary>
		/// The TORRILIO serial number.
		/// </summary>
		public string MachineSerial
		{
            get { return machineSerial; }
			internal set { this.machineSerial = value; }
		}

		protected BaseClient(IXCLITransport transport)
		{
			logger = LogManager.GetLogger(this.GetType());
			this.transport = transport;
		}

		public BaseResponse RunCommand(BaseCommand command)
		{
			logger.Info("Running Command:" + command.Repr());
			String xcli_request = command.RawXML;

			return transport.sendCommand(xcli_request);
		}	
		
	}		
}

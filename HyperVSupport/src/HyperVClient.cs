using System;
using System.Management;
using log4net;

namespace HyperVSupport
{
	/// <summary>
	/// Checks a Hyper-V host's credential over WMI.
	/// </summary>
	public class HyperVClient
	{
		private static readonly ILog logger = LogManager.GetLogger(typeof(HyperVClient));

		/// <summary>
		/// True when a WMI connection to the Hyper-V host's virtualization namespace opens with the
		/// user and password.
		/// </summary>
		public static bool isValidateHyperVCredential(string user, string password, string domain)
		{
			try
			{
				ConnectionOptions options = new ConnectionOptions();
				options.Username = user;
				options.Password = password;
				ManagementScope scope = new ManagementScope(@"\\" + domain + @"\root\virtualization\v2", options);
				scope.Connect();
				return scope.IsConnected;
			}
			catch (Exception e)
			{
				logger.Error("WMI connection to Hyper-V host " + domain + " failed: " + e.Message);
				return false;
			}
		}
	}
}

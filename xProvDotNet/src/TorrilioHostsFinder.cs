using System;
using System.Collections.Generic;
using System.Management;
using System.Text;
using System.Xml;
using Com.IBM.TORRILIO.Leia.Client.XCLI;

namespace xProvDotNet
{
	/// <summary>
	/// Finds the host entries of the pool's machines that stand for this computer: the hosts whose
	/// ports include one of this computer's initiator ports (FC port WWNs, the iSCSI initiator name).
	/// </summary>
	public class TorrilioHostsFinder
	{
		/// <summary>
		/// This computer's initiator ports, matched against the hosts of the pool's machines.
		/// </summary>
		public class TorrilioHostsCollection
		{
			private readonly List<string> initiatorPorts;
			private readonly MachinePool machinePool;

			public TorrilioHostsCollection(List<string> initiatorPorts, MachinePool machinePool)
			{
				this.initiatorPorts = initiatorPorts;
				this.machinePool = machinePool;
			}

			/// <summary>
			/// The name of the host entry on that machine that holds one of this computer's ports.
			/// </summary>
			public string GetMyTorrilioHostOnMachine(string machineId)
			{
				P10Client machine = machinePool.GetInitializedMachine(machineId);
				XmlElement hosts = machine.RunCommand("host_list").ResultXMLElement;
				foreach (XmlNode host in hosts.SelectNodes("//host"))
				{
					string ports = host.SelectSingleNode("fc_ports/@value").Value + "," + host.SelectSingleNode("iscsi_ports/@value").Value;
					foreach (string port in ports.Split(','))
					{
						if (initiatorPorts.Contains(NormalizePort(port)))
						{
							return host.SelectSingleNode("name/@value").Value;
						}
					}
				}
				throw new TORRILIOVolumeException("No host on machine " + machineId + " holds a port of this computer");
			}
		}

		/// <summary>
		/// Reads this computer's initiator ports over WMI.
		/// </summary>
		public static TorrilioHostsCollection FindConnectedTorrilioHosts()
		{
			List<string> ports = new List<string>();
			ManagementScope scope = new ManagementScope(@"\\.\root\WMI");
			scope.Connect();
			foreach (ManagementObject fcPort in Query(scope, "SELECT Attributes FROM MSFC_FibrePortHBAAttributes"))
			{
				StringBuilder wwn = new StringBuilder();
				foreach (byte b in (byte[])((ManagementBaseObject)fcPort["Attributes"])["PortWWN"])
				{
					wwn.Append(b.ToString("X2"));
				}
				ports.Add(wwn.ToString());
			}
			foreach (ManagementObject initiator in Query(scope, "SELECT iSCSINodeName FROM MSiSCSIInitiator_MethodClass"))
			{
				ports.Add(NormalizePort((string)initiator["iSCSINodeName"]));
			}
			return new TorrilioHostsCollection(ports, new MachinePool(xProvider.MachinePoolConfigFile));
		}

		private static ManagementObjectCollection Query(ManagementScope scope, string query)
		{
			using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query)))
			{
				return searcher.Get();
			}
		}

		/// <summary>
		/// Ports compare without separators or case: "21:00:00:E0" and "210000e0" are one port.
		/// </summary>
		private static string NormalizePort(string port)
		{
			return port.Replace(":", "").Trim().ToUpperInvariant();
		}
	}
}

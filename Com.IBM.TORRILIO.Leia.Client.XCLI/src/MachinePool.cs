using System.Collections.Generic;
using System.Xml;

namespace Com.IBM.TORRILIO.Leia.Client.XCLI
{
	/// <summary>
	/// The machine pool: the systems of the pool file, one machine element each, as
	/// P10Client.Serialize writes it, under one root element.
	/// </summary>
	public class MachinePool
	{
		private const string ROOT_ELEMENT = "machinepool";
		private readonly List<P10Client> machines = new List<P10Client>();
		private string configFile;

		public string ConfigFile
		{
			get { return configFile; }
			set { configFile = value; }
		}

		public List<string> MachineSerials
		{
			get { return machines.ConvertAll(machine => machine.MachineSerial); }
		}

		public P10Client[] Machines
		{
			get { return machines.ToArray(); }
		}

		/// <summary>
		/// The client of the system with that serial, or null.
		/// </summary>
		public P10Client this[string serial]
		{
			get { return machines.Find(machine => machine.MachineSerial == serial); }
		}

		public MachinePool()
		{
		}

		public MachinePool(string configFile)
		{
			this.configFile = configFile;
			XmlDocument document = new XmlDocument();
			document.Load(configFile);
			foreach (XmlElement machineDef in document.DocumentElement.SelectNodes("machine"))
			{
				machines.Add(P10Client.DeSerialize(machineDef));
			}
		}

		public void Add(P10Client client)
		{
			machines.Add(client);
		}

		public bool Remove(string serial)
		{
			return machines.RemoveAll(machine => machine.MachineSerial == serial) > 0;
		}

		public void SaveToFile()
		{
			XmlDocument document = new XmlDocument();
			XmlElement root = document.CreateElement(ROOT_ELEMENT);
			document.AppendChild(root);
			foreach (P10Client machine in machines)
			{
				XmlDocumentFragment machineDef = document.CreateDocumentFragment();
				machineDef.InnerXml = machine.Serialize();
				root.AppendChild(machineDef);
			}
			document.Save(configFile);
		}

		/// <summary>
		/// Flips the mirrored snapshots switch of a system; null for an unknown serial.
		/// </summary>
		public P10Client reverseCreateMirrorSnapshotsEnable(string serial)
		{
			P10Client client = this[serial];
			if (client != null)
			{
				client.isCreateMirrorSnapshotsEnabled = !client.isCreateMirrorSnapshotsEnabled;
			}
			return client;
		}

		/// <summary>
		/// The client of the system with that serial, initialized.
		/// </summary>
		public P10Client GetInitializedMachine(string machineId)
		{
			P10Client client = this[machineId];
			if (client == null)
			{
				throw new XCLIBaseException("Machine " + machineId + " is not in the machine pool");
			}
			if (!client.Initialized)
			{
				client.Initialize();
			}
			return client;
		}
	}
}

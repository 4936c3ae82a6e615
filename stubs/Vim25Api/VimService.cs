// Stand-in for VMware's vSphere web service proxy (VimService) and the vCenter behind it: a plain
// in-memory vCenter serving one inventory, loaded from the XML file that VimService.InventoryFile
// names (by default, the file that the VIM25_INVENTORY environment variable names): one account,
// hosts with their HBAs and SCSI LUNs, and VMs with their IP addresses and devices. A rescan reads
// the host's LUNs from the file again, and ReconfigVM_Task applies device changes to the VM.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Vim25Api
{
	public class VimService
	{
		/// <summary>
		/// The inventory file of the vCenter that every VimService of this process talks to.
		/// </summary>
		public static string InventoryFile = Environment.GetEnvironmentVariable("VIM25_INVENTORY");

		/// <summary>
		/// One inventory is shared by every instance and rebuilt only when InventoryFile changes.
		/// Reconfigurations stay in memory and are never written to the file, unlike a real
		/// vCenter, which keeps them.
		/// </summary>
		private static Inventory inventory;
		private bool loggedIn;

		public string Url;
		/// <summary>
		/// Timeout is stored but never used here, whereas the real proxy applies it to each
		/// request.
		/// </summary>
		public int Timeout;

		private Inventory Vcenter
		{
			get
			{
				if (inventory == null || inventory.File != InventoryFile)
				{
					inventory = new Inventory(InventoryFile);
				}
				Uri url = new Uri(Url);
				if (url.Host != inventory.Address)
				{
					// No network is used: a url whose host differs from the inventory's address
					// fails at once, where the real proxy would try to reach the server.
					throw new System.Net.WebException("Unable to connect to the remote server " + url.Host);
				}
				return inventory;
			}
		}

		private Inventory Session
		{
			get
			{
				if (!loggedIn)
				{
					// Calls made before Login fail with InvalidOperationException here, whereas a
					// real vCenter answers with a NotAuthenticated SOAP fault.
					throw new InvalidOperationException("The session is not authenticated.");
				}
				return Vcenter;
			}
		}

		public ServiceContent RetrieveServiceContent(ManagedObjectReference _this)
		{
			Inventory vcenter = Vcenter;
			return new ServiceContent
			{
				about = new AboutInfo { apiType = vcenter.ApiType },
				searchIndex = Inventory.Reference("SearchIndex", "SearchIndex"),
				propertyCollector = Inventory.Reference("PropertyCollector", "propertyCollector"),
				sessionManager = Inventory.Reference("SessionManager", "SessionManager")
			};
		}

		public UserSession Login(ManagedObjectReference _this, string userName, string password, string locale)
		{
			if (userName != Vcenter.User || password != Vcenter.Password)
			{
				// A wrong login gives InvalidOperationException, not the InvalidLogin SOAP fault
				// of a real vCenter. The locale is ignored.
				throw new InvalidOperationException("Cannot complete login due to an incorrect user name or password.");
			}
			loggedIn = true;
			return new UserSession();
		}

		public void Logout(ManagedObjectReference _this)
		{
			Inventory vcenter = Session;
			loggedIn = false;
		}

		public ObjectContent[] RetrieveProperties(ManagedObjectReference _this, PropertyFilterSpec[] specSet)
		{
			Inventory vcenter = Session;
			List<ObjectContent> contents = new List<ObjectContent>();
			foreach (PropertyFilterSpec spec in specSet)
			{
				foreach (ObjectSpec objectSpec in spec.objectSet)
				{
					contents.Add(new ObjectContent
					{
						propSet = spec.propSet.SelectMany(propertySpec => propertySpec.pathSet)
							.Select(path => new DynamicProperty { val = vcenter.Property(objectSpec.obj, path) }).ToArray()
					});
				}
			}
			return contents.ToArray();
		}

		public ManagedObjectReference FindByIp(ManagedObjectReference _this, ManagedObjectReference datacenter, string ip, bool vmSearch)
		{
			// The datacenter is ignored. A host search (vmSearch false) gives null instead of
			// looking for a host with that address.
			return vmSearch ? Session.FindVmByIp(ip) : null;
		}

		public void RescanAllHba(ManagedObjectReference _this)
		{
			Session.Rescan(_this);
		}

		public ManagedObjectReference ReconfigVM_Task(ManagedObjectReference _this, VirtualMachineConfigSpec spec)
		{
			return Session.Reconfigure(_this, spec);
		}
	}

	/// <summary>
	/// The vCenter's state.
	/// </summary>
	internal class Inventory
	{
		public readonly string File;
		public readonly string Address;
		public readonly string User;
		public readonly string Password;
		public readonly string ApiType;
		private readonly Dictionary<string, XmlElement> hosts = new Dictionary<string, XmlElement>();
		private readonly Dictionary<string, ScsiLun[]> luns = new Dictionary<string, ScsiLun[]>();
		private readonly Dictionary<string, XmlElement> vms = new Dictionary<string, XmlElement>();
		private readonly Dictionary<string, VirtualMachineConfigInfo> configs = new Dictionary<string, VirtualMachineConfigInfo>();
		private readonly Dictionary<string, LocalizedMethodFault> tasks = new Dictionary<string, LocalizedMethodFault>();

		public Inventory(string file)
		{
			File = file;
			XmlElement root = Load().DocumentElement;
			Address = root.GetAttribute("address");
			User = root.GetAttribute("user");
			Password = root.GetAttribute("password");
			ApiType = root.GetAttribute("apiType");
			foreach (XmlElement host in root.SelectNodes("host"))
			{
				hosts[host.GetAttribute("id")] = host;
				luns[host.GetAttribute("id")] = Luns(host);
			}
			foreach (XmlElement vm in root.SelectNodes("vm"))
			{
				vms[vm.GetAttribute("id")] = vm;
				configs[vm.GetAttribute("id")] = Config(vm);
			}
		}

		private XmlDocument Load()
		{
			XmlDocument document = new XmlDocument();
			document.Load(File);
			return document;
		}

		public static ManagedObjectReference Reference(string type, string value)
		{
			return new ManagedObjectReference { type = type, Value = value };
		}

		private static ScsiLun[] Luns(XmlElement host)
		{
			return host.SelectNodes("lun").Cast<XmlElement>().Select(lun => new ScsiLun
			{
				uuid = lun.GetAttribute("uuid"),
				canonicalName = lun.GetAttribute("canonicalName"),
				deviceName = "/vmfs/devices/disks/" + lun.GetAttribute("canonicalName"),
				model = lun.GetAttribute("model")
			}).ToArray();
		}

		private static VirtualMachineConfigInfo Config(XmlElement vm)
		{
			List<VirtualDevice> devices = new List<VirtualDevice>();
			foreach (XmlElement controller in vm.SelectNodes("controller"))
			{
				VirtualController device = (VirtualController)Activator.CreateInstance(Type.GetType("Vim25Api." + controller.GetAttribute("type")));
				device.key = int.Parse(controller.GetAttribute("key"));
				device.busNumber = int.Parse(controller.GetAttribute("bus"));
				device.device = new int[0];
				device.deviceInfo = new Description { label = "SCSI controller " + device.busNumber };
				devices.Add(device);
			}
			foreach (XmlElement disk in vm.SelectNodes("disk"))
			{
				VirtualDisk device = new VirtualDisk
				{
					key = int.Parse(disk.GetAttribute("key")),
					controllerKey = int.Parse(disk.GetAttribute("controller")),
					unitNumber = int.Parse(disk.GetAttribute("unit")),
					capacityInKB = long.Parse(disk.GetAttribute("capacityInKB")),
					backing = new VirtualDeviceFileBackingInfo { fileName = disk.GetAttribute("file") }
				};
				Attach(devices, device);
			}
			return new VirtualMachineConfigInfo
			{
				hardware = new VirtualHardware { device = devices.ToArray() },
				npivPortWorldWideName = vm.HasAttribute("npiv")
					? vm.GetAttribute("npiv").Split(',').Select(wwn => long.Parse(wwn, NumberStyles.HexNumber)).ToArray() : null
			};
		}

		/// <summary>
		/// Adds a disk on a free unit (never 7, the controller's own) of an existing SCSI controller.
		/// </summary>
		private static void Attach(List<VirtualDevice> devices, VirtualDevice disk)
		{
			VirtualController controller = devices.OfType<VirtualSCSIController>().FirstOrDefault(c => c.key == disk.controllerKey);
			if (controller == null)
			{
				throw new InvalidOperationException("No SCSI controller with key " + disk.controllerKey);
			}
			if (disk.unitNumber == 7 || disk.unitNumber < 0 || disk.unitNumber > 15
				|| devices.Any(d => d.controllerKey == disk.controllerKey && d.unitNumber == disk.unitNumber && !(d is VirtualController)))
			{
				throw new InvalidOperationException("Unit " + disk.unitNumber + " of controller " + disk.controllerKey + " is not free");
			}
			disk.deviceInfo = new Description { label = "Hard disk " + (devices.OfType<VirtualDisk>().Count() + 1) };
			controller.device = controller.device.Concat(new[] { disk.key }).ToArray();
			devices.Add(disk);
		}

		private XmlElement Vm(ManagedObjectReference mor)
		{
			if (mor == null || mor.type != "VirtualMachine" || !vms.ContainsKey(mor.Value))
			{
				throw new InvalidOperationException("The object has already been deleted or has not been completely created");
			}
			return vms[mor.Value];
		}

		private XmlElement Host(ManagedObjectReference mor)
		{
			string id = mor.type == "HostStorageSystem" ? mor.Value.Substring("storageSystem-".Length) : mor.Value;
			if (!hosts.ContainsKey(id))
			{
				throw new InvalidOperationException("The object has already been deleted or has not been completely created");
			}
			return hosts[id];
		}

		public object Property(ManagedObjectReference mor, string path)
		{
			switch (mor.type + ":" + path)
			{
				case "VirtualMachine:name":
					return Vm(mor).GetAttribute("name");
				case "VirtualMachine:runtime":
					return new VirtualMachineRuntimeInfo { host = Reference("HostSystem", Vm(mor).GetAttribute("host")) };
				case "VirtualMachine:config":
					Vm(mor);
					return configs[mor.Value];
				case "VirtualMachine:config.npivPortWorldWideName":
					Vm(mor);
					return configs[mor.Value].npivPortWorldWideName;
				case "HostSystem:name":
					return Host(mor).GetAttribute("name");
				case "HostSystem:config.storageDevice.scsiLun":
					return luns[Host(mor).GetAttribute("id")];
				case "HostSystem:configManager.storageSystem":
					return Reference("HostStorageSystem", "storageSystem-" + Host(mor).GetAttribute("id"));
				case "HostSystem:config.storageDevice.hostBusAdapter":
					return Host(mor).SelectNodes("hba").Cast<XmlElement>().Select(hba => hba.GetAttribute("type") == "fc"
						? (HostHostBusAdapter)new HostFibreChannelHba { portWorldWideName = long.Parse(hba.GetAttribute("wwpn"), NumberStyles.HexNumber) }
						: new HostInternetScsiHba { iScsiName = hba.GetAttribute("iqn") }).ToArray();
				case "Task:info.state":
					return tasks[mor.Value] == null ? TaskInfoState.success : TaskInfoState.error;
				case "Task:info.error":
					return tasks[mor.Value];
				default:
					// An unknown property fails with InvalidOperationException, where a real
					// vCenter returns an InvalidProperty SOAP fault.
					throw new InvalidOperationException("InvalidProperty: " + path + " of " + mor.type);
			}
		}

		public ManagedObjectReference FindVmByIp(string ip)
		{
			XmlElement vm = vms.Values.FirstOrDefault(v => v.GetAttribute("ip").Split(',').Contains(ip));
			return vm == null ? null : Reference("VirtualMachine", vm.GetAttribute("id"));
		}

		/// <summary>
		/// Finds the LUNs that the storage now presents to the host: those its entry in the file lists.
		/// </summary>
		public void Rescan(ManagedObjectReference storageSystem)
		{
			string id = Host(storageSystem).GetAttribute("id");
			luns[id] = Luns((XmlElement)Load().DocumentElement.SelectSingleNode("host[@id='" + id + "']"));
		}

		/// <summary>
		/// Applies the device changes to the VM: a task that ends in error leaves the VM as it was.
		/// </summary>
		public ManagedObjectReference Reconfigure(ManagedObjectReference vmMor, VirtualMachineConfigSpec spec)
		{
			XmlElement vm = Vm(vmMor);
			VirtualMachineConfigInfo config = configs[vmMor.Value];
			// The task has already ended when it is returned, so it is never queued or running as
			// a real task can be. Its id counts this inventory's tasks, so the third one is
			// task-3.
			ManagedObjectReference task = Reference("Task", "task-" + (tasks.Count + 1));
			List<VirtualDevice> devices = config.hardware.device.Select(Copy).ToList();
			try
			{
				// Each device that a spec adds has a key of its own: a negative one stands in until
				// vCenter gives the device its key.
				if ((spec.deviceChange ?? new VirtualDeviceConfigSpec[0]).Where(c => c.operation == VirtualDeviceConfigSpecOperation.add).GroupBy(c => c.device.key).Any(g => g.Count() > 1))
				{
					throw new InvalidOperationException("Two new devices share one key");
				}
				foreach (VirtualDeviceConfigSpec change in spec.deviceChange ?? new VirtualDeviceConfigSpec[0])
				{
					if (change.operation == VirtualDeviceConfigSpecOperation.add)
					{
						Add(devices, change.device, vm.GetAttribute("host"));
					}
					else if (change.operation == VirtualDeviceConfigSpecOperation.remove)
					{
						Remove(devices, change.device);
					}
				}
				config.hardware.device = devices.ToArray();
				tasks[task.Value] = null;
			}
			catch (InvalidOperationException e)
			{
				tasks[task.Value] = new LocalizedMethodFault { localizedMessage = e.Message };
			}
			return task;
		}

		private static VirtualDevice Copy(VirtualDevice device)
		{
			VirtualDevice copy = (VirtualDevice)device.GetType().GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(device, null);
			return copy;
		}

		private void Add(List<VirtualDevice> devices, VirtualDevice device, string hostId)
		{
			VirtualController controller = device as VirtualController;
			if (controller != null)
			{
				if (devices.OfType<VirtualSCSIController>().Any(c => c.busNumber == controller.busNumber) || controller.busNumber > 3)
				{
					throw new InvalidOperationException("SCSI bus " + controller.busNumber + " is not free");
				}
				controller.key = Math.Max(1000, devices.OfType<VirtualController>().Select(c => c.key + 1).DefaultIfEmpty(1000).Max());
				controller.device = new int[0];
				controller.deviceInfo = new Description { label = "SCSI controller " + controller.busNumber };
				devices.Add(controller);
				return;
			}
			VirtualDiskRawDiskMappingVer1BackingInfo rdm = device.backing as VirtualDiskRawDiskMappingVer1BackingInfo;
			if (rdm != null)
			{
				ScsiLun lun = luns[hostId].FirstOrDefault(l => l.deviceName == rdm.deviceName);
				if (lun == null)
				{
					throw new InvalidOperationException("The host does not see the device " + rdm.deviceName);
				}
				rdm.lunUuid = lun.uuid;
			}
			device.key = Math.Max(2000, devices.Where(d => !(d is VirtualController)).Select(d => d.key + 1).DefaultIfEmpty(2000).Max());
			Attach(devices, device);
		}

		private static void Remove(List<VirtualDevice> devices, VirtualDevice device)
		{
			VirtualDevice existing = devices.FirstOrDefault(d => d.key == device.key);
			if (existing == null)
			{
				throw new InvalidOperationException("No device with key " + device.key);
			}
			VirtualController controller = existing as VirtualController;
			if (controller != null && controller.device.Length > 0)
			{
				throw new InvalidOperationException("Controller " + controller.key + " still has devices");
			}
			foreach (VirtualController owner in devices.OfType<VirtualController>().Where(c => c.key == existing.controllerKey))
			{
				owner.device = owner.device.Where(key => key != existing.key).ToArray();
			}
			devices.Remove(existing);
		}
	}
}

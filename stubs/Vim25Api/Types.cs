// Stand-in for VMware's vSphere SDK proxy types (namespace Vim25Api), which no registry serves: the
// data types that VMwareSupport reads and builds, with the fields it uses.
namespace Vim25Api
{
	public class ManagedObjectReference
	{
		public string type;
		public string Value;
	}

	public class AboutInfo
	{
		public string apiType;
	}

	public class ServiceContent
	{
		public AboutInfo about;
		public ManagedObjectReference searchIndex;
		public ManagedObjectReference propertyCollector;
		public ManagedObjectReference sessionManager;
	}

	public class UserSession
	{
	}

	public class DynamicProperty
	{
		/// <summary>
		/// Holds only the value; the vSphere type also carries the property's name.
		/// </summary>
		public object val;
	}

	public class ObjectContent
	{
		public DynamicProperty[] propSet;
	}

	public class PropertySpec
	{
		public string type;
		public string[] pathSet;
	}

	public class ObjectSpec
	{
		public ManagedObjectReference obj;
	}

	public class PropertyFilterSpec
	{
		public PropertySpec[] propSet;
		public ObjectSpec[] objectSet;
	}

	public class PropertyFilterUpdate
	{
	}

	public class UpdateSet
	{
	}

	public class ScsiLun
	{
		public string uuid;
		public string canonicalName;
		public string deviceName;
		public string model;
	}

	public class HostHostBusAdapter
	{
	}

	public class HostFibreChannelHba : HostHostBusAdapter
	{
		public long portWorldWideName;
	}

	public class HostInternetScsiHba : HostHostBusAdapter
	{
		public string iScsiName;
	}

	public class VirtualMachineRuntimeInfo
	{
		public ManagedObjectReference host;
	}

	public class Description
	{
		public string label;
	}

	public class VirtualDeviceBackingInfo
	{
	}

	public class VirtualDeviceFileBackingInfo : VirtualDeviceBackingInfo
	{
		public string fileName;
	}

	public class VirtualDiskRawDiskMappingVer1BackingInfo : VirtualDeviceFileBackingInfo
	{
		public string deviceName;
		public string compatibilityMode;
		public string lunUuid;
	}

	/// <summary>
	/// Has only physicalMode; the vSphere API also has virtualMode.
	/// </summary>
	public enum VirtualDiskCompatibilityMode
	{
		physicalMode
	}

	public class VirtualDevice
	{
		public int key;
		public Description deviceInfo;
		public VirtualDeviceBackingInfo backing;
		public int controllerKey;
		public bool controllerKeySpecified;
		public int unitNumber;
		public bool unitNumberSpecified;
	}

	public class VirtualController : VirtualDevice
	{
		public int busNumber;
		public int[] device;
	}

	public class VirtualSCSIController : VirtualController
	{
	}

	public class ParaVirtualSCSIController : VirtualSCSIController
	{
	}

	public class VirtualBusLogicController : VirtualSCSIController
	{
	}

	public class VirtualLsiLogicController : VirtualSCSIController
	{
	}

	public class VirtualLsiLogicSASController : VirtualSCSIController
	{
	}

	public class VirtualDisk : VirtualDevice
	{
		public long capacityInKB;
	}

	public class VirtualHardware
	{
		public VirtualDevice[] device;
	}

	public class VirtualMachineConfigInfo
	{
		public VirtualHardware hardware;
		public long[] npivPortWorldWideName;
	}

	public enum VirtualDeviceConfigSpecOperation
	{
		add,
		remove
	}

	public enum VirtualDeviceConfigSpecFileOperation
	{
		create,
		destroy
	}

	public class VirtualDeviceConfigSpec
	{
		public VirtualDeviceConfigSpecOperation operation;
		public bool operationSpecified;
		public VirtualDeviceConfigSpecFileOperation fileOperation;
		public bool fileOperationSpecified;
		public VirtualDevice device;
	}

	public class VirtualMachineConfigSpec
	{
		public VirtualDeviceConfigSpec[] deviceChange;
	}

	/// <summary>
	/// Has only the two end states; the vSphere API also has queued and running.
	/// </summary>
	public enum TaskInfoState
	{
		success,
		error
	}

	public class LocalizedMethodFault
	{
		public string localizedMessage;
	}
}

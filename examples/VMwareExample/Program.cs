using System;
using Com.IBM.TORRILIO.Leia.Client.XCLI;
using VMwareSupport;
using VMwareSupport.CredentialStore;
using VMwareSupport.VMwareApp;

namespace VMwareExample
{
	/// <summary>
	/// Uses the VMware support library as a caller does: stores the vCenter credential, connects,
	/// finds this VM, its host's ports, and maps a volume of the storage system to the VM as an RDM
	/// disk and back.
	/// Usage: VMwareExample.exe vcenter user password storage-address storage-user storage-password volume
	/// (with the vCenter stand-in, set VIM25_INVENTORY to its inventory file)
	/// </summary>
	public static class Program
	{
		public static void Main(string[] args)
		{
			VMwareICredentialStore store = VMwareCredentialStore.Instance;
			store.AddPassword(args[0], args[1], args[2]);
			store.SetTimeout(60000);
			Console.WriteLine("Stored: " + store.GetHost() + " " + store.GetUsername() + " timeout " + store.GetTimeout());
			AppUtil connection = AppUtil.initialize();
			connection.connect();
			connection.disConnect();
			Console.WriteLine("Connected and disconnected");

			VMwareClient client = new VMwareClient();
			Console.WriteLine("This VM: " + client.VirtualMachine);
			Console.WriteLine("Host HBAs: " + string.Join(", ", client.GetHBAs()));
			Console.WriteLine("NPIV HBAs: " + string.Join(", ", client.GetNPIVHBAs()));
			TorrilioVolume volume = new TorrilioVolume(P10Client.instantiateOverTCP(args[3], args[4], args[5]), args[6]);
			client.AddScsiLunCandidate(volume.WWN, volume);
			client.AddPhDisksToVM();
			Console.WriteLine("Mapped " + volume.Name + " as an RDM disk");
			client.AddScsiLunCandidate(volume.WWN, volume);
			client.RemovePhDisksFromVM();
			Console.WriteLine("Removed " + volume.Name + " from the VM");
			client.ClearConnection();
			store.ClearPasswords();
			Console.WriteLine("Cleared");
		}
	}
}

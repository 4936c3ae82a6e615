using System;
using xProvDotNet;

namespace ProviderExample
{
	/// <summary>
	/// Does what Windows VSS and the native xProv.dll do for one shadow set: points the provider at a
	/// pool file, as the installer does, and calls it through IxProvider, printing each result.
	/// Usage: ProviderExample.exe pool-file volume-lun-serial [restore-target-lun-serial]
	/// </summary>
	public static class Program
	{
		public static void Main(string[] args)
		{
			xProvider.MachinePoolConfigFile = args[0];
			IxProvider provider = new xProvider();
			string volume = args[1];
			Console.WriteLine("Init: " + provider.Init());
			Console.WriteLine("BeginPrepareSnapshot: " + provider.BeginPrepareSnapshot(volume, "{" + Guid.NewGuid() + "}"));
			bool committed = provider.CommitSnapshots();
			Console.WriteLine("CommitSnapshots: " + committed);
			if (!committed)
			{
				// VSS aborts a shadow set whose commit failed, and stops there.
				provider.DeleteAbortedSnapshots();
				Console.WriteLine("DeleteAbortedSnapshots: done");
				return;
			}
			string snapshot = provider.GetSnapshotSerial(volume);
			Console.WriteLine("GetSnapshotSerial: " + snapshot);
			provider.PreMapSnapShots();
			Console.WriteLine("MapSnapShot: " + provider.MapSnapShot(snapshot));
			Console.WriteLine("UnMapSnapShot: " + provider.UnMapSnapShot(snapshot));
			Console.WriteLine("RestoreSnapShot: " + provider.RestoreSnapShot(snapshot));
			Console.WriteLine("RestoreSnapShotToTarget: " + provider.RestoreSnapShotToTarget(snapshot, args.Length > 2 ? args[2] : volume));
			Console.WriteLine("DeleteSnapshot: " + provider.DeleteSnapshot(snapshot));
			provider.DeleteAbortedSnapshots();
			Console.WriteLine("DeleteAbortedSnapshots: done");
			provider.PostFinalCommitSnapshots();
			Console.WriteLine("PostFinalCommitSnapshots: done");
		}
	}
}

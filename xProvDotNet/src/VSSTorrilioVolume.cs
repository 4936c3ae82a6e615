using Com.IBM.TORRILIO.Leia.Client.XCLI;
namespace xProvDotNet
{
	/// <summary>
	/// An TORRILIO volume handled by the VSS provider.
	/// </summary>
	public class VSSTorrilioVolume:TorrilioVolume
	{
		/// <summary>
		/// Prefix for TORRILIO volumes created for VSS snapshots
		/// </summary>
		public static string VSSNamePrefix = "VSS-";
		/// <summary>
		/// A VSS snapshot serial
		/// </summary>
		public string VSSsnapshotSerial = null;
		/// <summary>
		/// VSS Generated snapshot GUID.
		/// </summary>
		public string VSSSnapshotGUID = null;
		/// <summary>
		/// The LUN serial is parsed twice. Its machine id picks the initialized machine from the
		/// pool, and its TORRILIO serial identifies the volume on that machine.
		/// </summary>
		public VSSTorrilioVolume(MachinePool machinePool,string lunSerial):base(machinePool.GetInitializedMachine(TorrilioVolume.ParseScsiLunSerial(lunSerial).machineId),TorrilioVolume.ParseScsiLunSerial(lunSerial).torrilioSerial)
		{
		}
		/// <summary>
		/// Takes a Snapshot of the current volume.
		/// </summary>
		/// <returns>returns a new snapshot TORRILIO volume</returns>
		public TorrilioVolume SnapShot()
		{
			// The name is the prefix plus the VSS GUID, which BeginPrepareSnapshot stores without
			// braces. Delete relies on this prefix.
			string snapShotName = VSSNamePrefix + VSSSnapshotGUID;
			return base.SnapShot(snapShotName);
		}
		/// <summary>
		///  Delete the current TorrilioVolume, and unmaps it from the host if it is mapped.
		/// </summary>
		new public void Delete()
		{
			// Refuses any volume whose name lacks the VSS prefix, so only volumes named like this
			// provider's snapshots can be deleted.
			if (! Name.StartsWith(VSSNamePrefix))
			{
				throw new XCLIBaseException("Attempting to delete a non-vss volume:"+ Name +" Aborting");
			}
			try
			{
				if (TorrilioHost != "")
				{
					//The Snapshot might be mapped, if the DeleteSnapshot call 
					// has arrived before the UnMapSnapShot call.
					//In such cases delete fails so we perform the following here:
					logger.Debug("Unmapping the Snapshot before deleting it");
					base.UnmapFromCurrentHost();
				}
			}
			catch (TORRILIOVolumeException)
			{
				//This is a provider error - delete should work even if snapshot is not mapped.
				string msg = "Unable to unmap a VSS snapshot from current host";
				logger.Fatal(msg);
				throw new TORRILIOVolumeException(msg);
			}
			base.Delete();
		}
	}
}

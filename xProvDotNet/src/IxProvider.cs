/*
 * Declares the IUnknown-based COM interface, with a fixed GUID, through which native code drives
 * snapshot preparation, commit, mapping, deletion and restore by serial. Native callers reach
 * these methods by vtable position, so their order must stay as declared.
 */
using System.Runtime.InteropServices;

namespace xProvDotNet
{
	/// <summary>
	/// The provider as the native xProv.dll calls it through COM.
	/// </summary>
	[Guid("5D4E2A73-8C1B-4F6A-9E0D-3B7C21A4F856"),
		ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IxProvider
	{
		bool Init();
		void PreMapSnapShots();
		bool BeginPrepareSnapshot(string lunSerial, string lunVSSGuid);
		bool CommitSnapshots();
		string GetSnapshotSerial(string volserial);
		void PostFinalCommitSnapshots();
		void DeleteAbortedSnapshots();
		bool DeleteSnapshot(string snapshotserial);
		bool MapSnapShot(string snapshotserial);
		bool UnMapSnapShot(string snapshotSerial);
		[return: MarshalAs(UnmanagedType.Error)]
		bool RestoreSnapShotToTarget(string snapshotSerial, string targetVolumeSerial);
		bool RestoreSnapShot(string snapshotSerial);
	}
}

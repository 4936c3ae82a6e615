using System;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Collections;
using System.Collections.Specialized;
using System.Reflection;
using Microsoft.Win32;
using log4net;
using log4net.Config;
using Com.IBM.TORRILIO.Leia.Client.XCLI;

namespace xProvDotNet
{
	/// <summary>
	/// VSS Provider for TORRILIO, wraps all TORRILIO operations needed for VSS Provider.
	/// </summary>
	[Guid("A378B660-52C8-42c0-B504-F20169481283"),
		ComVisible(true), ClassInterface(ClassInterfaceType.None)]
	public class xProvider : IxProvider
	{
		/// <summary>
		/// Registry value name under registryRoot. The installer writes it through
		/// MachinePoolConfigFile, so both sides use this one name.
		/// </summary>
		static public string MachinePoolRegistryKey = "MachinePoolFilePath";

		/// <summary>
		/// All TORRILIO Volumes (Master volumes that are part of the same VolumeSet) are
		/// indexed in this table as the key is the volume serial, and the data is the TorrilioVolume class.
		/// </summary>
		private Hashtable snaps_by_vol;
		/// <summary>
		/// All TORRILIO snapshots (that are part of the same ShadowSet) are 
		/// indexed in this table, as the key is the snapshot serial, and the
		/// data is the TorrilioVolume class.
		/// </summary>
		private Hashtable volume_by_snapshot;
		/// <summary>
		/// The machine pool is a configured list of Maagenent IPs for each
		/// TORRILIO machine in the system.
		/// </summary>
		private MachinePool machinePool;
		/// <summary>
		/// The provider's logger.
		/// </summary>
		protected ILog logger;
		/// <summary>
		/// get the log4net configuration file path for the vss provider.
		/// </summary>
		public static string LogFile
		{
			get 
			{
				// The log4net file is read from ..\etc relative to this assembly's folder, e.g.
				// "C:\xProv\.Net\xProv.dll" gives "C:\xProv\.Net\..\etc\log4net_conf.xml".
				string assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
				return assemblyFolder + Path.DirectorySeparatorChar + 
					".." + Path.DirectorySeparatorChar +
					"etc" + Path.DirectorySeparatorChar +
					"log4net_conf.xml";
			}
		}
		/// <summary>
		/// Returns a string of the provider registry root (Where machine pool file path is held)
		/// </summary>
		public static string registryRoot
		{
			get
			{
				return Utils.GetAssemblyRegPath(Assembly.GetExecutingAssembly());
			}
		}
		/// <summary>
		/// Gets the current .Net provider Machine Pool config file
		/// </summary>
		public static string MachinePoolConfigFile
		{
			get 
			{
				try 
				{
					// CreateSubKey opens the key or creates it if absent, so a missing value
					// yields null rather than an exception. Registry errors are rethrown as
					// InvalidOperationException.
					using (RegistryKey key = Registry.LocalMachine.CreateSubKey(registryRoot))
					{
						//WARN: This method does NOT normailzed the path, as we cannot guarnet that it
						// it has installer paths.
						string pathMachinePool = (string) key.GetValue(MachinePoolRegistryKey);
						Debug.WriteLine(string.Format("xProvider: StandardFilePath got '{0}' from reg path '{1}'",pathMachinePool,registryRoot));
						return pathMachinePool;
					}
				}
				catch (Exception e) 
				{
					String msg = "Could not find MachinePool configuration file path in registry\nExcpetion:"+e.Message;
					Debug.WriteLine(msg);
					throw new InvalidOperationException(msg,e);
				}
			}
			set
			{
				using (RegistryKey key = Registry.LocalMachine.CreateSubKey(registryRoot))
				{
					key.SetValue(MachinePoolRegistryKey,value,RegistryValueKind.String);
				}
			}
		}

		public xProvider()
		{
			// Configure logging - configure using log4 net file, pointing to installation logs directory
			FileInfo logFileInfo = new FileInfo(LogFile);
			Debug.WriteLine("Setting up log file watcher for:"+LogFile);
			// ConfigureAndWatch reloads the logging settings whenever the file changes, without
			// restarting the service.
			XmlConfigurator.ConfigureAndWatch(logFileInfo);
			logger = LogManager.GetLogger(this.GetType());

			logger.Debug("Initializing...");
		}
		/// <summary>
		///  Find a volume in the volumes cache.
		/// </summary>
		/// <param name="serial">The serial name of the volume to look for  (As found in class fields)</param>
		/// <returns>a TorrilioVolume class, or null if not found</returns>
		protected VSSTorrilioVolume FindByVol(string serial)
		{
			return (VSSTorrilioVolume)snaps_by_vol[serial];
		}
		/// <summary>
		///  Find a snapshot in the snapshot cache
		/// </summary>
		/// <param name="serial">serial of snapshot to find</param>
		/// <returns>a TorrilioVolume class, or null if not found.</returns>
		protected VSSTorrilioVolume FindByClone(string serial)
		{
			return (VSSTorrilioVolume)volume_by_snapshot[serial];
		}
		
		/// <summary>
		/// Runs the given command on selected machine.
		/// </summary>
		/// <param name="machineId">The machine id to run the command on.</param>
		/// <param name="command">The command name.</param>
		/// <param name="args">The command args - a hashtable of arg_name,arg_value</param>
		/// <returns>The XCLI Response of the command.</returns>
		public Response RunCommandOnMachine(string machineId, string command, StringDictionary args)
		{
			// Returns null rather than throwing when the machine id is not in the pool.
			P10Client machine = machinePool[machineId];
			if (machine == null)
			{		
				logger.Error(string.Format("Cannot find configuration for machine {0}",machineId));
				return null;
			}
			else 
			{
				return machine.RunCommand(command,args);
			}
		}	
		
		#region COM Visiable Interface methods

		void IxProvider.PostFinalCommitSnapshots()
		{
			// Both caches hold a single shadow set. They must be emptied here so the next set
			// starts clean.
			logger.Debug("Finalizing ShadowSet and Clearing Internal datastructures...");
			// Need to free memory so that next ShadwSet will work.
			snaps_by_vol.Clear();
			volume_by_snapshot.Clear();
		}
		/// <summary>
		///  The Init method, called by VSS to Initialize the Provider cache.
		/// </summary>
		/// <returns>False if failed, true on success.</returns>
		bool IxProvider.Init()
		{
			logger.Debug("xProvider.Init");

			// Init recreates both caches and reloads the pool. It returns false instead of
			// throwing when the file cannot be read or lists no machines.
			snaps_by_vol = new Hashtable();
			volume_by_snapshot = new Hashtable();

			try 
			{
				machinePool = new MachinePool(MachinePoolConfigFile);
				if (machinePool.MachineSerials.Count == 0)
				{
					logger.Fatal("No Machine definitions found in MachinePoolConfigFile,exiting");
					return false;
				}
			}
			catch (Exception e)
			{
				logger.Fatal(Utils.GenerateUnhandledExceptionErrorMessage(e));
				return false;
			}
			logger.Debug("xProvider.Init end:");
			return true;
		}
		/// <summary>
		///  Not used, NOP
		/// </summary>
		void IxProvider.PreMapSnapShots()
		{
			logger.Debug("Preparing Map Clones"); // NOP
		}

		/// <summary>
		///  Called before ShadowSet creation, adds the volume to the cache.
		/// </summary>
		/// <param name="lunSerial">The serial of the volume to prepare.</param>
		/// <param name="lunVSSGuid">The VSS snapshot GUID.</param>
		/// <returns>true on success, false otherwise.</returns>
		bool IxProvider.BeginPrepareSnapshot(string lunSerial, string lunVSSGuid)
		{
			VSSTorrilioVolume item;
			try
			{
				logger.Debug(string.Format("BeginPrepareSnapshot({0})",lunSerial));
				// A serial already in the cache counts as prepared, so a repeated call for the
				// same LUN returns true without a new volume lookup.
				if (null != FindByVol(lunSerial))
				{
					return true;
				}

				item =  new VSSTorrilioVolume(machinePool,lunSerial);		
					
				// Braces are trimmed from both ends so the GUID can form the snapshot name, e.g.
				// "{A1}" becomes "A1".
				lunVSSGuid = lunVSSGuid.Trim(new Char[] {'{'});
				lunVSSGuid = lunVSSGuid.Trim(new Char[] {'}'});

				logger.Info(string.Format("Preparing LunSerial:{0} , VSSSnapshotGuid:{1}",lunSerial, lunVSSGuid));

				item.VSSSnapshotGUID = lunVSSGuid;
				
				// Snapshot volumes are rejected before being cached, so CommitSnapshots never
				// snaps a snapshot.
				if (item.isSnapShot)
				{
					logger.Error(string.Format("Volume:({0}) is a snapshot device. Snapshot of snapshots are not supported!",item.Name));
					return false;
				}

				// try to store a pointer to it in our hash
				snaps_by_vol[lunSerial] = item;
			}
			catch (TORRILIOVolumeException e)
			{
				logger.Fatal(e.Message);
				return false;
			}
			catch (Exception e)
			{
				logger.Fatal(Utils.GenerateUnhandledExceptionErrorMessage(e));
				return false;
			}

			return true;
		}

		/// <summary>
		/// Called when snapshot creation fails, and provider should clean intermediate structures.
		/// </summary>
		void IxProvider.DeleteAbortedSnapshots()
		{
					
			// Deletes each snapshot taken in this set. A failure is logged and the rest still run,
			// then both caches are cleared.
			foreach (string snapshotserial in volume_by_snapshot.Keys)
			{
				logger.Debug(string.Format("DeleteAbortedSnapshots:snapshotserial:{0}",snapshotserial));
				try 
				{
					VSSTorrilioVolume volume = new VSSTorrilioVolume(machinePool,snapshotserial);
					volume.Delete();
				}
				catch (TORRILIOVolumeException e)
				{
					logger.Fatal(e.Message);
				}
				catch (Exception e)
				{
					logger.Fatal(Utils.GenerateUnhandledExceptionErrorMessage(e));
				}
			}
			// clear the tables
			volume_by_snapshot.Clear();
			snaps_by_vol.Clear();
			// So next ShadowSet can be crearted
		}

		/// <summary>
		/// Commits all Volume snaps, each preped volume must be snapped
		/// successfuly at this point.
		/// </summary>
		/// <returns>true if succedd, false otherwise.</returns>
		bool IxProvider.CommitSnapshots()
		{
			logger.Debug("CommitSnapshots START");
			try
			{		
				// The first failure stops the loop and returns false, leaving the snapshots
				// already taken in volume_by_snapshot for DeleteAbortedSnapshots. Returns false
				// also when nothing was prepared.
				foreach (VSSTorrilioVolume master in snaps_by_vol.Values)
				{
					TorrilioVolume clone = master.SnapShot();
					master.VSSsnapshotSerial = clone.LunSerial;
					// Add the snapshot to the snapshot Hashtable using its serial as the key
					volume_by_snapshot[master.VSSsnapshotSerial] = master;					
				}
				logger.Debug("CommitSnapshot END");				
				return (volume_by_snapshot.Count > 0);
			}
			catch (Exception e)
			{
				logger.Fatal(Utils.GenerateUnhandledExceptionErrorMessage(e));
				return false;
			}
		}
		
		/// <summary>
		/// Returns a given volume VSS snapshot serial, the volume must be preped volume and have
		/// a snapshot associated. That means this should be called 
		/// after a BeginPrepareSnapshot and after successful CommitSnapshot
		/// </summary>
		/// <param name="volserial">The serial of the master volume which we want the snapshot serial for</param>
		/// <returns>A string containing the serial of the snapshot taken for this volume, or null if failure.</returns>
		string IxProvider.GetSnapshotSerial(string volserial)
		{
			Debug.WriteLine(string.Format("GetSnapshotSerial (in {0})",volserial));
			VSSTorrilioVolume volume = FindByVol(volserial);
			if (volume == null) 
			{
				string errmsg = string.Format("GetSnapshotSerial({0}) - could not find volume",volserial);
				logger.Error(errmsg);
				return null;
			}
			// Stays null until CommitSnapshots has snapped this volume.
			string snapshotserial = volume.VSSsnapshotSerial;
			logger.Debug(string.Format("GetSnapshotLunInfo (in {0}, out {1})",volserial,snapshotserial));
			return snapshotserial;
		}

		bool IxProvider.DeleteSnapshot(string snapshotserial)
		{			
			logger.Info(string.Format("DeleteSnapshot ({0})",snapshotserial));

			try
			{
				// Unmap comes before Delete. The cache entry is removed only when both succeed.
				// Exceptions other than TORRILIOVolumeException propagate to the caller.
				VSSTorrilioVolume clone = new VSSTorrilioVolume(machinePool,snapshotserial);
				logger.Debug(string.Format("Unmapping Volume ({0})",snapshotserial));
				clone.UnmapFromCurrentHost();
				clone.Delete();
				// remove it for the clones table
				volume_by_snapshot.Remove(snapshotserial);
				return true;	
			}
			catch (TORRILIOVolumeException e)
			{
				logger.Error(e.Message);
				return false;
			}
		}

		bool IxProvider.MapSnapShot(string snapshotserial)
		{
			try
			{
				logger.Info(string.Format("MapSnapShot ({0})" , snapshotserial));

				VSSTorrilioVolume clone = new VSSTorrilioVolume (machinePool,snapshotserial);
				
				// Maps the snapshot to this computer's host entry on the snapshot's own machine,
				// then unlocks it.
				TorrilioHostsFinder.TorrilioHostsCollection hostsOnMachine = TorrilioHostsFinder.FindConnectedTorrilioHosts();
				string connectedHost = hostsOnMachine.GetMyTorrilioHostOnMachine(clone.MachineId);

				clone.MapToHost(connectedHost);
				// unlock the clone
				logger.Debug("Unlocking snapshot");
				clone.Unlock();			
				return true;	
			}
			catch (TORRILIOVolumeException e)
			{
				logger.Error(e.Message);
				return false;
			}
			catch (Exception e)
			{
				logger.Fatal(Utils.GenerateUnhandledExceptionErrorMessage(e));
				return false;
			}
		}

		/// <summary>
		/// Unmaps the TORRILIO snapshot.
		/// </summary>
		/// <param name="snapshotSerial">The snapshot serial.</param>
		/// <returns>true on success, false otherwize</returns>
		bool IxProvider.UnMapSnapShot(string snapshotSerial)
		{
			try
			{
				logger.Info(string.Format("UnMapSnapShot ({0})",snapshotSerial));

				VSSTorrilioVolume clone = new VSSTorrilioVolume(machinePool,snapshotSerial);

				clone.UnmapFromCurrentHost();
				return true;
			}
			catch (System.Exception e)
			{
				logger.Fatal(Utils.GenerateUnhandledExceptionErrorMessage(e));
				return false;
			}
		}

		[return: MarshalAs(UnmanagedType.Error)]
		bool IxProvider.RestoreSnapShotToTarget(string snapshotSerial,string targetVolumeSerial)
		{
			try
			{
				logger.Info(string.Format("RestoreSnapShot ({0}) to Target Snapshot ({1})",snapshotSerial,targetVolumeSerial));

				VSSTorrilioVolume snapshot = new VSSTorrilioVolume(machinePool,snapshotSerial);
				
				if (!snapshot.isSnapShot)
				{
					logger.Error("Unable to restore volume:" + snapshot.Name + " Expecting a snapshot");
					return false;
				}

				// The target must be on the same machine as the snapshot. The check uses the
				// parsed serial before any lookup of the target volume.
				if (TorrilioVolume.ParseScsiLunSerial(targetVolumeSerial).machineId != snapshot.MachineId)
				{
					logger.Error("Source Snapshot and target Volume reside on different machines, Snapshot Restore across TORRILIO machines is not supported"); 
					return false;
				}


				VSSTorrilioVolume targetVolume = new VSSTorrilioVolume(machinePool,targetVolumeSerial);

				//restore to master
				if (snapshot.MasterVolume == targetVolume.Name)
				{
					snapshot.Restore();
					return true;
				}
				
				if (snapshot.MasterVolume == targetVolume.MasterVolume)
				{
					snapshot.Restore(targetVolume.Name);
				}
				else
				{
					logger.Error("Source Snapshot is not snapshot of the target volume!");
					return false;
				}
				return true;
			}
			catch (TORRILIOVolumeException e)
			{
				logger.Error(e.Message);
				return false;
			}
			catch (Exception e)
			{
				logger.Fatal(Utils.GenerateUnhandledExceptionErrorMessage(e));
				return false;
			}
		}

		bool IxProvider.RestoreSnapShot(string snapshotSerial)
		{			
			try
			{
				logger.Info(string.Format("RestoreSnapShot ({0})",snapshotSerial));

				VSSTorrilioVolume snapshot = new VSSTorrilioVolume(machinePool,snapshotSerial);

				if (!snapshot.isSnapShot)
				{
					logger.Error("Unable to restore volume:" + snapshot.Name + " Expecting a snapshot");
					return false;
				}

				snapshot.Restore();
				return true;
			}
			catch (TORRILIOVolumeException e)
			{
				logger.Error(e.Message);
				return false;
			}
			catch (Exception e)
			{
				logger.Fatal(Utils.GenerateUnhandledExceptionErrorMessage(e));
				return false;
			}
		}		
		#endregion //COM-Visible interface
	} 
}

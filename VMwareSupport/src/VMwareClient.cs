/*
 * Connects to an ESXi server or vCenter and finds the virtual machine this process runs on by
 * looking up the machine's own IP addresses through the search index. It then finds that VM's host
 * and attaches storage LUNs to the VM as physical-mode raw disk mappings, or detaches them.
 * Callers first queue LUNs with AddScsiLunCandidate, which rescans the host's HBAs until each LUN
 * shows up. They then call AddPhDisksToVM or RemovePhDisksFromVM; both empty the queue when they
 * finish. The connection, the VM and host references and the VM name are shared state, and most
 * public entry points check them with Validate and run Initialize again when the check fails.
 * Every VM change is sent as a ReconfigVM_Task and awaited by MonitorTask, and adding disks may
 * first create extra SCSI controllers when the existing ones lack free unit slots.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Net.Sockets;
using VMwareSupport.VMwareApp;
using log4net;
using log4net.Config;
using Vim25Api;
using VMServerSupport;
using Com.IBM.TORRILIO.Leia.Client.XCLI;

namespace VMwareSupport
{
    /// <summary>
    /// Client for one virtual machine, the one whose IP matches this host. The connection and the
    /// VM lookup happen in the constructor, so an instance is usable only if both succeed.
    /// </summary>
    public class VMwareClient : VMServerClient
    {
        /// <summary>
        /// Tells GetVirtualDeviceConfigSpec whether to build add specs (new RDM disks) or remove
        /// specs (existing RDM disks found by LUN uuid).
        /// </summary>
        private enum Operation { add, remove };
        /// <summary>
        /// Bounds both the connection attempts in Initialize and the HBA rescans in
        /// GetVMwareSCSILun.
        /// </summary>
        private const int MAX_RETRY_COUNT = 10;
        /// <summary>
        /// Set by Initialize after a successful connect. Validate treats it as missing if it is
        /// null or its connection reports Disconnected.
        /// </summary>
        private AppUtil appUtil;
        private VMUtils vmUtil;
        /// <summary>
        /// Reference to the VM matched by IP. GetVMachineByIP overwrites it on every lookup, so
        /// after a failed match it is null.
        /// </summary>
        private ManagedObjectReference vmMor;
        /// <summary>
        /// The ESXi host running the VM, read from the VM's runtime info. LUN lookups and HBA
        /// rescans go through it.
        /// </summary>
        private ManagedObjectReference hostMor;
        /// <summary>
        /// Filled from the VM's "name" property together with vmMor. Validate requires it to be
        /// non-empty.
        /// </summary>
        private String virtualMachineName;
        /// <summary>
        /// LUNs queued for the next add or remove, kept unique by LUN uuid. Both AddPhDisksToVM and
        /// RemovePhDisksFromVM empty it in their finally blocks.
        /// </summary>
        private List<VMwareSCSILun> scsiLunCandidates;

        /// <summary>
        /// Null until Initialize has matched a VM by IP.
        /// </summary>
        public override String VirtualMachine
        {
            get
            {
                return virtualMachineName;
            }
        }

        /// <summary>
        /// Connects and locates the VM right away. Any failure there leaves the constructor as a
        /// VimException, so no half-built client is returned.
        /// </summary>
        public VMwareClient()
            : base()
        {
            logger = LogManager.GetLogger(this.GetType());
            scsiLunCandidates = new List<VMwareSCSILun>();
            this.Initialize();
        }

        /// <summary>
        /// Resolves the WWN to a host LUN and queues it. If the lookup fails, the exception from
        /// GetVMwareSCSILun comes out of this call. A LUN whose uuid is already queued is skipped
        /// without error, so adding the same WWN twice queues it once.
        /// </summary>
        public override void AddScsiLunCandidate(String wwn, TorrilioVolume volume)
        {
            if (scsiLunCandidates == null)
            {
                scsiLunCandidates = new List<VMwareSCSILun>();
            }
            VMwareSCSILun vmSCSILun = GetVMwareSCSILun(wwn, volume);
            if (vmSCSILun == null)
            {
                throw new VMServerException(String.Format("Failed to add SCSI Lun {0} into Physical Disks mapping list", wwn));
            }
            // Duplicates are found by uuid, not by WWN text, so two WWN strings that match the
            // same LUN are treated as one.
            foreach (VMwareSCSILun candidate in scsiLunCandidates)
            {
                if (candidate.SCSILun.uuid.Equals(vmSCSILun.SCSILun.uuid))
                {
                    return;
                }
            }
            scsiLunCandidates.Add(vmSCSILun);
        }

        /// <summary>
        /// Called from the finally blocks of both disk operations, so callers must queue candidates
        /// again before each add or remove.
        /// </summary>
        public override void ClearScsiLunCandidates()
        {
            if (scsiLunCandidates != null && scsiLunCandidates.Count != 0)
            {
                scsiLunCandidates.Clear();
            }
        }

        /// <summary>
        /// Makes one lookup, then up to MAX_RETRY_COUNT rescan-and-lookup rounds. For example, a
        /// LUN that appears only after the third rescan costs four lookups and three rescans. If it
        /// is still missing after ten rescans, NoSCSILunFoundException is raised. That error, like
        /// any other here, is wrapped in a VimException that carries the WWN.
        /// </summary>
        private VMwareSCSILun GetVMwareSCSILun(String wwn, TorrilioVolume volume)
        {
            try
            {
                // Reconnects and re-locates the VM first, because hostMor is needed for both the
                // lookup and the rescan.
                if (!this.Validate())
                {
                    this.Initialize();
                }
                ScsiLun scsiLun = null;
                int retryCount = 0;
                scsiLun = this.GetScsiLun(this.hostMor, wwn);
                // A LUN newly presented to the host is often not visible until the HBAs are
                // rescanned, so each failed lookup triggers a full rescan.
                while (scsiLun == null && retryCount < MAX_RETRY_COUNT)
                {
                    RescanAllHBA(hostMor);
                    retryCount++;
                    scsiLun = this.GetScsiLun(this.hostMor, wwn);
                }
                if (scsiLun == null)
                {
                    throw new NoSCSILunFoundException("No SCSI Lun on ESXi server matches TORRILIO Volume " + wwn);
                }
                return new VMwareSCSILun(scsiLun, volume);
            }
            catch (Exception e)
            {
                throw new VimException(String.Format("Error getting VMware SCSI Lun for TORRILIO volume ({0})", wwn), e);
            }
        }

        /// <summary>
        /// Works in two phases. First it connects, retrying only on VimException; any other
        /// exception type leaves the loop and the method at once. Then it reads the API type, finds
        /// this VM through the search index using the local IP addresses, and reads the VM's host
        /// reference. Errors in the second phase are wrapped in one VimException whose message
        /// includes the inner message.
        /// </summary>
        private void Initialize()
        {
            logger.Debug("Initialize VMware Support Utilies...");            
            int retryCount = 0;
            // Each failed attempt creates a fresh AppUtil before connecting again, so no half-open
            // connection object is reused.
            while (retryCount < MAX_RETRY_COUNT)
            {
                try
                {
                    this.appUtil = AppUtil.initialize();
                    logger.Debug("Initialized App utilies..");
                    this.appUtil.connect();
                    logger.Debug("Established connection to ESXi server..");                    
                }
                catch (VimException e)
                {
                    logger.Error(e.Message);
                    retryCount++;
                    continue;
                }
                // Reached only after connect returns without throwing, which ends the retries on
                // the first success.
                break;
            }
            // retryCount reaches MAX_RETRY_COUNT only when all ten attempts threw.
            if (retryCount == MAX_RETRY_COUNT)
            {
                throw new VimException("Finally failed to connect to ESXi Server or vCenter, please check ESXi Server is active or vCenter Server is started.");    
            }

            try
            {
                this.vmUtil = new VMUtils(appUtil);
                String apiType = appUtil.getConnection()._sic.about.apiType;                
                logger.Debug("Api Type is " + apiType);

                ManagedObjectReference searchIndexMor = appUtil._connection._sic.searchIndex;
                logger.Debug("Initialized Managed Object Reference: searchIndex");
                
                // find out correct IP address to get current VMware Virtual Machine
                IPAddress[] ipHost = Dns.GetHostAddresses(Dns.GetHostName());
                // The first local address that the server maps to a VM wins. Addresses the server
                // does not know, such as loopback or other adapters, simply return no match.
                foreach (IPAddress ipa in ipHost)
                {
                    logger.Debug(String.Format("Found Current VirtualMachine IP : ({0})", ipa.ToString()));
                    if (this.GetVMachineByIP(ipa.ToString(), searchIndexMor))
                    {
                        logger.Debug("Found matched MOR of Virtual Machine");
                        break;
                    }
                }                
                // Null here means no local address matched, because each call to GetVMachineByIP
                // replaces vmMor with its own result.
                if (this.vmMor == null)
                {
                    throw new VimException(String.Format("Can not find VMMOR according the IP(s), please make sure the VMware tools has been installed on current Virtual Machine"));
                }

                DynamicProperty[] vmRuntimeDynamicPro = GetDynamicProarray(vmMor, "runtime");                   
                // Only the first returned property is read, the single requested "runtime" value.
                // Its host field names the ESXi host currently running the VM.
                VirtualMachineRuntimeInfo virtualMachineRuntime = (VirtualMachineRuntimeInfo)vmRuntimeDynamicPro[0].val;
                this.hostMor = virtualMachineRuntime.host;
                if (this.hostMor == null)
                {
                    throw new VimException("Error getting host managed object reference for VM:" + virtualMachineName);
                }
                logger.Debug("Initialized Managed Object Reference : host");
            }
            catch (Exception e)
            {
                throw new VimException("Error initializing vmware support utilies: " + e.Message, e);
            }
        }

        /// <summary>
        /// Disconnects only when Validate passes, so a client that never fully initialized is left
        /// alone. The fields are not reset, so later calls still go through Validate and may run
        /// Initialize again.
        /// </summary>
        public override void ClearConnection()
        {
            logger.Debug("Clearing connection to VMware ESXi Server or vCenter");
            try
            {
                if (this.Validate())
                {
                    appUtil.disConnect();
                }
            }
            catch (Exception e)
            {
                throw new VimException("Error clearring connection", e);
            }
            logger.Debug("Successfully cleared connection to VMware ESXi Server or vCenter");
        }

        /// <summary>
        /// Asks the search index for a VM by IP. With a null datacenter and vmSearch set to true,
        /// the search covers VMs across the whole inventory. On a match it also reads and stores
        /// the VM's name; on no match vmMor is left null and false is returned.
        /// </summary>
        private bool GetVMachineByIP(String ip, ManagedObjectReference searchIndexMor)
        {
            try
            {
                // get VM Reference based on IP Address
                this.vmMor = this.appUtil.getConnection().Service.FindByIp(searchIndexMor, null, ip, true);
                if (this.vmMor != null)
                {
                    DynamicProperty[] vmDynamicPro = GetDynamicProarray(this.vmMor, "name");
                    this.virtualMachineName = vmDynamicPro[0].val.ToString();
                    logger.Debug("Found matched VM MOR, virtual machine name: " + virtualMachineName);
                    return true;
                }
                logger.Debug("Failed to find matched VM MOR");
                return false;
            }
            catch (Exception e)
            {
                throw new VimException("Error Get VM Mor by IP: " + e.Message, e);
            }
        }

        /// <summary>
        /// Lists the host's storage adapter identifiers. For Fibre Channel adapters this is the
        /// port WWN as uppercase hex with no leading zeros or prefix, so 0x20000025B5000001 becomes
        /// "20000025B5000001". For iSCSI adapters it is the iSCSI name. Adapters of any other type
        /// are left out.
        /// </summary>
        public override List<String> GetHBAs()
        {
            List<String> hbaPorts = new List<String>();
            try
            {
                logger.Debug("Getting HBA ports of ESX(i) server....");
                if (!this.Validate())
                {
                    this.Initialize();
                }
                DynamicProperty[] prop = GetDynamicProarray(this.hostMor, "config.storageDevice.hostBusAdapter");
                logger.Debug("Initialized HBA array of ESXi host");
                HostHostBusAdapter[] hbas = (HostHostBusAdapter[])prop[0].val;
                foreach (HostHostBusAdapter hba in hbas)
                {
                    // Compares the exact runtime type name, so only objects whose concrete type is
                    // HostFibreChannelHba or HostInternetScsiHba are listed.
                    if (hba.GetType().Name.Equals("HostFibreChannelHba"))
                    {
                        HostFibreChannelHba hfc = (HostFibreChannelHba)hba;
                        String portName = hfc.portWorldWideName.ToString("X");
                        hbaPorts.Add(portName);
                        logger.Debug(String.Format("{0} has been added into list as FC port", portName));
                    }
                    else if (hba.GetType().Name.Equals("HostInternetScsiHba"))
                    {
                        HostInternetScsiHba his = (HostInternetScsiHba)hba;
                        hbaPorts.Add(his.iScsiName);
                        logger.Debug(String.Format("{0} has been added into list as ISCSI port", his.iScsiName));                        
                    }
                }
                return hbaPorts;
            }
            catch (Exception e)
            {
                throw new VimException("Error getting HBA ports of ESX(i) server: ", e);
            }
        }

        /// <summary>
        /// Returns the NPIV port WWNs set in the VM's own configuration, formatted the same way as
        /// the Fibre Channel ports in GetHBAs.
        /// </summary>
        public override List<String> GetNPIVHBAs()
        {
            List<String> hbaPorts = new List<String>();
            try
            {
                logger.Debug("Getting NPIV HBA ports of virtual machine....");
                if (!this.Validate())
                {
                    this.Initialize();
                }
                DynamicProperty[] prop = GetDynamicProarray(this.vmMor, "config.npivPortWorldWideName");
                logger.Debug("Initialized NPIV HBA array of virtual machine.");                
                long[] hbas = (long[])prop[0].val;                
                foreach (long hba in hbas)
                {
                    String portName = hba.ToString("X");
                    hbaPorts.Add(portName);
                    logger.Debug(String.Format("{0} has been added into list as FC port", portName));
                }
                return hbaPorts;
            }
            catch (Exception e)
            {
                throw new VimException("Error getting NPIV HBA ports of virtual machine: ", e);
            }
        }
                
        /// <summary>
        /// Reads the host's full LUN list on every call and returns the first LUN that matches, or
        /// null when none matches or hostMor is null. The property read happens before the try
        /// block, so failures while fetching the list reach the caller unwrapped. Only errors while
        /// walking the list are wrapped with the WWN.
        /// </summary>
        private ScsiLun GetScsiLun(ManagedObjectReference hostMor, String vol_wwn)
        {
            logger.Debug(String.Format("Get SCSI Lun for volume {0}", vol_wwn));
            Regex r;
            Regex r2;
            if (hostMor != null)
            {
                DynamicProperty[] deviceProp = GetDynamicProarray(hostMor, "config.storageDevice.scsiLun");
                ScsiLun[] luns = (ScsiLun[])deviceProp[0].val;
                try
                {                    
                    if (luns != null && luns.Length > 0)
                    {
                        foreach (ScsiLun l in luns)
                        {
                            // Model, canonical name and uuid are trimmed before matching and
                            // logging, because these strings can carry padding.
                            String model = l.model.Trim();
                            String canonicalName = l.canonicalName.Trim();
                            String uuid = l.uuid.Trim();
                            // A LUN counts as a match only when its model contains 2810TORRILIO and its
                            // canonical name contains the volume WWN, both compared without regard
                            // to case. The WWN is used as a regex pattern, so any regex
                            // metacharacters in it would change the match.
                            r = new Regex("2810TORRILIO", RegexOptions.IgnoreCase);
                            r2 = new Regex(vol_wwn, RegexOptions.IgnoreCase);
                            logger.Debug(String.Format("SCSI LUN: Model ({0}), CanonicalName ({1}), UUID ({2})", model, canonicalName, uuid));
                            if (r.IsMatch(model) && r2.IsMatch(canonicalName))
                            {
                                logger.Info(String.Format("Found matched LUN: Model ({0}), CanonicalName ({1}), UUID ({2})", model, canonicalName, uuid));
                                return l;
                            }
                        }
                    }
                    logger.Debug(String.Format("Can not find any LUN matching wwn ({0}), return null object", vol_wwn));
                    return null;
                }
                catch (Exception e)
                {
                    throw new VimException(String.Format("Error traversing SCSI Lun for TORRILIO volume ({0}) ", vol_wwn), e);
                }
            }
            else
            {                
                logger.Debug("Managed Object Reference of host is null in GetLunUUIDFromWWN");
                return null;
            }
        }

        /// <summary>
        /// True when the LUN's uuid equals the lunUuid of any raw disk mapping currently attached
        /// to the VM. Each call reads the VM config again, so the answer reflects the server's
        /// state at that moment.
        /// </summary>
        public bool IsRDMToVM(VMwareSCSILun snapshot)
        {
            try
            {
                if (!this.Validate())
                {
                    this.Initialize();
                }
                logger.Debug("Checking if snapshot is RDM to VM");            
                List<String> rdmUUIDs = GetRDMListForCurrentVM();
                if (rdmUUIDs.Count == 0)
                {
                    return false;
                }            
                return rdmUUIDs.Contains(snapshot.SCSILun.uuid);
            }
            catch (Exception e)
            {
                throw new VimException("Error occured: IsRDMToVM", e);
            }
        }

        /// <summary>
        /// Errors are logged and passed on, so a failure never reads as an empty list, meaning
        /// "not mapped".
        /// </summary>
        private List<String> GetRDMListForCurrentVM()
        {
            // Stays empty when vmMor is null. Without the rethrow below, that empty result would
            // be indistinguishable from a read failure.
            List<String> rdmUUIDs = new List<String>();
            try
            {
                if (vmMor != null)
                {
                    VirtualMachineConfigInfo machineConfig = (VirtualMachineConfigInfo)appUtil.getServiceUtil().GetDynamicProperty(
                                vmMor, "config");
                    VirtualDevice[] devices = machineConfig.hardware.device;                    
                    foreach (VirtualDevice d in devices)
                    {
                        // Only devices backed by physical raw disk mappings contribute. Ordinary
                        // virtual disks and devices with no backing are skipped.
                        if (d.backing != null && d.backing.GetType().Name.Equals("VirtualDiskRawDiskMappingVer1BackingInfo"))
                        {
                            VirtualDiskRawDiskMappingVer1BackingInfo diskBacking = (VirtualDiskRawDiskMappingVer1BackingInfo)d.backing;
                            rdmUUIDs.Add(diskBacking.lunUuid);                            
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Fatal("Error in getting whether this snapshot is a Raw Disk Mapping to current VM: ", e);
                throw;
            }
            return rdmUUIDs;
        }

        /// <summary>
        /// Fetches one named property of one managed object and returns the property set of the
        /// first returned object. Callers read element [0] directly, so they rely on the property
        /// being present.
        /// </summary>
        private DynamicProperty[] GetDynamicProarray(ManagedObjectReference MOR, String pName)
        {
            ServiceUtil su = appUtil.getServiceUtil();
            String[] annotations = new String[] { pName };
            ObjectContent[] ocary = su.GetObjectProperties(null, MOR, annotations);
            return ocary[0].propSet;
        }

        /// <summary>
        /// Looks up the host's storage system through its config manager and asks it to rescan all
        /// HBAs. It returns true on success and throws on any failure, so the result never reads
        /// false.
        /// </summary>
        private bool RescanAllHBA(ManagedObjectReference hostMor)
        {            
            logger.Debug("Rescan ESXi Server all hba...");
            DynamicProperty[] hostStorageSystemDynamicPro = null;
            ManagedObjectReference hostStorageSystemMor = null;
            try
            {
                if (!this.Validate())
                {
                    this.Initialize();
                }

                hostStorageSystemDynamicPro = GetDynamicProarray(hostMor, "configManager.storageSystem");
                logger.Debug("Rescan all hbas: initialized configManager.storageSystem array");
                hostStorageSystemMor = (ManagedObjectReference)hostStorageSystemDynamicPro[0].val;
                logger.Debug("Rescan all hbas: get managed object reference of storageSystem");
                this.appUtil.getConnection()._service.RescanAllHba(hostStorageSystemMor);
                logger.Debug("Rescaned all hbas");
                return true;
            }
            catch (Exception e)
            {
                throw new VimException("Error Rescan all HBA: ", e);
            }
        }

        /// <summary>
        /// Attaches every queued LUN in one reconfigure task. On any error it first tries to detach
        /// whichever queued LUNs are now mapped. The remove path checks each LUN with IsRDMToVM, so
        /// LUNs that were never attached are skipped. It then throws, and the queue is cleared in
        /// every case.
        /// </summary>
        public override void AddPhDisksToVM()
        {
            try
            {                                  
                if (!this.Validate())
                {
                    this.Initialize();
                }

                logger.Debug(String.Format("Mapping snapshots to VM ({0}) as RDM", virtualMachineName));
                if (RDMOperation(Operation.add))
                {
                    logger.Debug(String.Format("Successfully attached RDM volumes to VM '{0}'", virtualMachineName));
                }
                else
                {
                    // RDMOperation returns true or throws, so the real rollback path is the catch
                    // block below.
                    RDMOperation(Operation.remove);
                    throw new VimException(String.Format("Failed to attached RDM volumes to VM({0})", this.VirtualMachine));
                }
            }
            catch (Exception e)
            {
                logger.Fatal(e.Message);
                // The rollback reuses the same candidate list, so it must run before the finally
                // clears it. If the rollback itself throws, that is logged and the original
                // error is the one passed on.
                try
                {
                    RDMOperation(Operation.remove);
                }
                catch (Exception rollbackError)
                {
                    logger.Fatal("Rollback failed: " + rollbackError.Message);
                }
                throw new VimException(String.Format("Failed to attached RDM volumes to VM '{0}'", virtualMachineName), e);
            }
            finally
            {
                ClearScsiLunCandidates();
            }
        }

        /// <summary>
        /// Detaches the queued LUNs from the VM. A queued LUN that is not mapped to this VM is
        /// skipped, and if none are mapped no reconfigure task is sent at all.
        /// </summary>
        public override void RemovePhDisksFromVM()
        {
            try
            {                
                if (!this.Validate())
                {
                    this.Initialize();
                }
                logger.Debug(String.Format("Unmapping SCSI Luns from virtual machine ({0})", virtualMachineName));
                if (RDMOperation(Operation.remove))
                {
                    logger.Debug(String.Format("Successfully removed RDM volumes from VM '{0}'", virtualMachineName));
                }
                else
                {
                    throw new VimException(String.Format("Failed to removed RDM volume from VM '{0}'", virtualMachineName));
                }
            }
            catch (Exception e)
            {
                throw new VimException(String.Format("Failed to removed RDM volume from VM '{0}'", virtualMachineName), e);
            }
            finally
            {
                ClearScsiLunCandidates();
            }
        }

        /// <summary>
        /// Builds a remove-and-destroy spec for each SCSI controller that has no attached devices
        /// and sends them all in one reconfigure task. When no controller is empty, the task is
        /// still sent with an empty change list.
        /// </summary>
        private bool ClearSCSICtlrSetting()
        {
            try
            {
                VirtualMachineConfigSpec configSpec = new VirtualMachineConfigSpec();
                VirtualMachineConfigInfo config = (VirtualMachineConfigInfo)appUtil.getServiceUtil().GetDynamicProperty(
                            vmMor, "config");
                                                
                List<VirtualDeviceConfigSpec> deviceChange = new List<VirtualDeviceConfigSpec>();
                VirtualDevice[] allDevices = config.hardware.device;
                foreach (VirtualDevice d in allDevices)
                {
                    logger.Debug(String.Format("Enumerate {0} ({1}) unit number ({2})", d.GetType().Name, d.deviceInfo.label.Trim(), 
                        d.unitNumber));
                    // IsSubclassOf matches the concrete controller kinds, which derive from
                    // VirtualSCSIController, and never the base type itself.
                    if (d.GetType().IsSubclassOf(typeof(VirtualSCSIController)))
                    {
                        logger.Debug(String.Format("Choose {0} ({1}) unit number ({2})", d.GetType().Name, d.deviceInfo.label.Trim(), 
                            d.unitNumber));
                        VirtualController ctlr = (VirtualController)d;
                        
                        if (ctlr.device == null || ctlr.device.Length == 0)
                        {
                            VirtualDeviceConfigSpec sCtlr = new VirtualDeviceConfigSpec();                            
                            sCtlr.operation = VirtualDeviceConfigSpecOperation.remove;
                            sCtlr.operationSpecified = true;
                            sCtlr.fileOperation = VirtualDeviceConfigSpecFileOperation.destroy;
                            sCtlr.fileOperationSpecified = true;
                            sCtlr.device = ctlr;
                            deviceChange.Add(sCtlr);
                        }                        
                    }
                }
                configSpec.deviceChange = deviceChange.ToArray();                
                ManagedObjectReference taskMor = appUtil.getConnection()._service.ReconfigVM_Task(vmMor, configSpec);
                MonitorTask(taskMor);
                return true;
            }
            catch (Exception e)
            {
                throw new VimException("Error clearing SCSI controllers which has no disk attached: ", e);
            }
        }

        /// <summary>
        /// Sends all specs for the queued LUNs as one reconfigure task and waits for it. When no
        /// spec is produced, for example an empty queue or nothing to remove, no task is sent. It
        /// returns true whenever nothing throws.
        /// </summary>
        private bool RDMOperation(Operation operation)
        {
            try
            {
                VirtualMachineConfigSpec configSpec = new VirtualMachineConfigSpec();
                VirtualDeviceConfigSpec[] vdiskSpecArray = this.GetVirtualDeviceConfigSpec(
                                vmMor, operation);
                if (vdiskSpecArray.Length > 0)
                {
                    configSpec.deviceChange = vdiskSpecArray;
                    ManagedObjectReference taskMor = appUtil.getConnection()._service.ReconfigVM_Task(
                                vmMor, configSpec);
                    MonitorTask(taskMor);
                }
                else
                {
                    logger.Debug("No vdisk spec is generated, operation: " + operation.ToString());
                }
                return true;
            }
            catch (Exception e)
            {
                throw new VimException(String.Format("Error running RDM operation:{0}, exception: {1} ", operation, e.Message), e);
            }
        }

        /// <summary>
        /// For add, reserves free controller unit slots first and builds one new RDM disk per
        /// candidate. For remove, builds a remove spec for each candidate currently mapped as an
        /// RDM and skips the rest. Errors are rethrown as a new VimException holding only the inner
        /// message.
        /// </summary>
        private VirtualDeviceConfigSpec[] GetVirtualDeviceConfigSpec(ManagedObjectReference VirtualMachineMor, Operation ops)
        {
            try
            {
                logger.Debug("Getting VirtualDeviceConfigSpec, operation: " + ops);
                VirtualMachineConfigInfo config = (VirtualMachineConfigInfo)appUtil.getServiceUtil().GetDynamicProperty(
                            VirtualMachineMor, "config");
                logger.Debug("Initialized virtual machine config information");
                SortedList<int, List<int>> availableCtlrUnitSlots = null;
                if (ops.Equals(Operation.add))
                {
                    // May create new SCSI controllers through a separate, already completed
                    // reconfigure task. Those controllers stay on the VM even if attaching the
                    // disks later fails, because the rollback removes disks only.
                    availableCtlrUnitSlots = ConfigScsiControllers(config, scsiLunCandidates.Count);
                    logger.Debug("Inistialized available scsi controller list");
                }
                
                List<VirtualDeviceConfigSpec> vdiskSpecList = new List<VirtualDeviceConfigSpec>();                
                for (int i = 0; i < scsiLunCandidates.Count; i++)
                {
                    VMwareSCSILun snapshot = scsiLunCandidates[i];
                    logger.Debug("Creating disk config spec for VMware SCSI Lun: " + snapshot.SCSILun.canonicalName);
                    VirtualDeviceConfigSpec diskSpec = new VirtualDeviceConfigSpec();
                    if (ops.Equals(Operation.add))
                    {
                        logger.Debug(String.Format("Operation is mapping RDM {0} to Virtual Machine", snapshot.SCSILun.canonicalName));
                        VirtualDisk vDisk = new VirtualDisk();
                        VirtualDiskRawDiskMappingVer1BackingInfo diskBacking = new VirtualDiskRawDiskMappingVer1BackingInfo();
                        diskBacking.fileName = string.Empty;
                        diskBacking.deviceName = snapshot.SCSILun.deviceName;
                        logger.Debug("diskBacking.deviceName=" + diskBacking.deviceName);
                        diskBacking.compatibilityMode = VirtualDiskCompatibilityMode.physicalMode.ToString();
                        logger.Debug(String.Format("diskBacking.compatibilityMode = {0}", diskBacking.compatibilityMode));
                        // Always takes the lowest controller key still listed, then that
                        // controller's first free unit. For example, with controller 1000 having
                        // units [2, 3] free, controller 1001 having [0, 1, ...] free, and three
                        // candidates, the disks land at (1000,2), (1000,3) and (1001,0).
                        int ctlrKey = availableCtlrUnitSlots.Keys[0];
                        vDisk.controllerKey = ctlrKey;
                        logger.Debug("vDisk.controllerKey = " + ctlrKey);
                        List<int> unitNumList = availableCtlrUnitSlots[ctlrKey];
                        vDisk.unitNumber = unitNumList[0];
                        logger.Debug("vDisk.unitNumber = " + vDisk.unitNumber);
                        unitNumList.Remove(vDisk.unitNumber);
                        // Dropping a fully used controller keeps Keys[0] pointing at a controller
                        // that still has a free unit.
                        if (unitNumList.Count == 0)
                        {
                            availableCtlrUnitSlots.Remove(ctlrKey);
                        }
                        vDisk.controllerKeySpecified = true;
                        vDisk.unitNumberSpecified = true;
                        vDisk.backing = diskBacking;
                        // Converts the volume size from MiB to KB; for example 2048 MiB becomes
                        // 2,097,152 KB.
                        long diskSizeInKB = 1024 * snapshot.TORRILIOVolume.DiskSizeInMiB;
                        vDisk.capacityInKB = diskSizeInKB;
                        logger.Debug(String.Format("disk.capacityInKB = {0}", diskSizeInKB));
                        // Negative temporary keys (-1, -2, ...) keep the new disks in this task
                        // distinct from each other and from existing devices.
                        vDisk.key = -1 - i;
                        diskSpec.operation = VirtualDeviceConfigSpecOperation.add;
                        diskSpec.fileOperation = VirtualDeviceConfigSpecFileOperation.create;
                        diskSpec.operationSpecified = true;
                        diskSpec.fileOperationSpecified = true;
                        diskSpec.device = vDisk;
                    }
                    else
                    {
                        // IsRDMToVM reads the VM config again for each candidate, which can run
                        // Initialize if the connection has dropped.
                        if (IsRDMToVM(snapshot))
                        {
                            logger.Debug(String.Format("Operation is removing RDM {0}", snapshot.SCSILun.canonicalName));
                            VirtualDisk vDisk = null;
                            VirtualDiskRawDiskMappingVer1BackingInfo diskBacking;
                            VirtualDevice[] devices = config.hardware.device;                            
                            // Scans all devices and keeps the last RDM whose lunUuid equals the
                            // candidate's UUID.
                            foreach (VirtualDevice d in devices)
                            {
                                if (d.backing != null && d.backing.GetType().Name.Equals("VirtualDiskRawDiskMappingVer1BackingInfo"))
                                {
                                    diskBacking = (VirtualDiskRawDiskMappingVer1BackingInfo)d.backing;
                                    if (diskBacking.lunUuid.Equals(snapshot.UUID))
                                    {
                                        vDisk = (VirtualDisk)d;
                                        logger.Debug(String.Format("Removing disk name({0}) UUID({1})", 
                                            snapshot.SCSILun.canonicalName, snapshot.SCSILun.uuid));
                                    }
                                }
                            }
                            if (vDisk != null)
                            {
                                diskSpec.operation = VirtualDeviceConfigSpecOperation.remove;
                                diskSpec.operationSpecified = true;
                                diskSpec.fileOperation = VirtualDeviceConfigSpecFileOperation.destroy;
                                diskSpec.fileOperationSpecified = true;
                                diskSpec.device = vDisk;
                            }
                        }
                        else {
                            logger.Debug("Can not find corresponding RDM for VMware SCSI Lun: " + snapshot.SCSILun.canonicalName);
                            continue;
                        }
                    }
                    vdiskSpecList.Add(diskSpec);
                }
                VirtualDeviceConfigSpec[] diskSpecs = vdiskSpecList.ToArray();                
                return diskSpecs;
            }
            catch (Exception e)
            {
                throw new VimException(String.Format("Error generating virtual device config spec arrays: {0}", e.Message));
            }
        }

        /// <summary>
        /// Returns, in controller key order, each existing SCSI controller that has free unit
        /// numbers, mapped to those free units. If the free units total less than scsiLunCount, it
        /// adds controllers, reads the VM config again, and calls itself once more so the new
        /// controllers are counted.
        /// </summary>
        private SortedList<int, List<int>> ConfigScsiControllers(VirtualMachineConfigInfo vmConfigInfo, int scsiLunCount)
        {
            try
            {
                logger.Debug("Configure SCSI controllers");
                SortedList<int, List<int>> availableControllers = new SortedList<int, List<int>>();
                // Candidate bus numbers for new controllers. Buses used by existing SCSI
                // controllers are removed below, and what remains is passed to CreateNewScsiCtlr.
                List<int> busPool = new List<int>(new int[] { 0, 1, 2, 3 });                
                VirtualDevice[] devices = vmConfigInfo.hardware.device;
                String ctlrType = String.Empty;                
                foreach (VirtualDevice d in devices)
                {
                    logger.Debug(String.Format("Enumerate {0} ({1}) unit number ({2})", d.GetType().Name, d.deviceInfo.label.Trim(), d.unitNumber));
                    if (d.GetType().IsSubclassOf(typeof(VirtualSCSIController)))
                    {                        
                        logger.Debug(String.Format("Choose {0} ({1}) unit number ({2})", d.GetType().Name, d.deviceInfo.label.Trim(), d.unitNumber));
                        // Remembers the type of the last SCSI controller seen, so new controllers
                        // match it. If the VM has no SCSI controller this stays empty, and
                        // CreateNewScsiCtlr falls back to an LSI Logic SAS controller.
                        ctlrType = d.GetType().Name;
                        VirtualController ctlr = (VirtualController)d;
                        busPool.Remove(ctlr.busNumber);
                        logger.Debug(String.Format("Bus number {0} is in use by current controoler, remove it from bus pool", ctlr.busNumber));
                        logger.Debug(String.Format("Num of devices attached: {0}", ctlr.device == null ? 0 : ctlr.device.Length));

                        // Unit 7 is left out of the pool, so each controller offers at most 15
                        // units for disks.
                        List<int> unitSlotPool = new List<int>(new int[] { 0, 1, 2, 3, 4, 5, 6, 8, 9, 10, 11, 12, 13, 14, 15 });
                        {
                            if (ctlr.device != null && ctlr.device.Length != 0)
                            {
                                for (int i = 0; i < ctlr.device.Length; i++)
                                {
                                    // Maps each device key the controller lists back to its device
                                    // and frees that device's unit only when the device really
                                    // names this controller as its parent.
                                    foreach (VirtualDevice d1 in devices)
                                    {
                                        if (d1.key.Equals(ctlr.device[i]))
                                        {
                                            if (d1.controllerKey.Equals(d.key))
                                            {
                                                logger.Debug(String.Format("Unit number {0} is in use, remove it from unit number pool", d1.unitNumber));
                                                unitSlotPool.Remove(d1.unitNumber);
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // A controller with all 15 units in use is never offered, so every entry
                        // in the result has at least one free unit.
                        if (unitSlotPool.Count > 0)
                        {
                            availableControllers.Add(ctlr.key, unitSlotPool);
                            logger.Debug(String.Format("Add controller (key={0}) into controller candidates ", ctlr.key));
                        }
                    }
                }
                int usableSlotCount = 0;
                foreach (List<int> slotList in availableControllers.Values)
                {
                    usableSlotCount += slotList.Count;
                }
                if (usableSlotCount >= scsiLunCount)
                {
                    return availableControllers;
                }
                else {
                    // Each new controller brings 15 free units, so the recursive pass normally
                    // meets the count and returns without creating more.
                    CreateNewScsiCtlr(ctlrType, busPool, scsiLunCount, availableControllers);
                    VirtualMachineConfigInfo vmConfigInfo1 = (VirtualMachineConfigInfo)appUtil.getServiceUtil().GetDynamicProperty(vmMor, "config");
                    return ConfigScsiControllers(vmConfigInfo1, scsiLunCount);
                }
            }
            catch (Exception e)
            {
                throw new VimException("Error configuring scsi controllers: " + e.Message);
            }
        }

        /// <summary>
        /// Works out how many controllers cover the shortfall at 15 units each, rounding up. For
        /// example, 20 LUNs against 3 free units leaves 17, which needs 2 controllers, while 18
        /// against 3 leaves 15, which needs 1. If fewer free buses remain than controllers needed,
        /// it throws. Otherwise all controllers are added in one reconfigure task and awaited.
        /// </summary>
        private void CreateNewScsiCtlr(String controllerType, List<int> ctlr_buses_pool, int scsiLunCount, SortedList<int, List<int>> availableCtlr)
        {
            try
            {
                logger.Debug("Create new scsi controller(s)");
                int availableSlotCount = 0;
                foreach (List<int> slots in availableCtlr.Values)
                {
                    availableSlotCount += slots.Count;
                }
                int newCtlrCount = ((scsiLunCount - availableSlotCount) % 15) == 0 ? ((scsiLunCount - availableSlotCount) / 15) : ((scsiLunCount - availableSlotCount) / 15 + 1);
                logger.Debug(String.Format("Trying to create {0} scsi controller(s), available PCI bus count {1}", newCtlrCount, ctlr_buses_pool.Count));
                if (ctlr_buses_pool.Count >= newCtlrCount)
                {
                    VirtualMachineConfigSpec vmConfigSpec = new VirtualMachineConfigSpec();
                    VirtualDeviceConfigSpec[] virtualDeviceConfigSpecArray = new VirtualDeviceConfigSpec[newCtlrCount];
                    for (int i = 0; i < newCtlrCount; i++)
                    {
                        logger.Debug("Creating virtual device config spec, index : " + i);
                        VirtualDeviceConfigSpec spec = new VirtualDeviceConfigSpec();
                        spec.operation = VirtualDeviceConfigSpecOperation.add;
                        spec.operationSpecified = true;
                        VirtualSCSIController ctlr = null;

                        if (controllerType.Equals("ParaVirtualSCSIController"))
                        {
                            ctlr = new ParaVirtualSCSIController();
                        }
                        else if (controllerType.Equals("VirtualBusLogicController"))
                        {
                            ctlr = new VirtualBusLogicController();
                        }
                        else if (controllerType.Equals("VirtualLsiLogicController"))
                        {
                            ctlr = new VirtualLsiLogicController();
                        }
                        else
                        {
                            ctlr = new VirtualLsiLogicSASController();
                        }

                        logger.Debug("SCSI Controller Type: " + ctlr.GetType().Name);
                        // Buses are taken from the front of the pool and removed as used. With a
                        // pool of [1, 3] and two controllers needed, the new controllers get buses
                        // 1 and 3.
                        ctlr.busNumber = ctlr_buses_pool[0];
                        logger.Debug("SCSI Controller bus number: " + ctlr.busNumber);
                        ctlr_buses_pool.Remove(ctlr.busNumber);

                        // Negative temporary keys, -1, -2 and so on, so that no other device's key is
                        // taken and no two new controllers share one
                        ctlr.key = -1 - i;
                        spec.device = ctlr;
                        virtualDeviceConfigSpecArray[i] = spec;
                    }
                    vmConfigSpec.deviceChange = virtualDeviceConfigSpecArray;
                    // This task finishes before any disks are added, so the disks' temporary keys,
                    // which also start at -1, never meet these controller keys in the same task.
                    ManagedObjectReference taskMor = appUtil.getConnection()._service.ReconfigVM_Task(vmMor, vmConfigSpec);
                    MonitorTask(taskMor);
                    logger.Debug("Successfully created scsi controllers");
                }
                else
                {
                    logger.Debug("No available PCI bus slot for new scsi controllers");
                    throw new VimException("No available PCI bus slot for new scsi controllers");
                }
            }
            catch (Exception e)
            {
                throw new VimException("Error creating new scsi controllers: " + e.Message);
            }
        }

        /// <summary>
        /// Blocks until the task ends. Any result other than the one string compared here becomes a
        /// VimException, so the callers' reconfigure steps fail loudly. A null task reference
        /// returns at once without waiting.
        /// </summary>
        private void MonitorTask(ManagedObjectReference tmor)
        {
            if (tmor != null)
            {
                String result = appUtil.getServiceUtil().WaitForTask(tmor);
                if (result.Equals("sucess"))
                {
                    logger.Debug("Task Completed Sucessfully");
                }
                else
                {
                    throw new VimException("Task failed");
                }
            }
        }

        /// <summary>
        /// True only when a connection object exists and is not Disconnected, the VM utilities are
        /// set, both the host and VM references are known, and the VM name is non-empty. Callers
        /// treat false as the signal to run Initialize, which reconnects and finds the VM again.
        /// </summary>
        private bool Validate()
        {
            if (appUtil == null || appUtil._connection.State.Equals(SvcConnection.ConnectionState.Disconnected))
            {
                return false;
            }
            if (vmUtil == null)
            {
                return false;
            }
            if (hostMor == null || vmMor == null || String.IsNullOrEmpty(virtualMachineName))
            {
                return false;
            }
            return true;
        }
    }
}

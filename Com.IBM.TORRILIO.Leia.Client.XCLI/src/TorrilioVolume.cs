/*
 * Wraps one volume on a storage system reached through a P10Client, sending named commands with
 * StringDictionary arguments and reading values from the XML each reply returns. Every constructor
 * fills the fields through ParseVolumeDataFromResponseXML and then calls setXmirrorName and
 * setLunSerial. Those two need Name and the system version, so that order is fixed. Several
 * properties (TorrilioHost, IsMappedToCluster, OLVMStatus) send a fresh command on each read
 * instead of returning cached data. Command failures arrive as XCLICommandExecutionException and
 * are mostly rethrown as TORRILIOVolumeException, with VOLUME_BAD_SERIAL given its own message.
 * Static helpers build and split the hex LUN serial and look for the disk through WMI.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Management;
using System.Xml;
using log4net;

namespace Com.IBM.TORRILIO.Leia.Client.XCLI
{
    /// <summary>
    /// The TorrilioVolume class represents a volume attributes on the TORRILIO machine. 
    /// </summary>
    public class TorrilioVolume
    {
        /// <summary>
        /// Obtained with GetType(), so a subclass logs under its own type name. Every constructor
        /// assigns it before any call that logs; the wwn constructor does so first of all because
        /// CheckWwn logs through it.
        /// </summary>
        protected readonly log4net.ILog logger;

        ///
        /// The WWN of the volume.
        ///
        public string WWN { get { return wwn; } }

        ///
        /// The disk size of the volume in Megabytes.
        ///
        public long DiskSizeInMiB { get { return diskSizeInMiB; } }

        ///
        /// Storage pool to which this volume belongs.
        /// 
        public string PoolName { get { return poolName; } }

        ///
        /// The name of the Volume if is a Snapshot will isSnapShot will be true.
        ///
        public string Name { get { return name; } set { Rename(value); } }

        ///
        /// Indicates if the volume is a snapshot.
        ///
        public bool isSnapShot;

        ///
        /// The volume this snapshot was taken of, if the volume is a snapshot
        ///
        public string SnapShotOf { get { return snapShotOf; } }

        ///
        /// TORRILIO host to which the volume is mapped.
        ///
        public string TorrilioHost { get { RefreshGetMappedHostInfo(); return torrilioHost; } }

        ///
        /// Takes the TorrilioSerial value of the volume
        ///
        public int TorrilioSerial { get { return torrilioSerial; } }

        /// Indicates if the volume is mapped to a cluster
        public bool isMappedToCluster;
        /// Indicates is the is volume is a NPIV mapped  volume
        public bool isNPIVEnabled;
        /// <summary>
        /// In this class it is set to true only by setIsMultiSite. The constructors reach that
        /// method through setXmirrorName only when xmirror_list is rejected as UNRECOGNIZED_COMMAND
        /// on a system at 12.3 or above, and a multisite entry with role Master names this volume.
        /// FindSmaster reads it to choose multisite_list over xmirror_list.
        /// </summary>
        public bool isMultiSite;


        ///
        /// Indicates if the volume is a HA volume
        ///
        public bool HA { get { return IsHaVolume(); } }

        ///
        /// For a snapshot volume, lets you know the name of its master volume.
        ///
        public string MasterVolume { get { return masterVolume; } }

        /// <summary>
        /// Parsed from size_MiB with long.Parse; a non-numeric value fails the parse and surfaces
        /// as TORRILIOVolumeException from the parser.
        /// </summary>
        private long diskSizeInMiB;
        /// <summary>
        /// Every command of this object goes through this client, and its SystemVersionAsDouble
        /// decides which version-dependent branches run.
        /// </summary>
        protected P10Client client;
        /// <summary>
        /// Set by parsing and by a successful Rename. Commands address the volume by this name, so
        /// it must match the name currently on the machine.
        /// </summary>
        protected string name;
        public P10Client target_client ;
        /// <summary>
        /// Starts empty. The wwn constructor fills it through CheckWwn, and parsing then replaces
        /// it with the value from the reply.
        /// </summary>
        private String wwn = "";
        /// <summary>
        /// Cache of the first mapped host. It is rewritten on each RefreshGetMappedHostInfo call
        /// and cleared by UnmapFromAllHosts.
        /// </summary>
        private String torrilioHost = "";
        private String snapShotOf = "";
        /// <summary>
        /// snapShotOf and masterVolume stay empty unless the parsed master_name is non-empty.
        /// GetMasterWWN, GetMasterOlvmStatus and GetMasterMappedHost also require isSnapShot before
        /// using masterVolume.
        /// </summary>
        private String masterVolume = "";
        private String poolName = "";
        /// <summary>
        /// Only meaningful right after RefreshGetOLVMStatus, which resets it to none before each
        /// query.
        /// </summary>
        private OLVMSTATUS olvmStatus;
        /// <summary>
        /// Read from the ha element only on 12.0 and above. Below that it stays empty, so
        /// IsHaVolume returns false.
        /// </summary>
        private String ha = "";
        /// <summary>
        /// Filled by setLunSerial on 12.0 and above from product_serial_number. LunSerial returns
        /// it only on those versions.
        /// </summary>
        private string lunSerial = "";
        /// <summary>
        /// Built from client.SystemVersion. The string overload of versionUnder uses its text, so
        /// that text must carry a dot-separated major and minor number.
        /// </summary>
        public readonly TORRILIOVersion machineVersion;
        /// <summary>
        /// Null until setXmirrorName finds an xmirror entry with role Master for this volume.
        /// isThreeWay tests it for null, and FindSmasterOfThreeWay passes it as the xmirror
        /// argument.
        /// </summary>
        public string xmirrorName;
        ///
        /// Indicates if the volume is mapped to a cluster
        ///
        public bool IsMappedToCluster { get { RefreshGetMappedHostInfo(); return isMappedToCluster; } }

        /// <summary>
        /// Below 12.0 the serial is computed on every read from MachineId and torrilioSerial. From
        /// 12.0 it is the page 80 value stored by setLunSerial.
        /// </summary>
        public string LunSerial { 
            get { 
                if (versionUnder(this.client.SystemVersionAsDouble, 12.0)) {
                    // The first two characters of MachineId are kept as they are. The rest must
                    // parse as a decimal int, so MachineId needs at least three characters.
                    string machineCode = MachineId.Substring(0, 2);
                    string machineSer = Convert.ToString(Convert.ToInt32(MachineId.Substring(2)), 16);
                    string torrilioSer = Convert.ToString(torrilioSerial, 16);
                    // Example: MachineId "AB12345" and torrilioSerial 255 give "AB", then "03039"
                    // (12345 in hex padded to five), then "00ff" (255 padded to four), upper-cased
                    // to "AB0303900FF". PadLeft never truncates, so larger values make the result
                    // longer than 11 characters, which ParseScsiLunSerial would then read as its
                    // wwn form.
                    string hexSerial = (machineCode + machineSer.PadLeft(5, '0') + torrilioSer.PadLeft(4, '0')).ToUpper();
                    return hexSerial;
                }
                return lunSerial; 
            } 
        }

        /// <summary>
        /// Read from the client on each access rather than stored on this object.
        /// </summary>
        public string MachineId { get { return client.MachineSerial; } }

        /// <summary>
        /// Holds the constructor's id argument, or 0. Below 12.0 parsing then overwrites it with
        /// the serial from the reply. LunSerial and the TorrilioSerial property read it.
        /// </summary>
        private int torrilioSerial;

        ///
        /// The OLVM status of the volume.
        ///
        public OLVMSTATUS OLVMStatus { get { RefreshGetOLVMStatus(); return olvmStatus; } }
        /// <summary>
        /// Looks the volume up by serial with vol_by_id, and a command failure becomes
        /// TORRILIOVolumeException naming that serial. The serial is stored before the lookup so
        /// that it survives on 12.0 and above, where parsing does not read it.
        /// </summary>
        public TorrilioVolume(P10Client client, int torrilioSerial)
        {
            this.client = client;
            this.torrilioSerial = torrilioSerial;
            machineVersion = new TORRILIOVersion(client.SystemVersion);
            logger = LogManager.GetLogger(GetType());
            try
            {
                StringDictionary args = new StringDictionary();
                args.Add("id", torrilioSerial.ToString());
                logger.Debug("Creating Volume object...");
                // The reply element goes straight to parsing, which wraps any missing element in
                // TORRILIOVolumeException.
                XmlElement volumeResponseXML = this.client.RunCommand("vol_by_id", args).ResultXMLElement;
                ParseVolumeDataFromResponseXML(volumeResponseXML);
            }
            catch (XCLICommandExecutionException)
            {
                throw new TORRILIOVolumeException("Unable to find torrilio volume with xivserial:" + torrilioSerial);
            }
            // setXmirrorName and setLunSerial need Name, so they run after parsing and outside the
            // try. Their own failures surface as-is; setLunSerial throws TORRILIOVolumeException on
            // 12.0 and above.
            setXmirrorName();
            setLunSerial();
        }
        ///
        /// Creates a representation of an TORRILIO volume using the actual volume
        /// name on the system. This method only requires a valid client at the minimum
        /// and could access the response XML elements to enrich the TORRILIO volume 
        /// with additional information.
        ///
        public TorrilioVolume(P10Client client, String torrilioVolumeName)
        {
            this.client = client;
            machineVersion = new TORRILIOVersion(client.SystemVersion);
            logger = LogManager.GetLogger(GetType());
            try
            {
                StringDictionary args = new StringDictionary();
                args.Add("vol", torrilioVolumeName);
                // An uninitialized client is initialized before the lookup, so the
                // SystemVersionAsDouble check just below reads the initialized client.
                if (!client.Initialized)
                { /* we have found an uninitialized machine most likely teh host connection and FC paths are ok invoking init here*/
                    logger.Debug("Found an uninitialized machine:" + client.MachineSerial);
                    client.Initialize();
                }
                // show_proxy is sent only from 11.3, the same threshold RefreshGetOLVMStatus and
                // GetMasterOlvmStatus use for their proxy queries.
                if (client.SystemVersionAsDouble >= 11.3 )
                {
                    args.Add("show_proxy", "yes");
                }
                logger.Debug("Creating Volume object...");
                XmlElement volumeResponseXML = this.client.RunCommand("vol_list", args).ResultXMLElement;
                ParseVolumeDataFromResponseXML(volumeResponseXML);
            }
            catch (XCLICommandExecutionException ex)
            {
                throw new TORRILIOVolumeException("Unable to find torrilio volume with torrilioVolumeName:" + torrilioVolumeName);
            }
            setXmirrorName();
            setLunSerial();
        }

        ///
        /// Creates a representation of an TORRILIO volume using the TORRILIO volume response XML Element
        /// The element is assumed to represent a valid volume and no validation checking is performed.
        /// This does not require any communication with the machine and is used as a refresher of a current 
        /// object.
        ///
        public TorrilioVolume(P10Client client, XmlElement volumeResponseXML)
        {
            // Parses the given element with no surrounding try, so a malformed element fails
            // inside ParseVolumeDataFromResponseXML as TORRILIOVolumeException. setXmirrorName and
            // setLunSerial still send xmirror_list from 11.5 and vol_list_extended from 12.0. The
            // snapshot methods build their result objects through this constructor.
            this.client = client;
            machineVersion = new TORRILIOVersion(client.SystemVersion);
            logger = LogManager.GetLogger(GetType());
            logger.Debug("Creating Volume object from XML...");
            ParseVolumeDataFromResponseXML(volumeResponseXML);
            setXmirrorName();
            setLunSerial();
        }

        /// <summary>
        /// check the wwn is valid, torrilio's or other's
        /// the prewwn may not be exsited
        /// </summary>
        public bool CheckWwn(P10Client client, string wwn)
        {
            // Returns false only for a null or blank wwn, and leaves this.wwn untouched in that
            // case. Every other path that does not throw stores a wwn and returns true.
            string prewwn = null;
            if (wwn == null || wwn.Trim().Equals(""))
            {
                logger.Debug("The wwn is null.");
                return false;
            }
                
            // A 16-character wwn is accepted as it is, and no command is sent.
            if (wwn.Length == 16)
            {
                logger.Debug("This volume with wwn " + wwn + "is from TORRILIO and no need to find prewwn");
                this.wwn = wwn;
                return true;
            }
            try
            {
                logger.Debug("Initialized wwn:" + wwn);
                if (!client.Initialized)
                { /* we have found an uninitialized machine, invoking init here. 
                    in this case, we need to compare user's spec vol to all the volumes on dr system, 
                    so it's why it's necessary to update */
                    logger.Debug("Found an uninitialized machine:" + client.MachineSerial);
                    client.Initialize();
                }
                logger.Debug("Finding prewwn");
                StringDictionary args = new StringDictionary();
                // Lists extended volume data with no filter and scans the exported_vol entries in
                // the order the reply gives them.
                XmlElement result = client.RunCommand("vol_list_extended", args).ResultXMLElement;
                XmlNodeList nodes = result.SelectNodes("//exported_vol");
                foreach (XmlNode node in nodes)
                {
                    string candidate = node.SelectSingleNode("wwn/@value").Value;
                    logger.Debug("prewwn_candidate" + candidate);
                    // The first candidate whose length equals the given wwn's length is taken,
                    // whatever its content. With no such candidate prewwn stays null and the given
                    // wwn is kept unchanged.
                    if (candidate.Length == wwn.Length)
                    {
                        prewwn = candidate;
                        break;
                    }
                }

                logger.Debug("prewwn:" + prewwn);
                //with wwn for prestoring, eg dr system, wwn may change though, remote wwn and local wwn are the same, eg SVC
                //wwn is the same for OLD SVC OLVM config. we can support it as well.
                //but for NEW OLVM config, EVERY SOURCE VOLUME HAS ITS SNAPSHOT ON REMOTE SYSTEM
                //so it will cause at snapshot_create phase, the wwn cannot be found, as all of them are ready created. 
                //need to find prewwn in snapshot_create phase. other non-IBM vendor's vol's wwn changed as well.
                //need to find prewwn in snapshot_create phase.
                if (prewwn != null && !prewwn.Trim().Equals(""))
                {
                    // Only the first 11 characters are compared and swapped. Example: a given wwn
                    // of eleven A characters plus a tail T, and a same-length candidate starting
                    // with eleven B characters, leave this.wwn as eleven B characters plus T.
                    if (!wwn.Substring(0, 11).Equals(prewwn.Substring(0, 11)))
                    {
                        this.wwn = prewwn.Substring(0, 11) + wwn.Substring(11);
                    }
                    else
                    {
                        this.wwn = wwn;
                    }
                }
                else
                {
                    this.wwn = wwn;
                }
                logger.Debug("Checked wwn:" + this.wwn);
                return true;
            }
            catch (XCLICommandExecutionException)
            {
                throw new TORRILIOVolumeException("Unable to find torrilio volume with wwn:" + wwn);
            }
        }

        ///
        /// Creates a representation of an TORRILIO volume using the actual volume
        /// wwn on the system. This method only requires a valid client at the minimum
        /// and could access the response XML elements to enrich the TORRILIO volume 
        /// with additional information.
        ///
        public TorrilioVolume(P10Client client, String wwn, bool torrilioBR)
        {
            // Assigned before CheckWwn runs, because CheckWwn logs through it.
            logger = LogManager.GetLogger(GetType());
            this.client = client;
            machineVersion = new TORRILIOVersion(client.SystemVersion);
            try
            {
                // The bool result is not checked. For a null or blank wwn, this.wwn keeps its
                // initial empty value, and that value is sent to vol_list. The torrilioBR argument
                // is not read; it only makes this signature differ from the name constructor's.
                CheckWwn(client, wwn);
                StringDictionary args = new StringDictionary();
                args.Add("wwn", this.wwn);
                logger.Debug("Creating Volume object...");
                // The lookup uses the adjusted this.wwn, and parsing then overwrites this.wwn with
                // the wwn found in the reply.
                XmlElement volumeResponseXML = this.client.RunCommand("vol_list", args).ResultXMLElement;
                ParseVolumeDataFromResponseXML(volumeResponseXML);
            }
            catch (XCLICommandExecutionException ex)
            {
                // The message carries the wwn as the caller gave it, not the adjusted one.
                throw new TORRILIOVolumeException("Unable to find torrilio volume with wwn:" + wwn);
            }
            setXmirrorName();
            setLunSerial(); //get Peg80 serial
        }

        public TorrilioVolume GetParentVolume()
        {
            // Looks up the parent by name through vol_list, so a missing parent throws
            // TORRILIOVolumeException.
            return new TorrilioVolume(client, SnapShotOf);
        }


        ///
        /// Parse the XML data from the response and set the TORRILIO Volume attributes
        ///
        private void ParseVolumeDataFromResponseXML(XmlElement resultXML)
        {
            logger.Debug("Parsing volume information from XML");
            try
            {
                // The //master_name and //snapshot_of paths search the whole response, so only the
                // first matching element counts. A response holding several volumes is parsed as
                // its first one. A missing element gives a NullReferenceException, which is
                // rethrown as TORRILIOVolumeException.
                String snapShotBaseVolume = resultXML.SelectSingleNode("//master_name/@value").Value;
                String snapShotOf = resultXML.SelectSingleNode("//snapshot_of/@value").Value;
                // A non-empty master_name marks a snapshot, and only then are snapshot_of and
                // master_name kept. Parsing runs only from constructors, so for other volumes both
                // fields stay empty.
                if (snapShotBaseVolume != "")
                {
                    isSnapShot = true;
                    this.snapShotOf = snapShotOf;
                    this.masterVolume = snapShotBaseVolume;
                }
                else
                {
                    isSnapShot = false;
                }

                name = resultXML.SelectSingleNode("//name/@value").Value;
                wwn = resultXML.SelectSingleNode("//wwn/@value").Value;
                // On 12.0 and above the serial is not read here, so torrilioSerial keeps the value
                // passed to the constructor, or 0. LunSerial then uses the page 80 value from
                // setLunSerial.
                if (versionUnder(this.client.SystemVersionAsDouble, 12.0)) {
                    torrilioSerial = int.Parse(resultXML.SelectSingleNode("//serial/@value").Value);
                }
                poolName = resultXML.SelectSingleNode("//pool_name/@value").Value;
                if (!versionUnder(this.client.SystemVersionAsDouble, 12.0)) {
                    ha = resultXML.SelectSingleNode("//ha/@value").Value;
                }
                diskSizeInMiB = long.Parse(resultXML.SelectSingleNode("//size_MiB/@value").Value);
            }
            catch (Exception ex)
            {
                // The raw element is logged before wrapping, and the original exception travels as
                // the inner exception.
                logger.Debug("Got Invalid Volume XCLI XML\n:" + resultXML);
                throw new TORRILIOVolumeException("Error parsing Volume XCLI XML representation\n", ex);
            }
        }

        ///
        /// The method takes in a volume WWN and checks via WMI if this volume 
        /// is presented to the host currently. 
        ///
        /// The method returns true if the volume is seen by the host as a PhysicalDrive.
        /// The method returns false if the PhysicalDrive is not in the Windows Disks.
        ///
        public static bool IsMappedToHost(String lunSerial)
        {
            try
            {
                // Backslashes are doubled first and single quotes escaped after, so the value fits
                // inside the single-quoted WQL literal. Doing the quotes first would double their
                // new backslashes. Example: a'b\c becomes a\'b\\c. A null serial is searched as an
                // empty string.
                string escapedSerial = (lunSerial ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
                using (ManagementObjectSearcher query = new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMedia WHERE SerialNumber ='" + escapedSerial + "'"))
                using (ManagementObjectCollection queryCollection = query.Get())
                {
                    // The whole string is compared with the SerialNumber column of
                    // Win32_PhysicalMedia, and any matching row counts as mapped.
                    if (queryCollection.Count > 0)
                        return true;
                    else
                        return false;
                }
            }
            catch (Exception ex)
            {
                // Any exception from building or running the query is wrapped, with the original
                // kept inside.
                throw new TORRILIOVolumeException("Error retrieving Volume information from WMI \n", ex);
            }
        }

        /// <summary>
        /// True only for the exact lower-case string "yes". Below 12.0 ha is never read, so the
        /// result is false there.
        /// </summary>
        public bool IsHaVolume()
        {
            if ("yes" == ha) return true;
            else return false;
        }

        ///
        /// Unlock the current volume.
        ///
        public void Unlock()
        {
            // vol_unlock receives the volume argument and the i-am-sure confirmation as two
            // separate dictionaries, the same pattern the other confirming commands use.
            try
            {
                logger.Info("Unlocking volume:" + Name);
                StringDictionary volumeArgs = new StringDictionary();
                volumeArgs.Add("vol", Name);
                StringDictionary args = new StringDictionary();
                args.Add("i-am-sure", "yes");
                client.RunCommand("vol_unlock", volumeArgs, args);
            }
            catch (XCLICommandExecutionException ex)
            {
                // VOLUME_BAD_SERIAL gets a message without an inner exception. Other codes include
                // the command status text and keep ex as the inner exception. The same split
                // appears in the command wrappers below.
                if (ex.commandCode == "VOLUME_BAD_SERIAL")
                    throw new TORRILIOVolumeException("Error unlocking volume:" + Name + " Volume does not exist (possibly deleted!!!)");
                else
                    throw new TORRILIOVolumeException("Error unlocking volume:" + Name + "\nCommand Error:" + ex.commandStatusStr + "\n", ex);
            }
        }

        ///
        /// Rename the current volume the given name. The current volume name is used as 
        /// the parameter for renaming.
        ///
        public void Rename(String newName)
        {
            // Name is read before the command, so the old name is what vol_rename receives. The
            // Name setter calls this method, so assigning Name sends a command.
            try
            {
                logger.Info("Renaming volume:" + Name + "New Name:" + newName);
                StringDictionary volumeArgs = new StringDictionary();
                volumeArgs.Add("vol", Name);
                volumeArgs.Add("new_name", newName);
                StringDictionary args = new StringDictionary();
                args.Add("i-am-sure", "yes");
                client.RunCommand("vol_rename", volumeArgs, args);
                // The cached name changes only after vol_rename succeeds. On failure it keeps the
                // old name, and the error messages also show the old name.
                name = newName;
            }
            catch (XCLICommandExecutionException ex)
            {
                if (ex.commandCode == "VOLUME_BAD_SERIAL")
                    throw new TORRILIOVolumeException("Error renaming volume:" + Name + " Volume does not exist (possibly deleted!!!)");
                else
                    throw new TORRILIOVolumeException("Error renaming volume:" + Name + "\nCommand Error:" + ex.commandStatusStr + "\n", ex);
            }
        }

        /// <summary>
        /// The TorrilioHost and IsMappedToCluster getters call this, so each read of either
        /// property sends vol_mapping_list.
        /// </summary>
        public void RefreshGetMappedHostInfo()
        {
            try
            {
                StringDictionary volumeArgs = new StringDictionary();
                torrilioHost = "";
                volumeArgs.Add("vol", Name);
                XmlElement volMappedHostXML = client.RunCommand("vol_mapping_list", volumeArgs).ResultXMLElement;
                if (volMappedHostXML != null)
                {
                    // Only the first mapping is read. For a volume mapped to several hosts,
                    // torrilioHost and isMappedToCluster describe just that first one. torrilioHost is
                    // cleared first, so a null response leaves it "" but leaves isMappedToCluster
                    // unchanged.
                    torrilioHost = volMappedHostXML.SelectSingleNode("//host/@value").Value;
                    isMappedToCluster = volMappedHostXML.SelectSingleNode("//type/@value").Value.Equals("cluster");
                }
            }
            catch (XCLICommandExecutionException ex)
            {
                if (ex.commandCode == "VOLUME_BAD_SERIAL")
                    throw new TORRILIOVolumeException("Error getting host mapping for  volume:" + Name + " Volume does not exist (possibly deleted!!!)");
                else
                    throw new TORRILIOVolumeException("Error getting TORRILIO host mapping for  volume:" + Name + "\n", ex);
            }
        }


        /// <summary>
        /// The OLVMStatus getter calls this on each read. Below 11.3 no command is sent and the
        /// status stays none.
        /// </summary>
        public void RefreshGetOLVMStatus()
        {
            try
            {
                // Reset first so that an older value never survives a skipped query or a null
                // reply.
                olvmStatus = OLVMSTATUS.none;
                if ( client.SystemVersionAsDouble >= 11.3 )
                {
                    StringDictionary volumeArgs = new StringDictionary();
                    volumeArgs.Add("vol", Name);
                    volumeArgs.Add("show_proxy", "yes");
                    XmlElement volumeXML = client.RunCommand("vol_list", volumeArgs).ResultXMLElement;
                    if (volumeXML != null)
                    {
                        String olvmStatusStr = volumeXML.SelectSingleNode("//proxy/@value").Value;
                        switch (olvmStatusStr)
                        {
                            case "none":
                                olvmStatus = OLVMSTATUS.none;
                                break;
                            // Both migration strings map to the single migration value, so callers
                            // cannot tell proxy migration from owner migration.
                            case "proxy migration":
                            case "owner migration":
                                olvmStatus = OLVMSTATUS.migration;
                                break;
                            case "proxy":
                                olvmStatus = OLVMSTATUS.proxy;
                                break;
                            case "owner":
                                olvmStatus = OLVMSTATUS.owner;
                                break;
                            // Any other string maps to none and is only logged at debug level.
                            default:
                                olvmStatus = OLVMSTATUS.none;
                                logger.Debug("Unkown OLVM Status \"" + olvmStatusStr + "\" for volume:" + Name + "\n");
                                break;
                        }

                    }
                }
            }
            catch (XCLICommandExecutionException ex)
            {
                if (ex.commandCode == "VOLUME_BAD_SERIAL")
                    throw new TORRILIOVolumeException("Error getting host mapping for  volume:" + Name + " Volume does not exist (possibly deleted!!!)");
                else
                    throw new TORRILIOVolumeException("Error getting OLVM Status for volume:" + Name + "\n", ex);
            }
        }

        ///
        /// Restore the current volume as a snapshot to the targetSnapshot Serial number
        ///
        public void Restore(int targetSnapshotSerial)
        {
            String targetSnapshotName = "";
            try
            {
                logger.Debug("Discovering snapshot name from serial:" + targetSnapshotSerial);
                // That constructor wraps lookup failures in TORRILIOVolumeException, so this catch of
                // XCLICommandExecutionException does not catch them. When the caught code differs,
                // the error is swallowed and the restore continues with an empty target name.
                TorrilioVolume targetSnapshot = new TorrilioVolume(client, targetSnapshotSerial);
                logger.Debug("Found target snapshotName:" + targetSnapshot.Name);
                targetSnapshotName = targetSnapshot.Name;
            }
            catch (XCLICommandExecutionException ex)
            {
                if (ex.commandCode == "VOLUME_BAD_SERIAL")
                    throw new TORRILIOVolumeException("Error restoring to target snapshot. The snapshot identified by serial:" + targetSnapshotSerial + "(possibly deleted!!!)");
            }
            Restore(targetSnapshotName);
        }

        ///
        /// Restore the current volume as a snapshot to the targetSnapshot.
        ///
        public void Restore(String targetSnapshot)
        {
            try
            {
                StringDictionary volumeArgs = new StringDictionary();
                // This object's name goes in as the snapshot argument and the given name as
                // target_snapshot.
                volumeArgs.Add("snapshot", Name);
                volumeArgs.Add("target_snapshot", targetSnapshot);
                StringDictionary args = new StringDictionary();
                args.Add("i-am-sure", "yes");
                logger.Debug("Restoring snapshot:" + Name + " To snapshot:" + targetSnapshot);
                client.RunCommand("snapshot_restore", volumeArgs, args);
            }
            catch (XCLICommandExecutionException ex)
            {
                if (ex.commandCode == "VOLUME_BAD_SERIAL")
                    throw new TORRILIOVolumeException("Error restoring volume:" + Name + " Volume does not exist (possibly deleted!!!)");
                else
                    throw new TORRILIOVolumeException("Error encountered while restoring TORRILIO snapshot:" + Name + "\nCommand Error:" + ex.commandStatusStr + "\n", ex);
            }
        }

        ///
        /// Restore the current volume to its master
        ///
        public void Restore()
        {
            try
            {
                StringDictionary volumeArgs = new StringDictionary();
                volumeArgs.Add("snapshot", Name);
                StringDictionary args = new StringDictionary();
                args.Add("i-am-sure", "yes");
                logger.Debug("Restoring snapshot:" + Name);
                // Only the snapshot argument is sent here, with no target_snapshot, unlike
                // Restore(String).
                client.RunCommand("snapshot_restore", volumeArgs, args);
            }
            catch (XCLICommandExecutionException ex)
            {
                if (ex.commandCode == "VOLUME_BAD_SERIAL")
                    throw new TORRILIOVolumeException("Error restoring volume:" + Name + " Volume does not exist (possibly deleted!!!)");
                else
                    throw new TORRILIOVolumeException("Error encountered while restoring TORRILIO snapshot:" + Name + "\nCommand Error:" + ex.commandStatusStr + "\n", ex);
            }
        }

        ///
        /// Delete the current volume
        ///
        public void Delete()
        {
            try
            {
                StringDictionary volumeArgs = new StringDictionary();
                volumeArgs.Add("vol", Name);
                StringDictionary args = new StringDictionary();
                args.Add("i-am-sure", "yes");
                logger.Debug("Deleting volume:" + Name);
                // This object keeps its fields after a successful delete, so later calls on it
                // still address the deleted name.
                client.RunCommand("vol_delete", volumeArgs, args);
            }
            catch (XCLICommandExecutionException ex)
            {
                if (ex.commandCode == "VOLUME_BAD_SERIAL")
                    throw new TORRILIOVolumeException("Error deleting volume:" + Name + " Volume does not exist (possibly deleted earlier!!!)");
                else
                    throw new TORRILIOVolumeException("Error deleting volume:" + Name + "\n", ex);
            }
        }

        /// <summary>
        /// Takes each cluster host's lowest free LUN and returns the largest, starting from 1. Any
        /// host with no free LUN makes the result -1 at once. Example: hosts returning 3 and 5 give
        /// 5; hosts returning 3 and -1 give -1.
        /// </summary>
        private int FindClusterHostsLowestFreeLun(String clusterName)
        {
            int freeLun = 1; /* TORRILIO starts its LUN mapping from 1 */
            // GetHostsInCluster splits the cluster's hosts value on commas, so each entry here is
            // one host name.
            String[] hosts = GetHostsInCluster(clusterName);
            foreach (String host in hosts)
            {
                int nextFreeLun = FindHostLowestFreeLun(host);
                if (nextFreeLun == -1)
                { // out of LUNs
                    return -1;
                }
                if (nextFreeLun > freeLun)
                {
                    freeLun = nextFreeLun;
                }
            }
            return freeLun;
        }

        /// <summary>
        /// FindClusterLowestFreeLun and FindHostLowestFreeLun differ only in whether mapping_list
        /// is filtered by cluster or by host.
        /// </summary>
        private int FindClusterLowestFreeLun(String cluster)
        {
            StringDictionary args = new StringDictionary();
            args.Add("cluster", cluster);
            return FindLowestFreeLun(args);
        }

        private int FindHostLowestFreeLun(String host)
        {
            StringDictionary args = new StringDictionary();
            args.Add("host", host);
            return FindLowestFreeLun(args);
        }

        /// <summary>
        /// Returns the LUN just above the first unbroken run of mapped LUNs starting at 1, or -1
        /// when that run reaches 254. The scan relies on mapping_list listing LUN values in
        /// ascending order.
        /// </summary>
        private int FindLowestFreeLun(StringDictionary args)
        {
            try
            {
                XmlElement MappingListResult = client.RunCommand("mapping_list", args).ResultXMLElement;
                int freeLun = 0;
                if (MappingListResult == null)
                { /* nothing mapped, very likely */
                    // A null reply means no mapping element came back, so LUN 1 is returned
                    // without scanning.
                    return 1;
                }
                XmlNodeList nodes = MappingListResult.SelectNodes("//lun/@value");
                foreach (XmlNode node in nodes)
                {
                    int currentLun = int.Parse(node.Value);
                    // A jump of more than one from the last accepted LUN ends the scan. Example:
                    // 1,2,3,5 stops at 5 with freeLun 3 and returns 4. 2,3 stops at once with
                    // freeLun 0 and returns 1. A repeat such as 1,1,2 is accepted because the
                    // difference is not above one.
                    if (currentLun - freeLun > 1)
                    { // there is a "hole"
                        break;
                    }
                    freeLun = currentLun;
                }
                // Only exactly 254 counts as full. With LUNs 1 through 254 all mapped this returns
                // -1, which MapToHost turns into a map size error.
                if (freeLun == 254)
                {
                    return -1;
                }
                return freeLun + 1;
            }
            catch (Exception ex)
            {
                // Every exception, including a non-numeric LUN from int.Parse, is wrapped with the
                // volume name.
                throw new TORRILIOVolumeException("Error encountered while getting host lun mapping information:" + Name + "\n", ex);
            }


        }

        /// <summary>
        /// Returns the cluster value of the first host_list entry, and MapToHost treats null and
        /// empty alike as no cluster. Only XmlException is caught here, so command failures pass up
        /// unchanged.
        /// </summary>
        public String GetHostClusterName(String torrilioHost)
        {
            logger.Debug("Getting cluster membership of host:" + torrilioHost);
            String clusterName = null;
            StringDictionary args = new StringDictionary();
            args.Add("host", torrilioHost);
            try
            {
                XmlElement resultXML = client.RunCommand("host_list", args).ResultXMLElement;
                clusterName = resultXML.SelectSingleNode("//cluster/@value").Value;
            }
            catch (XmlException)
            {
                logger.Debug("Host does not belong to a cluster");
                return null;
            }
            return clusterName;
        }

        /// <summary>
        /// Reads the comma-separated hosts value of cluster_list; for example, "h1,h2" gives two
        /// entries. Split keeps empty entries, so a trailing comma yields an empty host name. On
        /// XmlException the result is null instead of an array.
        /// </summary>
        public String[] GetHostsInCluster(String clusterName)
        {
            logger.Debug("Getting hosts in cluster:" + clusterName);
            String hosts;
            StringDictionary args = new StringDictionary();
            args.Add("cluster", clusterName);
            try
            {
                XmlElement resultXML = client.RunCommand("cluster_list", args).ResultXMLElement;
                hosts = resultXML.SelectSingleNode("//hosts/@value").Value;
            }
            catch (XmlException)
            {
                logger.Error("Error Parsing cluster_list");
                return null;
            }
            return hosts.Split(',');
        }

        /// <summary>
        /// Picks a LUN and a mapping target, maps, and returns the LUN used. Below 10.2 a clustered
        /// host is served by mapping to its cluster; on exactly 10.1 that LUN is the largest of the
        /// hosts' own lowest free LUNs. From 10.2 the volume is mapped to the host alone, even when
        /// the host is in a cluster.
        /// </summary>
        public int MapToHost(String host)
        {
            // Mapping is refused if the volume already has a host, unless isNPIVEnabled is set.
            // Reading TorrilioHost calls vol_mapping_list every time.
            if ((TorrilioHost != "") && (!isNPIVEnabled))
            {
                logger.Debug(string.Format("Volume already mapped to {0}, NPIV Enable Status: {1}", torrilioHost, isNPIVEnabled));
                throw new TORRILIOVolumeException("Cant Map volume to host:" + host + " ,Volume already mapped");
            }
            // We need to first check if the Host is part of a higher level mapping, i.e cluster
            int lun = -1;
            String clusterName = GetHostClusterName(host);
            if (clusterName != null && clusterName != "")
            {
                logger.Debug("System " + client.SystemName  + " Double form of version is " + client.SystemVersionAsDouble);
                if (client.SystemVersionAsDouble < 10.2) {
                    logger.Debug("Host:(" + host + ") is a member of cluster:(" + clusterName + ")");
                    if (client.SystemVersionAsDouble == 10.1) {
                        logger.Debug("System is 10.1, considering private maping of hosts");
                        lun = FindClusterHostsLowestFreeLun(clusterName);
                    } else {
                        lun = FindClusterLowestFreeLun(clusterName);
                    }
                    if (lun == -1)
                    {
                        throw new TORRILIOVolumeException("Cant Map volume to cluster:" + clusterName + " , Map size(254) exceeded");
                    }
                    return MapToCluster(clusterName, lun);
                } else {
                    logger.Debug("Host:(" + host + ") is a member of cluster:(" + clusterName + "), on TORRILIO version " + 
                        "10.2 and above we use private mapping of host");
                }
            }
            // Reached for hosts outside a cluster, and for every host from 10.2 on.
            lun = FindHostLowestFreeLun(host);
            if (lun == -1)
            {
                throw new TORRILIOVolumeException("Can't Map volume to host:" + host + " , Map size(254) exceeded");
            }
            return MapToHost(host, lun);
        }

        /// <summary>
        /// Sends map_vol with a cluster argument and, unlike MapToHost(host, lun), no i-am-sure
        /// dictionary. It returns the lun it was given, not a value read back from the machine.
        /// </summary>
        public int MapToCluster(String cluster, int lun)
        {
            try
            {
                StringDictionary volumeArgs = new StringDictionary();
                volumeArgs.Add("vol", Name);
                volumeArgs.Add("cluster", cluster);
                volumeArgs.Add("lun", lun.ToString());
                logger.Debug("Mapping volume:" + Name + " to cluster:" + cluster);
                client.RunCommand("map_vol", volumeArgs);
                return lun;
            }
            catch (XCLICommandExecutionException ex)
            {
                if (ex.commandCode == "VOLUME_BAD_SERIAL")
                    throw new TORRILIOVolumeException("Error mapping volume:" + Name + " Volume does not exist (possibly deleted!!!)");
                else
                    throw new TORRILIOVolumeException("Error mapping volume:" + Name + "to cluster:" + cluster + "\nCommand Error:" + ex.commandStatusStr + "\n", ex);
            }
        }

        /// <summary>
        /// True only when the first current_role in the mirror_list reply is Master and the first
        /// operational value is yes. Every failure, including a null reply or a missing element,
        /// yields false instead of an exception, so false also covers volumes with no mirror.
        /// </summary>
        public bool isMirrorMaster()
        {
            try
            {
                StringDictionary volumeArgs = new StringDictionary();
                volumeArgs.Add("vol", Name);
                StringDictionary args = new StringDictionary();
                args.Add("i-am-sure", "yes");
                logger.Debug("Checking Volume:" + Name + " mirror status");
                XmlElement result = client.RunCommand("mirror_list", volumeArgs, args).ResultXMLElement;
                if ((result.SelectSingleNode("//current_role/@value").Value == "Master") && (result.SelectSingleNode("//operational/@value").Value == "yes"))
                {
                    return true;
                }
            }
            catch (XCLICommandExecutionException)
            {
                logger.Debug("Error retrieving mirror state for the volume:" + Name);
                return false;
            }
            catch (Exception)
            {
                logger.Info("No mirror relation found in system.");
                return false;
            }
            return false;
        }

        /// <summary>
        /// Same test as isMirrorMaster, run against ha_list.
        /// </summary>
        public bool isHAMaster()
        {
            try
            {
                StringDictionary volumeArgs = new StringDictionary();
                volumeArgs.Add("vol", Name);
                StringDictionary args = new StringDictionary();
                args.Add("i-am-sure", "yes");
                logger.Debug("Checking Volume:" + Name + " HA status");
                XmlElement result = client.RunCommand("ha_list", volumeArgs, args).ResultXMLElement;
                if ((result.SelectSingleNode("//current_role/@value").Value == "Master") && (result.SelectSingleNode("//operational/@value").Value == "yes"))
                {
                    return true;
                }
            }
            catch (XCLICommandExecutionException)
            {
                logger.Debug("Error retrieving HA state for the volume:" + Name);
                return false;
            }
            catch (Exception)
            {
                logger.Info("No HA relation found in system.");
                return false;
            }
            return false;
        }

        /// <summary>
        /// Does nothing below 11.5. Otherwise it scans all xmirror entries and keeps the name of
        /// each one whose local volume is this volume and whose role is Master; with several such
        /// entries the last one wins. UNRECOGNIZED_COMMAND falls through to setIsMultiSite, and
        /// other failures are logged and swallowed, leaving xmirrorName as it was.
        /// </summary>
        public void setXmirrorName()
        {
            if (!isThreeWaySupported())
                return;

            try
            {
                logger.Debug("Checking Volume:" + Name + " xmirror status");
                XmlElement result = client.RunCommand("xmirror_list").ResultXMLElement;
                XmlNodeList nodes = result.SelectNodes("//xmirror");
                foreach (XmlNode node in nodes)
                {
                    String xmirrorName = node.SelectSingleNode("name/@value").Value;
                    String localVolName = node.SelectSingleNode("local_volume_name/@value").Value;
                    String xmirrorRole = node.SelectSingleNode("xmirror_role/@value").Value;

                    // Matching uses string.Equals, so it is exact and case-sensitive.
                    if (localVolName.Equals(Name))
                    {
                        if (xmirrorRole.Equals("Master"))
                        {
                            this.xmirrorName = xmirrorName;
                        }
                    }
                }
            }
            catch (XCLICommandExecutionException ex)
            {
                if (ex.commandCode == "UNRECOGNIZED_COMMAND")
                {
                    logger.Warn("Command xmirror_list is not supported. So check MultiSite");
                    setIsMultiSite();
                }
                else
                {
                    logger.Debug("Run command xmirror_list failed");
                }
            }
            catch (Exception)
            {
                logger.Info("No xmirror relation found in system.");
                return;
            }
        }

        /// <summary>
        /// Does nothing below 12.3. It sets isMultiSite when any multisite entry has this volume as
        /// local peer with role Master, and it never sets the flag back to false. All failures are
        /// logged and swallowed.
        /// </summary>
        public void setIsMultiSite()
        {
            if (!isMultiSiteSupported())
                return;

            try
            {
                logger.Debug("Checking Volume:" + Name + " multisite status");
                XmlElement result = client.RunCommand("multisite_list").ResultXMLElement;
                XmlNodeList nodes = result.SelectNodes("//multisite");
                foreach (XmlNode node in nodes)
                {
                    String localVolName = node.SelectSingleNode("local_peer_name/@value").Value;
                    String multisiteRole = node.SelectSingleNode("multisite_role/@value").Value;

                    if (localVolName.Equals(Name))
                    {
                        if (multisiteRole.Equals("Master"))
                        {
                            isMultiSite = true;
                        }
                    }
                }
            }
            catch (XCLICommandExecutionException ex)
            {
                if (ex.commandCode == "UNRECOGNIZED_COMMAND")
                {
                    logger.Warn("Command multisite_list is not supported");
                }
                else
                {
                    logger.Debug("Run command multisite_list failed");
                }
            }
            catch (Exception)
            {
                logger.Info("No multisite relation found in system.");
                return;
            }
        }

        /// <summary>
        /// Does nothing below 12.0, where LunSerial is computed instead. From 12.0 it looks the
        /// volume up by the name field, so it must run after parsing. Any failure, including a
        /// missing element, becomes TORRILIOVolumeException without an inner exception, and that
        /// makes the constructors fail.
        /// </summary>
        public void setLunSerial()
        {
            if (versionUnder(client.SystemVersionAsDouble, 12.0))
                return;

            try
            {
                logger.Debug("Querying Volume:" + Name + " page 80 data");
                StringDictionary volumeArgs = new StringDictionary();
                volumeArgs.Add("vol", name);
                XmlElement result = client.RunCommand("vol_list_extended", volumeArgs).ResultXMLElement;
                lunSerial = result.SelectSingleNode("//product_serial_number/@value").Value;
            }
            catch (XCLICommandExecutionException)
            {
                logger.Debug("Error querying page 80 data for the volume:" + Name);
                throw new TORRILIOVolumeException("Error querying page 80 data for the volume:" + Name);
            }
            catch (Exception)
            {
                throw new TORRILIOVolumeException("Error querying page 80 data for the volume:" + Name);
            }
        }

        /// <summary>
        /// Maps to one host at the given LUN with the i-am-sure confirmation and returns that LUN.
        /// MapToHost(host) calls it after choosing a free LUN.
        /// </summary>
        public int MapToHost(String host, int lun)
        {
            try
            {
                StringDictionary volumeArgs = new StringDictionary();
                volumeArgs.Add("vol", Name);
                volumeArgs.Add("host", host);
                volumeArgs.Add("lun", lun.ToString());
                StringDictionary args = new StringDictionary();
                args.Add("i-am-sure", "yes");
                logger.Debug("Mapping volume:" + Name + " to host:" + host);
                client.RunCommand("map_vol", volumeArgs, args);
                return lun;
            }
            catch (XCLICommandExecutionException ex)
            {
                if (ex.commandCode == "VOLUME_BAD_SERIAL")
                    throw new TORRILIOVolumeException("Error mapping volume:" + Name + " Volume does not exist (possibly deleted!!!)");
                else
                    throw new TORRILIOVolumeException("Error mapping volume:" + Name + " to host:" + host + "\nCommand Error:" + ex.commandStatusStr + "\n", ex);
            }
        }

        ///
        /// Unmap the current volume for the current host
        ///
        public void UnmapFromCurrentHost()
        {
            logger.Debug("Unmapping volume from current host");
            // Reading TorrilioHost sends vol_mapping_list. If no mapping element comes back, the
            // host name is empty and unmap_vol is sent with it.
            String torrilioHost = TorrilioHost;
            logger.Debug("Found host " + torrilioHost);
            try
            {
                StringDictionary volumeArgs = new StringDictionary();
                volumeArgs.Add("vol", Name);
                // IsMappedToCluster sends vol_mapping_list a second time, and that fresh reply
                // decides between the cluster and host argument.
                if (IsMappedToCluster)
                {
                    logger.Debug("Host:(" + torrilioHost + ") is a member of cluster:(" + torrilioHost + ")");
                    volumeArgs.Add("cluster", torrilioHost);
                }
                else
                {
                    volumeArgs.Add("host", torrilioHost);
                }
                StringDictionary args = new StringDictionary();
                args.Add("i-am-sure", "yes");
                client.RunCommand("unmap_vol", volumeArgs, args);
            }
            catch (XCLICommandExecutionException ex)
            {
                if (ex.commandCode == "VOLUME_BAD_SERIAL")
                    throw new TORRILIOVolumeException("Error unmapping volume:" + Name + " Volume does not exist (possibly deleted!!!)");
                else
                    throw new TORRILIOVolumeException("Error unmapping volume:" + Name + " from currenthost:" + torrilioHost + "\nCommand Error:" + ex.commandStatusStr + "\n", ex);
            }
        }

        ///
        /// Unmap the current volume for the all the mapped host
        ///
        public void UnmapFromAllHosts()
        {
            // Collects every mapping first, keyed by host name with the cluster flag as value,
            // then unmaps them in the dictionary's sorted key order. A host name listed twice
            // makes Add throw ArgumentException, which no catch here handles. The first failing
            // unmap stops the loop, and earlier unmaps stay done.
            SortedDictionary<String, bool> torrilioHosts = new SortedDictionary<string, bool>();

            StringDictionary volumeArgs;
            XmlNodeList nodes;
            XmlElement volMappedHostXML;
            bool isCluster;
            try
            {
                volumeArgs = new StringDictionary();
                // Clears the cached host, and this method does not set it again.
                torrilioHost = "";
                volumeArgs.Add("vol", Name);
                volMappedHostXML = client.RunCommand("vol_mapping_list", volumeArgs).ResultXMLElement;
                if (volMappedHostXML != null)
                {
                    nodes = volMappedHostXML.SelectNodes("//vol_mapping");
                    foreach (XmlNode node in nodes)
                    {
                        string host = node.SelectSingleNode("host/@value").Value;
                        // Entries with an empty host value are skipped and never unmapped.
                        if (!String.IsNullOrEmpty(host))
                        {
                            isCluster = node.SelectSingleNode("type/@value").Value.Equals("cluster");
                            torrilioHosts.Add(host, isCluster);
                        }
                    }
                }
            }
            catch (XCLICommandExecutionException ex)
            {
                if (ex.commandCode == "VOLUME_BAD_SERIAL")
                    throw new TORRILIOVolumeException("Error getting host mapping for  volume:" + Name + " Volume does not exist (possibly deleted!!!)");
                else
                    throw new TORRILIOVolumeException("Error getting TORRILIO host mapping for  volume:" + Name + "\n", ex);
            }

            logger.Debug("Unmapping volume from all the hosts");
            foreach (string host in torrilioHosts.Keys)
            {
                logger.Debug("Found host " + host);
                try
                {
                    StringDictionary mapingArgs = new StringDictionary();
                    mapingArgs.Add("vol", Name);
                    if (torrilioHosts[host])
                    {
                        logger.Debug("Host:(" + host + ") is a member of cluster:(" + host + ")");
                        mapingArgs.Add("cluster", host);
                    }
                    else
                    {
                        mapingArgs.Add("host", host);
                    }
                    StringDictionary args = new StringDictionary();
                    args.Add("i-am-sure", "yes");
                    client.RunCommand("unmap_vol", mapingArgs, args);
                }
                catch (XCLICommandExecutionException ex)
                {
                    if (ex.commandCode == "VOLUME_BAD_SERIAL")
                        throw new TORRILIOVolumeException("Error unmapping volume:" + Name + " Volume does not exist (possibly deleted!!!)");
                    else
                        throw new TORRILIOVolumeException("Error unmapping volume:" + Name + " from currenthost:" + host + "\nCommand Error:" + ex.commandStatusStr + "\n", ex);
                }
            }
        }
        ///
        /// Create a snapshop of the current volume .Snapshot name will be generated.
        ///
        public TorrilioVolume SnapShot(String snapShotName)
        {
            try
            {
                StringDictionary args = new StringDictionary();
                args.Add("vol", Name);
                // An empty name leaves the name argument out so that the machine picks one.
                // SnapShot() passes the empty string for that purpose.
                if (snapShotName != "")
                {
                    args.Add("name", snapShotName);
                }
                logger.Info("Creating Snapshot for" + Name);
                // The snapshot_create reply goes through the XML constructor, so the new object
                // also runs setXmirrorName and setLunSerial, which send commands of their own.
                TorrilioVolume snapshot = new TorrilioVolume(client, client.RunCommand("snapshot_create", args).ResultXMLElement);
                logger.Info("Snapshot(" + snapshot.Name + ") Created");
                return snapshot;
            }
            catch (XCLICommandExecutionException ex)
            {

                if (ex.commandCode == "VOLUME_BAD_SERIAL")
                    throw new TORRILIOVolumeException("Error taking a snapshot of volume:" + Name + " Volume does not exist (possibly deleted!!!)");
                else
                    throw new TORRILIOVolumeException("Error taking a snapshot of  volume:" + Name + "\nCommand Error:" + ex.commandStatusStr + "\n", ex);
            }
        }

        /// <summary>
        /// Duplicates this object through snapshot_duplicate and builds the result from the reply.
        /// The optional name follows the same rule as SnapShot.
        /// </summary>
        public TorrilioVolume SnapShotByCopy(String snapShotName)
        {
            try
            {
                StringDictionary args = new StringDictionary();
                args.Add("snapshot", Name); //not vol so can't use SnapShot
                if (snapShotName != "")
                {
                    args.Add("name", snapShotName);
                }
                logger.Info("Duplicating Snapshot for" + Name);
                TorrilioVolume snapshot = new TorrilioVolume(client,client.RunCommand("snapshot_duplicate", args).ResultXMLElement);
                logger.Info("Snapshot(" + snapshot.Name + ") Created");
                return snapshot;
            }
            catch (XCLICommandExecutionException ex)
            {

                if (ex.commandCode == "VOLUME_BAD_SERIAL")
                    throw new TORRILIOVolumeException("Error taking a snapshot of snapshot:" + Name + " Volume does not exist (possibly deleted!!!)");
                else
                    throw new TORRILIOVolumeException("Error taking a snapshot of  snapshot:" + Name + "\nCommand Error:" + ex.commandStatusStr + "\n", ex);
            }
        }

        ///
        /// Create a snapshot of the current volume.
        ///
        public TorrilioVolume SnapShot()
        {
            return SnapShot("");
        }

        ///
        /// Create a mirror snapshot of the current volume .Snapshot name will be generated.
        ///
        public TorrilioVolume MirrorSnapShotCreate()
        {
            return MirrorSnapShotCreate("");
        }

        ///
        /// Create a mirror snapshot of the current volume
        ///
        public TorrilioVolume MirrorSnapShotCreate(String snapShotName)
        {
            try
            {
                StringDictionary args = new StringDictionary();
                args.Add("vol", Name);
                // name is added only for a non-empty snapShotName, but the slave_name added next
                // always carries snapShotName, empty or not.
                if (snapShotName != "")
                {
                    args.Add("name", snapShotName);
                }
                // function for create manual snapshot.
                args.Add("slave_name", snapShotName);
                logger.Info("Creating Mirrored Snapshot for" + Name);
                TorrilioVolume snapshot = new TorrilioVolume(client, client.RunCommand("mirror_create_snapshot", args).ResultXMLElement);
                logger.Info("Mirrored Snapshot(" + snapshot.Name + ") Created");
                return snapshot;
            }
            catch (XCLICommandExecutionException ex)
            {
                switch (ex.commandCode)
                {
                    case "UNRECOGNIZED_COMMAND":
                        //old machine does not support this
                        logger.Warn("Command mirror_create_snapshot is not exist");
                        // Returns null on systems without the command, so callers of both
                        // overloads must handle a null result.
                        return null;
                    case "VOLUME_BAD_SERIAL":
                        throw new TORRILIOVolumeException("Error taking mirrored snapshot of volume:" + Name + " Volume does not exist (possibly deleted!!!)");
                    case "LOCAL_PEER_IS_NOT_MASTER":
                        throw new TORRILIOVolumeException("Error taking mirrored snapshot of volume:" + Name + " Local volume is not a mirror master");
                    default:
                        throw new TORRILIOVolumeException("Error taking a mirrored snapshot of  volume:" + Name + "\nCommand Error:" + ex.commandStatusStr + "\n", ex);
                }
            }

        }

        ///
        /// Create a ha snapshot of the current volume
        ///
        public TorrilioVolume HASnapshotCreate(String snapShotName)
        {
            try
            {
                // isMultiSite only changes what is logged here; the same ha_create_snapshot call
                // is sent either way.
                if (isMultiSite)
                {
                    logger.Info("MultiSite HA Snapshot are supported but not actually used.");
                }
                StringDictionary args = new StringDictionary();
                args.Add("vol", Name);
                if (snapShotName != "")
                {
                    args.Add("name", snapShotName);
                }
                logger.Info("Creating HA Snapshot for " + Name);
                TorrilioVolume snapshot = new TorrilioVolume(client, client.RunCommand("ha_create_snapshot", args).ResultXMLElement);
                logger.Info("HA Snapshot(" + snapshot.Name + ") Created");
                return snapshot;
            }
            catch (XCLICommandExecutionException ex)
            {
                switch (ex.commandCode)
                {
                    case "UNRECOGNIZED_COMMAND":
                        //old machine does not support this
                        logger.Warn("Command ha_create_snapshot is not exist");
                        // Returns null on systems without the command, as MirrorSnapShotCreate
                        // does.
                        return null;
                    case "HA_IS_NOT_SYNCHRONIZED":
                        throw new TORRILIOVolumeException("HA is not synchronized");
                    case "HA_IS_NON_OPERATIONAL":
                        throw new TORRILIOVolumeException("HA is non-operational");
                    case "LOCAL_PEER_IS_NOT_MASTER":
                        throw new TORRILIOVolumeException("This is not ha master");
                    default:
                        throw new TORRILIOVolumeException("Error taking a HA snapshot of  volume:" + Name + "\nCommand Error:" + ex.commandStatusStr + "\n", ex);
                }
            }

        }

        /// <summary>
        /// True once setXmirrorName has stored a name, which needs 11.5 or above and an entry with
        /// role Master for this volume.
        /// </summary>
        public bool isThreeWay()
        {
            if (xmirrorName == null)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Compares the text of machineVersion, not SystemVersionAsDouble, against "11.5".
        /// </summary>
        private bool isThreeWaySupported()
        {
            // machine version under 11.5 does not support 3way.
            if (versionUnder(machineVersion.ToString(), "11.5"))
            {
                logger.Info("3Way Mirror Snapshot is not supported on TORRILIO System under 11.5.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same text-based check as isThreeWaySupported, against "12.3".
        /// </summary>
        private bool isMultiSiteSupported()
        {
            // machine version under 12.3 does not support multi site.
            if (versionUnder(machineVersion.ToString(), "12.3"))
            {
                logger.Info("MultiSite Mirror Snapshot is not supported on A9K System under 12.3.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Compares only the first two dot-separated numbers, as integers; further parts are
        /// ignored, and both strings must have at least two parts. Example: "11.10" against "11.5"
        /// is not under, because 10 &gt; 5. "12.3.1" against "12.3" is not under either.
        /// </summary>
        private bool versionUnder(string version1, string version2)
        {
            string[] version1_array = version1.Trim().Split('.');
            int major1 = Convert.ToInt32(version1_array[0]);
            int minor1 = Convert.ToInt32(version1_array[1]);

            string[] version2_array = version2.Trim().Split('.');
            int major2 = Convert.ToInt32(version2_array[0]);
            int minor2 = Convert.ToInt32(version2_array[1]);
            if (major1 < major2)
                return true;
            if (major1 > major2)
                return false;
            if (minor1 < minor2)
                return true;
            return false;
        }

        /// <summary>
        /// Plain double comparison; for example, 11.5 &lt; 12.0 is true. As doubles, 11.10 equals
        /// 11.1, so this overload can order versions differently from the string one.
        /// </summary>
        private bool versionUnder(double version1, double version2)
        {
            return version1 < version2;
        }

        /// <summary>
        /// Create a mirror snapshot of the master volume.
        /// </summary>
        public TorrilioVolume MasterMirrorSnapshotCreate(String snapShotName) {
            // Finds the target through FindSmaster before building arguments, and returns null
            // when no target name comes back. Unlike MirrorSnapShotCreate, it sends a target
            // argument. It has no UNRECOGNIZED_COMMAND case, so that code ends in the default
            // error.
            try {
                StringDictionary args = new StringDictionary();
                String targetName = FindSmaster();
                if (string.IsNullOrEmpty(targetName))
                {
                    return null;
                }
                args.Add("vol", Name);
                args.Add("target", targetName);
                // slave_name is sent with snapShotName even when the name argument is left out.
                if (snapShotName != "")
                {
                    args.Add("name", snapShotName);
                }
                // function for master create mirror snapshot.
                args.Add("slave_name", snapShotName);
                logger.Info("3way Mirrorred Snapshot and MultiSite Mirrorred Snapshot are supported but not actually used.");
                logger.Info("Creating Mirrorred Snapshot for" + Name);
                TorrilioVolume snapshot = new TorrilioVolume(client, client.RunCommand("mirror_create_snapshot", args).ResultXMLElement);
                logger.Info("Mirrored Snapshot(" + snapshot.Name + ") Created");
                return snapshot;
            } catch (XCLICommandExecutionException ex) {
                switch (ex.commandCode)
                {
                    case "VOLUME_BAD_SERIAL":
                        throw new TORRILIOVolumeException("Error taking mirrored snapshot of volume:" + Name + " Volume does not exist (possibly deleted!!!)");
                    case "LOCAL_PEER_IS_NOT_MASTER":
                        throw new TORRILIOVolumeException("Error taking mirrored snapshot of volume:" + Name + " Local volume is not a mirror master");
                    default:
                        throw new TORRILIOVolumeException("Error taking a mirrored snapshot of  volume:" + Name + "\nCommand Error:" + ex.commandStatusStr + "\n", ex);
                }
            }
        }

        /// <summary>
        /// Create a HA snapshot of the master volume.
        /// </summary>
        public TorrilioVolume MasterHASnapshotCreate(String snapShotName)
        {
            try
            {
                StringDictionary args = new StringDictionary();
                // Same flow as MasterMirrorSnapshotCreate, using ha_create_snapshot. The
                // slave_name argument is added here as well.
                String targetName = FindSmaster();
                if (string.IsNullOrEmpty(targetName))
                {
                    return null;
                }
                args.Add("vol", Name);
                args.Add("target", targetName);
                if (snapShotName != "")
                {
                    args.Add("name", snapShotName);
                }
                // function for master create mirror snapshot.
                args.Add("slave_name", snapShotName);
                logger.Info("MultiSite HA Snapshot are supported but not actually used.");
                logger.Info("Creating HA Snapshot for" + Name);
                TorrilioVolume snapshot = new TorrilioVolume(client, client.RunCommand("ha_create_snapshot", args).ResultXMLElement);
                logger.Info("HA Snapshot(" + snapshot.Name + ") Created");
                return snapshot;
            }
            catch (XCLICommandExecutionException ex)
            {
                switch (ex.commandCode)
                {
                    case "VOLUME_BAD_SERIAL":
                        throw new TORRILIOVolumeException("Error taking ha snapshot of volume:" + Name + " Volume does not exist (possibly deleted!!!)");
                    case "LOCAL_PEER_IS_NOT_MASTER":
                        throw new TORRILIOVolumeException("Error taking ha snapshot of volume:" + Name + " Local volume is not a mirror master");
                    default:
                        throw new TORRILIOVolumeException("Error taking a ha snapshot of  volume:" + Name + "\nCommand Error:" + ex.commandStatusStr + "\n", ex);
                }
            }
        }

        /// <summary>
        /// Asks xmirror_list for this object's xmirrorName and returns the first
        /// smaster_target_name. UNRECOGNIZED_COMMAND gives null, which the Master snapshot methods
        /// turn into a null result. Other command errors and a missing element throw
        /// TORRILIOVolumeException.
        /// </summary>
        private String FindSmasterOfThreeWay()
        {
            try
            {
                StringDictionary volumeArgs = new StringDictionary();
                volumeArgs.Add("xmirror", xmirrorName);
                logger.Debug("Finding Smaster for 3way:" + xmirrorName);
                XmlElement result = client.RunCommand("xmirror_list", volumeArgs).ResultXMLElement;
                return result.SelectSingleNode("//smaster_target_name/@value").Value;
            }
            catch (XCLICommandExecutionException ex)
            {
                if (ex.commandCode == "UNRECOGNIZED_COMMAND")
                {
                    logger.Warn("Failed to run command xmirror_list in FindSmaster");
                    return null;
                }
                else
                {
                    logger.Debug("Run command xmirror_list failed in FindSmaster");
                    throw new TORRILIOVolumeException("Error retrieving Smaster for the 3way with error message:" + ex.Message);
                }
            }
            catch (Exception)
            {
                logger.Debug("Error retrieving Smaster for the 3way:" + xmirrorName);
                throw new TORRILIOVolumeException("Error retrieving Smaster for the 3way:" + xmirrorName);
            }
        }

        /// <summary>
        /// Same lookup as FindSmasterOfThreeWay, run through multisite_list and filtered by this
        /// volume's name.
        /// </summary>
        private String FindSmasterOfMultiSite()
        {
            try
            {
                StringDictionary volumeArgs = new StringDictionary();
                volumeArgs.Add("vol", Name);
                logger.Debug("Finding Smaster for MultiSite:" + Name);
                XmlElement result = client.RunCommand("multisite_list", volumeArgs).ResultXMLElement;
                return result.SelectSingleNode("//smaster_target_name/@value").Value;
            }
            catch (XCLICommandExecutionException ex)
            {
                if (ex.commandCode == "UNRECOGNIZED_COMMAND")
                {
                    logger.Warn("Failed to run command multisite_list in FindSmaster");
                    return null;
                }
                else
                {
                    logger.Debug("Run command multisite_list failed in FindSmaster");
                    throw new TORRILIOVolumeException("Error retrieving Smaster for the MultiSite with error message:" + ex.Message);
                }
            }
            catch (Exception)
            {
                logger.Debug("Error retrieving Smaster for the MultiSite:" + xmirrorName);
                throw new TORRILIOVolumeException("Error retrieving Smaster for the MultiSite:" + xmirrorName);
            }
        }

        /// <summary>
        /// Chooses by isMultiSite alone. The constructors set that flag only after xmirror_list was
        /// unrecognized.
        /// </summary>
        private String FindSmaster()
        {
            if (isMultiSite)
            {
                return FindSmasterOfMultiSite();
            }
            else
            {
                return FindSmasterOfThreeWay();
            }

        }

        /// <summary>
        /// Builds the 11-character form from a ScsiLunSerial: two machine characters, five hex
        /// digits of the decimal machine number, and four hex digits of torrilioSerial. Example:
        /// machineId "AB12345" and torrilioSerial 255 give "AB0303900FF". Unlike LunSerial, it
        /// reads exactly five digits and does not upper-case the machine characters.
        /// </summary>
        public static String ConstructScsiLunSerial(ScsiLunSerial scsiLunSerial)
        {
            StringBuilder buffer = new StringBuilder();
            // Add machine code
            String temp = scsiLunSerial.machineId.Substring(0, 2);
            buffer.Append(temp);
            // Hexadecimal Formatted MachineSer
            temp = int.Parse(scsiLunSerial.machineId.Substring(2, 5)).ToString("X").PadLeft(5, '0');
            buffer.Append(temp);
            // Hexadecimal Formatted xivserial
            temp = scsiLunSerial.torrilioSerial.ToString("X").PadLeft(4, '0');
            buffer.Append(temp);
            return buffer.ToString();
        }

        /// <summary>
        /// Reverses ConstructScsiLunSerial. Example: "AB0303900FF" gives machineId "AB12345",
        /// because hex 03039 is 12345, and torrilioSerial 255 from hex 00FF. Any parse or length
        /// failure is rethrown as XCLIBaseException naming the input.
        /// </summary>
        public static ScsiLunSerial ParseScsiLunSerial(String lunSerial)
        {
            ScsiLunSerial serial = new ScsiLunSerial();
            string machineCode, machineSer;
            try
            {
                machineCode = lunSerial.Substring(0, 2);
                machineSer = int.Parse(lunSerial.Substring(2, 5), System.Globalization.NumberStyles.HexNumber).ToString();
                serial.machineId = machineCode + machineSer.PadLeft(5, '0');
                if (lunSerial.Length > 11)
                {
                    // A serial longer than 11 characters is read as carrying a WWN tail instead of
                    // a volume serial, so torrilioSerial keeps its default of 0 in that case.
                    serial.wwn = "6001738CFC9" + lunSerial.Substring(2);
                }
                else
                {
                    // The serial is every hex character from position 7 to the end, so an
                    // 11-character input yields four digits.
                    serial.torrilioSerial = int.Parse(lunSerial.Substring(7), System.Globalization.NumberStyles.HexNumber);
                }
            }
            catch (Exception e)
            {
                throw new XCLIBaseException("Invalid volume serial number supplied:" + lunSerial, e);
            }

            return serial;
        }

        ///
        /// Takes the MasterWWN value of the volume.
        ///
        public string GetMasterWWN()
        {
            // Returns empty, without a command, for non-snapshots or when no master name is set.
            // Otherwise it returns the first wwn in the master's vol_list reply, or empty when the
            // reply is null.
            try
            {
                if (!String.IsNullOrEmpty(MasterVolume) && isSnapShot)
                {
                    String wwn ;
                    StringDictionary volumeArgs = new StringDictionary();
                    volumeArgs.Add("vol", masterVolume);
                    XmlElement masterVolumeXML = client.RunCommand("vol_list", volumeArgs).ResultXMLElement;
                    if (masterVolumeXML != null)
                    {
                        wwn = masterVolumeXML.SelectSingleNode("//wwn/@value").Value;
                    }
                    else
                    {
                        wwn = String.Empty;
                    }
                    return wwn;
                }
                else
                {
                    return String.Empty;
                }
            }
            catch (XCLICommandExecutionException ex)
            {
                if (ex.commandCode == "VOLUME_BAD_SERIAL")
                    throw new TORRILIOVolumeException("Error getting host mapping for  volume:" + MasterVolume + " Volume does not exist (possibly deleted!!!)");
                else
                    throw new TORRILIOVolumeException("Error getting TORRILIO host mapping for  volume:" + MasterVolume + "\n", ex);
            }
        }
        ///
        /// Takes the ovlm details of the volume's.
        ///
        public string GetOlvmRemoteName()
        {
            // Below 11.3 returns empty without a command. Only command failures are caught, and
            // they become an empty result.
            if (client.SystemVersionAsDouble >= 11.3)
            {
                try
                {
                    StringDictionary olvmArgs = new StringDictionary();
                    olvmArgs.Add("vol", name);
                    XmlElement olvmListXML = client.RunCommand("olvm_list", olvmArgs).ResultXMLElement;
                    return olvmListXML.SelectSingleNode("//target_name/@value").Value;
                }
                catch (XCLICommandExecutionException ex)
                {
                    logger.Warn("Failed to run command olvm_list in GetOlvmRemoteName");
                    return String.Empty;
                }
            }
            else
            {
                return String.Empty;
            }
        }

        public string GetMasterOlvmRemoteName()
        {
            // Same as GetOlvmRemoteName but for MasterVolume, with no snapshot check; for a
            // non-snapshot the master name sent is empty.
            if (client.SystemVersionAsDouble >= 11.3)
            {
                try
                {
                    StringDictionary olvmArgs = new StringDictionary();
                    olvmArgs.Add("vol", MasterVolume);
                    XmlElement olvmListXML = client.RunCommand("olvm_list", olvmArgs).ResultXMLElement;
                    return olvmListXML.SelectSingleNode("//target_name/@value").Value;
                }
                catch (XCLICommandExecutionException ex)
                {
                    logger.Warn("Failed to run command olvm_list in GetMasterOlvmRemoteName");
                    return String.Empty;
                }
            }
            else
            {
                return String.Empty;
            }
        }
        public OLVMSTATUS GetMasterOlvmStatus()
        {
            try
            {
                // Maps the master's proxy value with the same table as RefreshGetOLVMStatus. No
                // master, a version below 11.3, or a null reply each return none.
                if (!String.IsNullOrEmpty(MasterVolume) && isSnapShot)
                {
                    if (client.SystemVersionAsDouble >= 11.3)
                    {
                        StringDictionary volumeArgs = new StringDictionary();
                        volumeArgs.Add("vol", masterVolume);
                        volumeArgs.Add("show_proxy", "yes");
                        XmlElement masterVolumeXML = client.RunCommand("vol_list", volumeArgs).ResultXMLElement;
                        if (masterVolumeXML != null)
                        {
                            String olvmStatusStr = masterVolumeXML.SelectSingleNode("//proxy/@value").Value;
                            OLVMSTATUS masterOlvmStatus = OLVMSTATUS.none;
                            switch (olvmStatusStr)
                            {
                                case "none":
                                    masterOlvmStatus = OLVMSTATUS.none;
                                    break;
                                case "proxy migration":
                                case "owner migration":
                                    masterOlvmStatus = OLVMSTATUS.migration;
                                    break;
                                case "proxy":
                                    masterOlvmStatus = OLVMSTATUS.proxy;
                                    break;
                                case "owner":
                                    masterOlvmStatus = OLVMSTATUS.owner;
                                    break;
                                default:
                                    masterOlvmStatus = OLVMSTATUS.none;
                                    logger.Debug("Unknow OLVM Status \"" + olvmStatusStr + "\" for volume:" + Name + "\n");
                                    break;
                            }
                            return masterOlvmStatus;
                        }
                        else
                        {
                            return OLVMSTATUS.none;
                        }
                    }
                    else
                    {
                        return OLVMSTATUS.none;
                    }
                }
                else
                {
                    return OLVMSTATUS.none;
                }
            }
            catch (XCLICommandExecutionException ex)
            {
                if (ex.commandCode == "VOLUME_BAD_SERIAL")
                    throw new TORRILIOVolumeException("Error getting OLVM for volume:" + MasterVolume + " Volume does not exist (possibly deleted!!!)");
                else
                    throw new TORRILIOVolumeException("Error getting TORRILIO OLVM for volume:" + MasterVolume + "\n", ex);
            }
        }

        ///
        /// Takes the host to which the master volume is mapped.
        ///
        public string GetMasterMappedHost()
        {
            try
            {
                // Returns the first host mapped to the master, or empty for non-snapshots and for
                // a null mapping reply. Like RefreshGetMappedHostInfo, it ignores any further
                // mappings.
                if (isSnapShot && !String.IsNullOrEmpty(MasterVolume))
                {
                    String host;
                    StringDictionary volumeArgs = new StringDictionary();
                    volumeArgs.Add("vol", MasterVolume);
                    XmlElement volMappedHostXML = client.RunCommand("vol_mapping_list", volumeArgs).ResultXMLElement;
                    if (volMappedHostXML != null)
                    {
                        host = volMappedHostXML.SelectSingleNode("//host/@value").Value;
                    }
                    else
                    {
                        host = String.Empty;
                    }
                    return host;
                }
                else
                {
                    return String.Empty;
                }
            }
            catch (XCLICommandExecutionException ex)
            {
                if (ex.commandCode == "VOLUME_BAD_SERIAL")
                    throw new TORRILIOVolumeException("Error getting host mapping for  volume:" + MasterVolume + " Volume does not exist (possibly deleted!!!)");
                else
                    throw new TORRILIOVolumeException("Error getting TORRILIO host mapping for  volume:" + MasterVolume + "\n", ex);
            }
        }
    }  
}

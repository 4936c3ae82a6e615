using System;
using System.Reflection;
using log4net;
using System.Collections.Generic;
using Com.IBM.TORRILIO.Leia.Client.XCLI;

namespace VMServerSupport
{
    /// <summary>
    /// The VMServerClient class implements common behavior of various virtual machine support modules. 
    /// </summary>
    public class VMServerClient
    {

        /// <summary>
        /// The loger for the managed service
        /// </summary>
        protected ILog logger = null;

        /// <summary>
        /// Gets the name of the current virtual machine
        /// </summary>
        public virtual string VirtualMachine
        {
            // The base class has no current machine, so callers get null unless a derived module
            // overrides this.
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Clears VM to VM server connection
        /// </summary>
        public virtual void ClearConnection()
        {
        }

        /// <summary>
        /// Find the Dynamic LUN candidate which mapping is defined by dynamic LUNs file.
        /// </summary>
        /// <param name="wwn">SCSI identifies(uid)</param>
        /// <param name="volume">the volume which SCSI LUN is choosen.</param>
        public virtual void AddScsiLunCandidate(string wwn, TorrilioVolume volume)
        {
        }


        /// <summary>
        /// Clear LUN candidate dictionary.
        /// </summary>
        public virtual void ClearScsiLunCandidates()
        {
        }


        /// <summary>
        /// Gets the list of virtual FC HBA WWNs that are registered with VM Server
        /// </summary>
        /// <returns> List of HBA WWNs registered with the VM Server</returns>
        public virtual List<string> GetHBAs()
        {
            // Null, not an empty list, is the base result; callers must check for null before
            // enumerating.
            return null;
        }

        /// <summary>
        /// Gets the list of virtual NPIV FC HBA WWNs that are configured with VM Server
        /// </summary>
        /// <returns> List of vFC HBA WWNs configured with the VM Server</returns>
        public virtual List<string> GetNPIVHBAs()
        {
            // Same contract as GetHBAs: null unless a derived module supplies the NPIV list.
            return null;
        }

        /// <summary>
        /// Add physical LUNs mapped to the VM as physical disks
        /// </summary>
        public virtual void AddPhDisksToVM()
        {
        }

        /// <summary>
        /// Remove physical disks mapped to the VM from the VM.
        /// </summary>
        public virtual void RemovePhDisksFromVM()
        {
        }

        /// <summary>
        /// Gets the VMType of current virtual machine
        /// </summary>
        public static VMType getVMType()
        {
            ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            // Any failure while probing is logged as fatal and falls through to VMType.Unknown, so
            // callers must handle Unknown rather than expect an exception.
            try
            {
                // Empty strings are passed for all four constructor arguments; the shown code
                // supplies no host or credentials.
                WMIService.MSCIMV2ServiceEX wmiEx = new WMIService.MSCIMV2ServiceEX("", "", "", "");

                // Order matters: Hyper-V is checked before VMware, and a host that passes neither
                // check is reported as physical, not unknown.
                if (wmiEx.isMSVM())
                {
                    return VMType.HyperVType;
                }
                else if (wmiEx.isVMWareVM())
                {
                    return VMType.VMwareType;
                }
                else
                {
                    return VMType.PhysicalType;
                }
            }
            catch (System.Runtime.InteropServices.SEHException e)
            {
                logger.Fatal(e.Message);
            }
            catch (Exception e)
            {
                logger.Fatal(e.Message);
            }
            // Reached only when one of the catch blocks ran; a successful probe always returns
            // from inside the try.
            return VMType.Unknown;
        }
    }
    
    /// <summary>
    /// A more specific exception for errors in VM Support package.
    /// </summary>
    public class VMServerException : ApplicationException
    {
        /// <summary>
        /// Throws of this type carry VM support failures, distinct from NoSCSILunFoundException,
        /// which also derives directly from ApplicationException, so a catch for one does not catch
        /// the other.
        /// </summary>
        public VMServerException()
            : base()
        { }

        public VMServerException(string message)
            : base(message)
        { }

        public VMServerException(string message, Exception innerException)
            : base(message, innerException)
        { }

    }

    /// <summary>
    /// Reports cannot find the matched SCSI LUN.
    /// </summary>
    public class NoSCSILunFoundException : ApplicationException
    {
        public NoSCSILunFoundException()
            : base()
        { }

        public NoSCSILunFoundException(string message)
            : base(message)
        { }

        public NoSCSILunFoundException(string message, Exception innerException)
            : base(message, innerException)
        { }
    }

    /// <summary>
    /// Enumerates VM/Host Types
    /// </summary>
    public enum VMType
    {
        /// <summary>The VM type for VMware ESX and vCenter Server</summary>
        VMwareType = 0,
        /// <summary>The VM type for Microsoft Hyper-V Server</summary>
        HyperVType = 1,
        /// <summary>The VM type for physical host</summary>
        PhysicalType = 2,
        /// <summary>The  Unknown VM Type</summary>
        Unknown = 3
    }

    /// <summary>
    /// Contains VM/Host Type strings exposed by WMI on different hosts
    /// </summary>
    public struct VMTypeStruct
    {
        /// <summary>The VM type string for VMware ESX and vCenter Server</summary>
        public const string s_VMwareType = "ESX/vCenter virtual machine";
        /// <summary>The VM type string for Microsoft Hyper-V Server</summary>
        public const string s_HyperVType = "Hyper-V virtual machine";
        /// <summary>The VM type string for physical host</summary>
        public const string s_PhysicalType = "Physical machine";
    }
    
}

/*
 * Tells whether a computer is a Hyper-V or a VMware virtual machine by matching the Manufacturer
 * and Model that WMI's Win32_ComputerSystem reports against fixed prefixes. The constructor only
 * builds the scope. Each check connects and queries anew.
 */
using System;
using System.Management;

namespace WMIService
{
    /// <summary>
    /// Reads a computer's root\cimv2 WMI namespace; with empty arguments, the local computer's.
    /// </summary>
    public class MSCIMV2ServiceEX
    {
        private readonly ManagementScope scope;

        public MSCIMV2ServiceEX(string computer, string user, string password, string domain)
        {
            ConnectionOptions options = new ConnectionOptions();
            // Without a user, the connection runs as the caller's own identity, and password and
            // domain are ignored.
            if (!String.IsNullOrEmpty(user))
            {
                options.Username = user;
                options.Password = password;
                // A domain EXAMPLE gives the authority ntlmdomain:EXAMPLE. With no domain, the
                // authority is left unset.
                options.Authority = String.IsNullOrEmpty(domain) ? null : "ntlmdomain:" + domain;
            }
            // "." names the local computer.
            scope = new ManagementScope(@"\\" + (String.IsNullOrEmpty(computer) ? "." : computer) + @"\root\cimv2", options);
        }

        /// <summary>
        /// True on a Hyper-V virtual machine.
        /// </summary>
        public bool isMSVM()
        {
            return ComputerSystemIs("Microsoft Corporation", "Virtual Machine");
        }

        /// <summary>
        /// True on a VMware virtual machine.
        /// </summary>
        public bool isVMWareVM()
        {
            return ComputerSystemIs("VMware", "VMware");
        }

        private bool ComputerSystemIs(string manufacturer, string model)
        {
            scope.Connect();
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT Manufacturer, Model FROM Win32_ComputerSystem")))
            {
                foreach (ManagementObject computer in searcher.Get())
                {
                    // This is a case-insensitive prefix match, so a manufacturer such as "VMware,
                    // Inc." still passes. Convert.ToString turns a null property into an empty
                    // string, which fails any non-empty prefix instead of throwing.
                    if (Convert.ToString(computer["Manufacturer"]).StartsWith(manufacturer, StringComparison.OrdinalIgnoreCase)
                        && Convert.ToString(computer["Model"]).StartsWith(model, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}

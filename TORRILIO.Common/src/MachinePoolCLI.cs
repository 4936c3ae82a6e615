/*
 * Command-line tool that manages the list of TORRILIO storage systems and, depending on whether it
 * runs on a VMware guest, a Hyper-V guest or a physical machine, the matching hypervisor
 * credentials. Main reads the first argument as a switch and sends the remaining arguments to one
 * handler each. System switches go through TORRILIOClient, VMware switches through
 * VMwareCredentialStore and AppUtil, Hyper-V switches through HyperVCredentialStore and
 * HyperVClient, and /c and /uc drive the xProv installer. Handlers report to the console and, for
 * credential work, to the shared log4net logger. The process exits with 1 after printing usage,
 * with 2 when an exception reaches Main, and with 0 otherwise.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Com.IBM.TORRILIO.Leia.Client.XCLI;
using TORRILIO.DataModel;
using VMServerSupport;
using VMwareSupport.CredentialStore;
using VMwareSupport.VMwareApp;
using HyperVSupport;
using HyperVSupport.CredentialStore;
using System.Runtime.InteropServices;

namespace TORRILIO.Common
{
    /// <summary>
    /// Static-only console application; every member is static and is reached only from Main.
    /// </summary>
    public class MachinePoolCLI : BaseTORRILIOApplication
    {     
      
        /// <summary>
        /// Calls the unmanaged unregister entry point exported by xProv.dll; Unconfigure calls it
        /// before running the managed uninstaller.
        /// </summary>
        [DllImport("xProv.dll", EntryPoint = "DllUnregisterServer")]
        public static extern int DllUnregisterServer();
           
      
        /// <summary>
        /// Get WinOS running on which virtual machine or physical machine
        /// </summary>
        /// <returns></returns>
        private static VMType vm_type
        {
            // There is no cached value: each read calls VMServerClient.getVMType again, so
            // PrintUsage and each switch case in Main repeat the query.
            get
            {
                // Callers compare the result against HyperVType, VMwareType and PhysicalType.
                return VMServerClient.getVMType ();
            }
        }

        /// <summary>
        /// Print out command-line usage.
        /// </summary>
        private static void PrintUsage( )
        {
            // Print Environment Order: VMWare------> Hyper-V----->Physical
            string sOSEnvironment;
            // Hyper-V is tested first, then VMware; any other value, including PhysicalType, is
            // reported as a physical machine.
            if ( vm_type.Equals ( VMType.HyperVType ) )
            {
                sOSEnvironment = "Hyper-V virtual machine";
            }
            else if ( vm_type.Equals ( VMType.VMwareType ) )
            {
                sOSEnvironment = "ESX/vCenter virtual machine";
            }
            else
            {
                sOSEnvironment = "Physical machine";
            }

            // The detected environment is printed first so the user can see why the
            // environment-specific lines below appear or are missing.
            Console.WriteLine ( string.Format ( "Current Environment is: {0}", sOSEnvironment ) );
            Console.WriteLine("Usage:");

            // The /a lines show the system-management syntax, which Main accepts on every
            // environment type.
            Console.WriteLine("MachinePoolCLI /a <username> <password> <IP> [/rs|replicate_snapshots]");
            // Main reads only the fifth argument for these flags, so /rs and /ha cannot both be
            // given in one /a command.
            Console.WriteLine("MachinePoolCLI /a <username> <password> <IP> [/ha|ha_snapshots]");
            // The serial must match one returned by TORRILIOClient.getSystemsSerials, or
            // RemoveSystem changes nothing.
            Console.WriteLine("MachinePoolCLI /d <machine_serial_number>");
            // Passing /v makes ListSystems call Initialize on each system before printing it.
            Console.WriteLine("MachinePoolCLI /l [/v]");


            // Credential switches are listed only for virtual machines, so a physical machine sees
            // just the four system-management lines.
            if(!vm_type.Equals(VMType.PhysicalType))
            {
            // Inside this block the type is either VMware or Hyper-V; the VMware branch lists the
            // ESXi/vCenter switches /ae, /se, /de and /le.
            if ( vm_type.Equals ( VMType.VMwareType ) )
                {
                // Main turns the host argument into an https URL ending in /sdk before the
                // credential is stored.
                Console.WriteLine ( "MachinePoolCLI /ae <username> <password> <ESXi host|vCenter name(IP)>" );
                   
                // The timeout is given in seconds and must parse as a 32-bit integer.
                Console.WriteLine("MachinePoolCLI /se <timeout>");
                    
                // /de removes all stored VMware credentials; it takes no arguments.
                Console.WriteLine("MachinePoolCLI /de");
                    // /le prints the stored host, user and timeout.
                    Console.WriteLine("MachinePoolCli /le");
                   }
            else
                {
                // On any non-physical machine that is not VMware, the Hyper-V switches are listed.
                Console.WriteLine ( "MachinePoolCLI /ah <username> <password> <Hyper-V domain>" );
                    // /dh clears the Hyper-V credential store; /lh prints the stored domain and
                    // user.
                    Console.WriteLine("MachinePoolCLI /dh");
                    Console.WriteLine("MachinePoolCli /lh");
                }
           }
                
            
        }

        /// <summary>
        /// Print Usage and exit with code
        /// </summary>
        /// <param name="ReturnCode"></param>
        private static void PrintUsageAndExit ( int ReturnCode )
        {
            // Usage is printed first so it reaches the console before the process ends.
            PrintUsage();
            // Environment.Exit ends the process without throwing, so Main's catch block does not
            // run, and any statement after the call in Main never runs.
            Environment.Exit(ReturnCode);
        }
        
        /// <summary>
        /// Add System to configuration file and print result to console
        /// </summary>
        /// <param name="IP">IP for TORRILIO</param>
        /// <param name="User">Username for TORRILIO connection</param>
        /// <param name="Password">Password for TORRILIO connection</param>
        private static void AddSystem ( String IP, String User, String Password, bool iscreateMirrorSnapshotsEnabled, bool iscreateHASnapshotEnabled)
        {
            // This flag is passed by ref so TORRILIOClient.AddSystem can report whether OLVM is
            // enabled on the system it just added.
            bool bOlvmEnabled = false;
            //New System has been created
            P10Client newSystem = TORRILIOClient.AddSystem ( IP, User, Password, iscreateMirrorSnapshotsEnabled, iscreateHASnapshotEnabled, ref bOlvmEnabled);
            
            // Only a warning is printed; the system has already been added whether OLVM is on or
            // off.
            if ( bOlvmEnabled )
{
                // Printed before the confirmation line, so the OLVM note appears above "Added
                // system".
                Console.WriteLine ( "The Online Volume Migration (OLVM) feature is enabled on the current TORRILIO system. If you want to create snapshots of a proxy volume, you must first add the target TORRILIO system to the list of systems." );
            }

            // The serial is read from the P10Client returned by AddSystem, not from the arguments,
            // so the printed value is the one the system reports.
            Console.WriteLine("Added system " + newSystem.MachineSerial);
        }


        /// <summary>
        /// Remove System from configuration file and print result to console
        /// </summary>
        /// <param name="Serial">Serial of the system to remove</param>
        private static void RemoveSystem(String Serial)
        {
            //Check if such system exist
            if (!TORRILIOClient.getSystemsSerials().Contains(Serial))
            {
                // An unknown serial is only reported, not treated as an error, so the process
                // still ends with exit code 0.
                Console.WriteLine("System with serial " + Serial + " not found");
                // Returning here means TORRILIOClient.RemoveSystem is called only with serials
                // taken from the current list.
                return;
            }

            //Remove system
            TORRILIOClient.RemoveSystem(Serial);
            // The confirmation echoes the serial the user typed.
            Console.WriteLine("System removed " + Serial);
        }

        /// <summary>
        /// Print current systems
        /// </summary>
        private static void ListSystems ( bool verbose)
        {
            // Seven right-aligned columns for the header; the 'c' format specifier has no effect
            // on strings, so only the widths matter.
            string colFormat = "{0,16:c}" + "{1,16:c}" + "{2,16:c}" + "{3,16:c}" + "{4,16:c}" +
            "{5,25:c}" + "{6,33:c}";
            // The header is printed even when no systems are stored, so an empty list gives one
            // header line and nothing else.
            Console.WriteLine ( colFormat, "System Serial", "System Name", "System Version", "IP/Hostname", "Username", "Mirrored Snapshots", "Hyper-Scale Mobility Target" );

            // Systems come from TORRILIOClient; in non-verbose mode only the values it already
            // holds are shown.
            P10Client[] systems = TORRILIOClient.getSystems();
            // Rows are printed in the order getSystems returns them.
            foreach (P10Client system in systems)
            {
                // Verbose mode connects to each system so that name, version and similar fields
                // can be filled in before printing.
                if ( verbose )
                {
                    // A failed Initialize is caught per system, so one unreachable machine does
                    // not stop the rest of the list from printing.
                    try
                    {
                        // After a failed Initialize, the row below is still printed with whatever
                        // fields the object already has, with "N/A" for any that are null.
                        system.Initialize ( );
                    }
                    catch ( Exception )
                    {
                        // No space separates "serial" from the serial number in this message.
                        Console.WriteLine ( "Failed to initialize machine with serial" + system.MachineSerial );
                    }
                }
               
                // Addresses are looked up by serial, and only the first one is printed in the
                // IP/Hostname column.
                string[] ips = TORRILIOClient.getIPs ( system.MachineSerial );

                // Each null field becomes "N/A" so string.Format never receives null and the
                // columns keep their widths.
                string machineSerial = system.MachineSerial == null ? "N/A" : system.MachineSerial;
                string systemName = system.SystemName == null ? "N/A" : system.SystemName;
                string systemVersion = system.SystemVersion == null ? "N/A" : system.SystemVersion;
                string userName = system.Username == null ? "N/A" : system.Username;
                // Both true and false map to a word, so this column is never "N/A".
                string mirrorSnapshots = system.isCreateMirrorSnapshotsEnabled ? "Enabled" : "Disabled";

                // Collects the OLVM target serials as one semicolon-separated string.
                string olvm_targets = string.Empty;

                // With no targets the column shows "N/A" instead of an empty string.
                if ( system.OLVM_Targets.Count > 0 )
                {
                    // Each target is added with a trailing separator; for targets A and B this
                    // builds "A;B;".
                    foreach ( string item in system.OLVM_Targets )
                    {
                        olvm_targets = olvm_targets + item + ";";
                    }

                    // Drops the single trailing ';', so "A;B;" becomes "A;B". This is safe here
                    // because the list has at least one item.
                    olvm_targets = olvm_targets.Substring ( 0, olvm_targets.Length - 1 );
                }
                else
                {
                    // Used when OLVM_Targets is empty.
                    olvm_targets = "N/A";
                }

                // The row format matches the header except for the last two widths, which are
                // covered by the note below.
                string format = "{0,16:c}" + "{1,16:c}" + "{2,16:c}" + "{3,16:c}" + "{4,16:c}" +
                               "{5,24:c}" + "{6,20:c}";

                // The header format uses widths 25 and 33 for the last two columns, while rows use
                // 24 and 20 plus a leading tab, so the last columns only roughly line up with
                // their headings. ips[0] assumes TORRILIOClient.getIPs returns at least one address for
                // every stored system.
                Console.WriteLine ( format, machineSerial, systemName, systemVersion, ips [ 0 ],
                                   userName, mirrorSnapshots,'\t'+ olvm_targets );
                
            }
        }
        /// <summary>
        /// Logger shared by the credential handlers and Main's catch block; console messages are
        /// written separately from log entries.
        /// </summary>
        internal static readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(TORRILIOApplication));
        
        /// <summary>
        /// Add ESXi or vCenter Server credential
        /// </summary>
        /// <credential>external</credential>
        /// <param name="user">Username for ESXi or vCenter connection</param>
        /// <param name="password">Password for ESXi or vCenter connection</param>
        /// <param name="url">ESXi or vCenter URL for ESXi or vCenter connection</param>
        private static void AddEsxServerInfo(string url, string user, string password)
         {
            // The log records that an add was started; the password itself is never written to the
            // log or the console.
            logger.Info("Add ESXi Server or vCenter Information:");
            // The outer catch covers failures from the store itself, such as getting the instance
            // or AddPassword throwing. Connection failures are handled by the inner try.
            try
            {
                // The singleton store holds the VMware credentials that /se, /de and /le also read
                // or change.
                VMwareICredentialStore store = VMwareCredentialStore.Instance;
                // The credential is written before the connection test, so a false return means
                // nothing is tested and only an error is printed.
                if (store.AddPassword(url, user, password))
                {
                    // Policy: TORRILIO credential setting sequence
                    // Once a user sets up/changes ESXi Server or vCenter credential information, TORRILIO tool will 
                    // test the connection with ESXi Server or vCenter. If it can make a SSL connection with server,
                    // the new user/password is accepted. Other all cases, the old user/password is kept.
                    logger.Info("Connecting to ESXi Server or vCenter with SSL.......");
                    // The console shows progress because connecting to the server can take time.
                    Console.WriteLine("Connecting to ESXi Server or vCenter with SSL......");

                    // Any exception from initialize, connect or disConnect is treated as a failed
                    // connection test.
                    try
                    {
                        // AppUtil takes no arguments here, so the connection test depends on
                        // AppUtil finding its settings by itself.
                        AppUtil conn = AppUtil.initialize();
                        // connect to remote host
                        conn.connect();
                        // disconnect it
                        conn.disConnect();
                        // Reaching this line means connect and disConnect both finished without
                        // throwing.
                        logger.Info("Successfully connected to ESXi Server or vCenter.");
                        Console.WriteLine("Successfully connected to ESXi Server or vCenter.");

                        // The success message is logged and printed only after the connection test
                        // passes, not when the credential is saved.
                        logger.Info(string.Format("Successfully added ESXi Server or vCenter, url:'{0}', user: '{1}'", url, user));
                        Console.WriteLine(string.Format("Successfully added ESXi Server or vCenter, url:'{0}', user: '{1}'", url, user));
                    }
                    catch (Exception ex)
                    {
                        // Only the exception message is logged; the stack trace is not.
                        logger.Error(string.Format("Failed to connect to ESXi Server or vCenter, url: '{0}', user: '{1}', Exception: '{2}'", url, user, ex.Message));
                        // The user is told the credential is being removed before
                        // RemoveEsxServerInfo runs.
                        Console.WriteLine(string.Format("Error: Failed to connect to ESXi Server or vCenter, url: '{0}', user: '{1}', remove it from credential file", url, user));
                        
                        // Policy: Clear the credential file for the user to retry.
                        RemoveEsxServerInfo();
                    }

                }
                else
                {
                    // AddPassword returned false, so no connection test runs and the store is left
                    // as AddPassword left it.
                    logger.Error(string.Format("Failed to add ESXi Server or vCenter, url: '{0}', user: '{1}'", url, user));
                    Console.WriteLine(string.Format("Error: Failed to add ESXi Server or vCenter, url: '{0}', user: '{1}'",url, user));
                }
            }
            catch (Exception ex)
            {
                // Reached when the store throws, for example on AddPassword, or when
                // RemoveEsxServerInfo itself throws during the cleanup above.
                logger.Error(string.Format("Failed to add ESXi Server or vCenter, url: '{0}', user: '{1}'. Exception: '{2}'", url, user, ex.Message));
                // The message is split over two lines so the exception text gets its own line.
                Console.WriteLine(string.Format("Error: Failed to add ESXi Server or vCenter, url: '{0}', user: '{1}'.", url, user));
                // Unlike the inner catch, this path shows the exception text on the console.
                Console.WriteLine(string.Format("Error Message: '{0}'.", ex.Message));
            }
        
        }

        /// <summary>
        /// Set ESXi or vCenter Server Connection Timeout
        /// </summary>
        /// <credential>external</credential>
        /// <param name="timeout">Timeout in seconds for ESXi or vCenter Server connection</param>
        private static void SetEsxServerConnectionTimeout(string timeout)
        {
            // The argument stays a string until it is parsed below, so parsing failures are
            // reported here rather than in Main.
            logger.Info("Set ESXi Server or vCenter Connection Timeout:");
            // Only the store access and SetTimeout can throw here; a parse failure takes the else
            // branch instead.
            try
            {
                // Receives the parsed value; it is used only when TryParse succeeds.
                int _timeout;
                // TryParse accepts any Int32, including zero and negative values, with no range
                // check: "30" gives 30 and "-5" gives -5, while "abc" or "2.5" fail.
                if (Int32.TryParse(timeout, out _timeout))
                {
                    // The store is opened only after the number parses, so an invalid argument
                    // never touches it.
                    VMwareICredentialStore store = VMwareCredentialStore.Instance;
                    // Only the timeout changes; the stored host and credentials stay as they were.
                    store.SetTimeout(_timeout);
                    logger.Info("Successfully Set ESXi Server or vCenter Connection Timeout");
                    // No read-back is done, so success means only that SetTimeout returned without
                    // throwing.
                    Console.WriteLine("Successfully Set ESXi Server or vCenter Connection Timeout");
                }
                else
                {
                    // The rejected text is echoed in parentheses so the user can see what was
                    // passed.
                    logger.Error(string.Format("The argument ({0}) is not a valid number.", timeout));
                    Console.WriteLine(string.Format("Error: The argument ({0}) is not a valid number.", timeout));
                }
            }
            catch (Exception ex)
            {
                // Both failure paths leave the process exit code at 0 because the exception is
                // handled here.
                logger.Error(string.Format("Failed to Set ESXi Server or vCenter Connection Timeout. Exception: {0}", ex.Message));
                // The exception text is printed on its own line, as in the other handlers.
                Console.WriteLine("Error: Failed to Set ESXi Server or vCenter Connection Timeout.");
                // Same error layout as the other credential handlers.
                Console.WriteLine(string.Format("Error Message: '{0}'.", ex.Message));

            }
            
        }

        /// <summary>
        /// Remove ESXi or vCenter Server credential information.
        /// </summary>
        private static void RemoveEsxServerInfo()
        {
            // This method also runs from AddEsxServerInfo after a failed connection test, so this
            // log line appears there too.
            logger.Info("Remove ESXi Server or vCenter Information:");
            // Exceptions are handled here, so a failed clear during AddEsxServerInfo's cleanup is
            // reported here and not by its outer catch.
            try
            {
                // Same singleton instance as the add, timeout and list handlers.
                VMwareICredentialStore store = VMwareCredentialStore.Instance;
                // Clears every stored password, not just one host or user.
                store.ClearPasswords();
                // The success message is logged and printed whether the call came from /de or from
                // a failed add.
                logger.Info("Successfully cleared ESXi Server or vCenter Information");
                // Same message for a manual /de and for the cleanup after a failed add.
                Console.WriteLine("Successfully cleared ESXi Server or vCenter Information");
            }
            catch (Exception ex)
            {
                // The exception message is logged; the process keeps running and exits normally.
                logger.Error(string.Format("Failed to clear ESXi Server or vCenter information. Exception: {0}", ex.Message));
                // Only a console message is written; nothing is rethrown.
                Console.WriteLine("Error: Failed to clear ESXi Server or vCenter information.");
                // The exception text goes on a separate console line.
                Console.WriteLine(string.Format("Error Message: '{0}'.", ex.Message));
            }
        }

        /// <summary>
        /// List ESXi or vCenter Server credential information.
        /// </summary>
        private static void ListEsxServerInfo()
        {
            // Read-only: nothing in the store is changed.
            logger.Info("List ESXi Server or vCenter credential Information:");
            // All three values are read before anything is printed, so an exception on any read
            // prints none of them.
            try
            {
                // The same singleton store used by the add, timeout and clear handlers.
                VMwareICredentialStore store = VMwareCredentialStore.Instance;
                // Values read here come from the store, not from a live connection.
                string url = store.GetHost();
                // The username is printed; no password is read or shown.
                string user = store.GetUsername();
                // The timeout is shown as the raw integer in seconds, as set by /se.
                int timeout = store.GetTimeout();
                // A null value prints as an empty string after the label, because string
                // concatenation treats null as empty.
                Console.WriteLine("ESXi Server or vCenter URL: " + url);
                // Printed after the URL so the lines appear in the same order as the /ae
                // arguments.
                Console.WriteLine("ESXi Server or vCenter User: " + user);
                // Printed last; it follows the same empty-or-integer rule as the other values.
                Console.WriteLine("ESXi Server or vCenter Connection Timeout: " + timeout);
                // The same three values are logged in one line after they are printed.
                logger.Info(string.Format("ESXi Server or vCenter URL: '{0}', ESXi Server or vCenter User: '{1}', ESXi Server or vCenter Connection Timeout: '{2}'", url, user, timeout));
                // This confirmation goes only to the log, not to the console.
                logger.Info("Successfully listed ESXi Server or vCenter information.");
            }
            catch (VMwareCredentialStoreException ex)
            {
                // Store-specific failures show their message on the console.
                logger.Error(string.Format("Failed to list ESXi Server or vCenter information. Exception: {0}", ex.Message));
                // The message text is printed on the line that follows.
                Console.WriteLine("Error: Failed to list ESXi Server or vCenter information.");
                // Only this catch shows the exception text on the console.
                Console.WriteLine(string.Format("Error Message: '{0}'.", ex.Message));
            }
            catch (Exception ex)
            {
                // Any other exception is logged with its message, but the console gets only the
                // generic line.
                logger.Error(string.Format("Failed to list ESXi Server or vCenter information. Exception: {0}", ex.Message));
                // Unlike the store-specific catch above, no message text is printed here.
                Console.WriteLine("Error: Failed to list ESXi Server or vCenter information.");
            }
        }

        /// <summary>
        /// Add Hyper-V Host credential information.
        /// </summary>
        /// <credential>internal</credential>
        /// <param name="user">Username for Hyper-V Host connection</param>
        /// <param name="password">Password for Hyper-V Host connection</param>
        /// <param name="domain">Domain for Hyper-V Host connection</param>
        private static void AddHyperVHostInfo(string domain, string user, string password)
        {
            // Same flow as AddEsxServerInfo: save, test, and clear the store if the test fails.
            logger.Info("Add Hyper-V Host Information:");
            // Covers exceptions from the store and from the WMI check; the failed-check path below
            // does not use an exception.
            try
            {
                // The singleton store shared with the Hyper-V clear and list handlers.
                HyperVICredentialStore store = HyperVCredentialStore.Instance;
                // The arguments are passed in the order domain, user, password, which matches the
                // /ah syntax after Main reorders them.
                if (store.AddPassword(domain, user, password))
                {
                    // Policy: TORRILIO credential setting sequence
                    // Once a user sets up/changes the Hyper-V Host credential information, TORRILIO tool will 
                    // test the WMI connection with Hyper-V Host. If it can make a WMI connection with Hyper-V Host,
                    // the new user/password is accepted. Other all cases, the old user/password is kept.
                    logger.Info("Connecting to Hyper-V Host with WMI.......");
                    // Progress is printed before the WMI check because it may take a while.
                    Console.WriteLine("Connecting to Hyper-V Host with WMI......");          
                    // The credential is checked directly from the arguments, in the order user,
                    // password, domain, so this test does not read the store.
                    if (HyperVClient.isValidateHyperVCredential(user,password,domain))
                        {

                        // Reached only when the WMI check returned true.
                        logger.Info("Successfully connected to Hyper-V Host.");
                        Console.WriteLine("Successfully connected to Hyper-V Host.");

                        // The success line is written only after the check passes.
                        logger.Info(string.Format("Successfully added Hyper-V Host, domain:'{0}', user: '{1}'", domain, user));
                        Console.WriteLine(string.Format("Successfully added Hyper-V Host, domain:'{0}', user: '{1}'", domain, user));
                    }
                    else
                    {
                        // A false result is an ordinary failure here, not an exception, so it is
                        // handled in this branch.
                        logger.Error(string.Format("Failed to connect to Hyper-V Host, domain: '{0}', user: '{1}'", domain, user));
                        // The user is told the credential is being removed before the clear runs.
                        Console.WriteLine(string.Format("Error: Failed to connect to Hyper-V Host, domain: '{0}', user: '{1}', remove it from credential file", domain, user));

                        // Policy: Clear the credential file for the user to retry.
                        RemoveHyperVHostInfo();
                    }
                }
                else
                {
                    // AddPassword returned false, so the WMI check is skipped.
                    logger.Error(string.Format("Failed to add Hyper-V Host, domain: '{0}', user: '{1}'", domain, user));
                    Console.WriteLine(string.Format("Error: Failed to add Hyper-V Host, domain: '{0}', user: '{1}'", domain, user));
                }
            }
            catch (Exception ex)
            {
                // Includes exceptions thrown by the WMI check itself. In that case the credential
                // stays stored, because RemoveHyperVHostInfo is not called on this path.
                logger.Error(string.Format("Failed to add Hyper-V Host, domain: '{0}', user: '{1}'. Exception: '{2}'", domain, user, ex.Message));
                // The exception text is printed on the next line.
                Console.WriteLine(string.Format("Error: Failed to add Hyper-V Host, domain: '{0}', user: '{1}'.", domain, user));
                // Same two-line error format as the VMware add handler.
                Console.WriteLine(string.Format("Error Message: '{0}'.", ex.Message));
            }
        }

        /// <summary>
        /// Remove Hyper-V Host credential information.
        /// </summary>
        private static void RemoveHyperVHostInfo()
        {
            // Also runs as cleanup after a failed /ah connection check.
            logger.Info("Remove Hyper-V Host Information:");
            // Exceptions stay inside this method, so a cleanup failure is only reported.
            try
            {
                // The same singleton store used by AddHyperVHostInfo.
                HyperVICredentialStore store = HyperVCredentialStore.Instance;
                // Clears all stored Hyper-V passwords.
                store.ClearPasswords();
                // Logged whether the call came from /dh or from a failed /ah.
                logger.Info("Successfully cleared Hyper-V Host Information");
                // Also confirms to the user that a failed /ah was rolled back.
                Console.WriteLine("Successfully cleared Hyper-V Host Information");
            }
            catch (Exception ex)
            {
                // Failure is logged and printed; nothing is rethrown.
                logger.Error(string.Format("Failed to clear Hyper-V Host information. Exception: {0}", ex.Message));
                // Only a console message is written; the exit code is unaffected.
                Console.WriteLine("Error: Failed to clear Hyper-V Host information.");
                // The exception text is printed on its own line.
                Console.WriteLine(string.Format("Error Message: '{0}'.", ex.Message));
            }
        }


        /// <summary>
        /// Prints the stored Hyper-V domain and user, never the password; it mirrors
        /// ListEsxServerInfo without a timeout.
        /// </summary>
        private static void ListHyperVHostInfo()
        {
            // Read-only: nothing in the store changes.
            logger.Info("List Hyper-V Host credential Information:");
            // Both values are read before any output, so a failed read prints neither.
            try
            {
                // The same singleton as the Hyper-V add and clear handlers.
                HyperVICredentialStore store = HyperVCredentialStore.Instance;
                // Read from the store, with no connection check.
                string domain = store.GetDomain();
                // The username is read from the store; no password is read.
                string user = store.GetUsername();
                // A null domain prints as an empty string after the label.
                Console.WriteLine("Hyper-V Host Domain: " + domain);
                // Printed after the domain, in the same order the values were read.
                Console.WriteLine("Hyper-V Host User: " + user);
                // Both values are logged in one line after being printed.
                logger.Info(string.Format("Hyper-V Host Domain: '{0}', Hyper-V Host User: '{1}'", domain, user));
                // This confirmation goes only to the log.
                logger.Info("Successfully listed Hyper-V Host information.");
            }
            catch (HyperVCredentialStoreException ex)
            {
                // Store-specific failures show their message on the console.
                logger.Error(string.Format("Failed to list Hyper-V Host information. Exception: {0}", ex.Message));
                // The exception message follows on the next line.
                Console.WriteLine("Error: Failed to list Hyper-V Host information.");
                // Only this catch prints the exception text.
                Console.WriteLine(string.Format("Error Message: '{0}'.", ex.Message));
            }
            catch (Exception ex)
            {
                // Other exceptions are logged, but only the generic line reaches the console.
                logger.Error(string.Format("Failed to list Hyper-V Host information. Exception: {0}", ex.Message));
                // Unlike the store-specific catch, no exception text is printed.
                Console.WriteLine("Error: Failed to list Hyper-V Host information.");
            }
        }


        /// <summary>
        /// Configure xProv
        /// </summary>
        private static void Configure()
        {
            // Get app folder, remove "\bin", add "etc" and "MachinePool.xml"
            var AppFolder = Directory.GetCurrentDirectory();
            // Cuts the path at its last backslash, dropping the final folder: "C:\Tool\bin" gives
            // "C:\Tool". The result depends on the working directory at launch, not on where the
            // executable is.
            AppFolder = AppFolder.Substring(0, AppFolder.LastIndexOf("\\"));
            // Continuing the example, this gives "C:\Tool\etc\MachinePool.xml".
            var FilePath = Path.Combine(AppFolder, Path.Combine("etc", "MachinePool.xml"));

            //Commit XML Changes
            var Installer = new xProvDotNet.xProvInstaller();
            // The installer reads its settings from these /name=value context parameters: the
            // config file path, the target folder, and the flag for launching the machine pool
            // editor.
            Installer.Context = new System.Configuration.Install.InstallContext(null, new[] { "/machineconfigpath=" + FilePath, "/targetdir=" + AppFolder, "/launchmachinepooleditor=1" });
            // Install records state in this table and Commit reads it, so the same instance must
            // be passed to both.
            var SavedState = new System.Collections.Hashtable();
            // Install runs first; if it throws, Commit is skipped and Main's catch exits with code
            // 2.
            Installer.Install(SavedState);
            // Commit is the second step of the standard two-phase install.
            Installer.Commit(SavedState);
        }

        /// <summary>
        /// Unconfigure xProv
        /// </summary>
        private static void Unconfigure()
        {
            // The native unregister runs before the managed uninstall. Its return value is not
            // checked, so the uninstall runs either way.
            DllUnregisterServer();
            // A new installer instance is used, with no Context set.
            var Installer = new xProvDotNet.xProvInstaller();
            // No saved state from Configure is kept, so null is passed.
            Installer.Uninstall(null);
        }

        /// <summary>
        /// MAIN
        /// </summary>
        /// <param name="args">Command-line arguments</param>
        static void Main(string[] args)               
        {
            // Any exception that escapes a handler or initRepository is logged as fatal and ends
            // the process with exit code 2.
            try
            {
                // Runs before the arguments are checked, so even a usage error calls
                // initRepository first.
                initRepository ( );

                // With no arguments, only usage is shown.
                if (args.Length < 1)
                {
                    // Exits the process with code 1, so args[0] below is never read from an empty
                    // array.
                    PrintUsageAndExit(1);
                }

                // Both flags start false and are set only by a matching fifth argument for /a.
                bool iscreateMirrorSnapshotsEnabled = false;
                bool iscreateHASnapshotEnabled = false;

           // Switches are compared exactly, including case, so "/A" falls through to default.
           switch (args[0])
           {

                    // Argument order is /a user password IP; any arguments after the fifth are
                    // ignored.
                    case "/a":
                        // Fewer than four arguments is a usage error (exit code 1).
                        if (args.Length < 4)
                        {
                            PrintUsageAndExit ( 1 );
                        }
                        else
                        {
                            // Only a fifth argument is inspected; an unrecognised value there is
                            // ignored and both flags stay false.
                            if ( args.Length == 5 )
                            {
                                // The short and long forms both set the same flag.
                                if ( ( args [ 4 ] == "/rs" ) || ( args [ 4 ] == "/replicate_snapshots" ) )
                                {
                                    iscreateMirrorSnapshotsEnabled = true;
                                }
                            }

                            // The same fifth argument is tested again, so at most one of the two
                            // flags can be true.
                            if ( args.Length == 5 )
                            {
                                // /ha and /ha_snapshots enable HA snapshots.
                                if ( ( args [ 4 ] == "/ha" ) || ( args [ 4 ] == "/ha_snapshots" ) )
                                {
                                    iscreateHASnapshotEnabled = true;
                                }
                            }

                            // The arguments are reordered here: IP is args[3], user is args[1] and
                            // password is args[2].
                            AddSystem ( args [ 3 ], args [ 1 ], args [ 2 ], iscreateMirrorSnapshotsEnabled, iscreateHASnapshotEnabled );
                        }
                        // The process ends normally, with exit code 0.
                        break;
                    // /d needs exactly the switch and one serial.
                    case "/d":
                        // Any other argument count prints usage and exits with code 1.
                        if (args.Length == 2)
                        {
                            // An unknown serial is reported inside RemoveSystem, not as a usage
                            // error.
                            RemoveSystem(args[1]);
                        }
                        else
                        {
                            // Exits with code 1.
                            PrintUsageAndExit ( 1 );
                        }
                        // Normal completion.
                        break;
                    // Any argument other than /v in second position is ignored, and the list is
                    // printed without initialising systems.
                    case "/l":
                        
                        // The length check comes first, so args[1] is read only when it exists.
                        if (  args.Length > 1 && args[1] == "/v")
                        {
                            // Verbose mode initialises each system before printing it.
                            ListSystems ( true );
                        }
                        else
                        {
                            // Prints the stored values without contacting any system.
                            ListSystems ( false );
                        }
                        // Normal completion, exit code 0.
                        break;



                // Add ESXi Server or vCenter credential information
                    case "/ae":
                    // VMware switches are refused on any other environment type, with a warning
                    // and exit code 1.
                    if ( !vm_type.Equals ( VMType.VMwareType ) )
                    {
                        // The environment name here matches the wording PrintUsage uses for
                        // VMware.
                        Console.WriteLine ( string.Format ( "Warning: /ae option can only be used in ({0}).", "ESX/vCenter virtual machine" ) );
                        // Usage is printed after the warning, then the process exits with code 1.
                        PrintUsageAndExit ( 1 );
                    }
                    else
                    {
                        // Needs exactly /ae user password host.
                        if ( args.Length != 4 )
                        {
                            // Exits with code 1.
                            PrintUsageAndExit ( 1 );
                        }
                        else
                        {
                            string Url = "https://" + args [ 3 ] + "/sdk";
                            // The URL comes first, ahead of user and password.
                            AddEsxServerInfo ( Url, args [ 1 ], args [ 2 ] );
                        }
                    }
                    
                    // Normal completion, even when the credential test failed.
                    break;

                    // Set ESXi Server or vCenter Connection Timeout
                    case "/se":
                    // Same VMware-only guard as /ae.
                    if ( !vm_type.Equals ( VMType.VMwareType ) )
                    {
                        // Warning text for /se.
                        Console.WriteLine ( string.Format ( "Warning: /se option can only be used in ({0}).", "ESX/vCenter virtual machine" ) );
                        // Exits with code 1 after printing usage.
                        PrintUsageAndExit ( 1 );
                    }
                    else
                    {
                        // Needs exactly /se timeout.
                        if ( args.Length != 2 )
                        {
                            // Exits with code 1.
                            PrintUsageAndExit ( 1 );
                        }
                        else
                        {
                            // The timeout is passed as raw text; parsing happens in the handler.
                            SetEsxServerConnectionTimeout ( args [ 1 ] );
                        }
                    }

                    // Normal completion, even when the number was invalid.
                    break;

                    // Remove ESXi Server or vCenter credential information.
                    case "/de":

                    // VMware-only guard.
                    if ( !vm_type.Equals ( VMType.VMwareType ) )
                    {
                        // Warning text for /de.
                        Console.WriteLine ( string.Format ( "Warning: /de option can only be used in ({0}).", "ESX/vCenter virtual machine" ) );
                        // Exits with code 1.
                        PrintUsageAndExit ( 1 );
                    }
                    else
                    {
                        // Takes no further arguments; any extra arguments are ignored.
                        RemoveEsxServerInfo ( );
                    }
                  
                        // Normal completion.
                        break;

                    // List ESXi or vCenter Server credential information.
                    case "/le":

                    // VMware-only guard.
                    if ( !vm_type.Equals ( VMType.VMwareType ) )
                    {
                        // Warning text for /le.
                        Console.WriteLine ( string.Format ( "Warning: /le option can only be used in ({0}).", "ESX/vCenter virtual machine" ) );
                        // Exits with code 1.
                        PrintUsageAndExit ( 1 );
                    }
                    else
                    {
                        // Extra arguments are ignored.
                        ListEsxServerInfo ( );
                    }

                  
                        // Normal completion.
                        break;

                // Add Hyper-V Host Information
                case "/ah":
                    // Hyper-V switches are refused on VMware and physical machines.
                    if (!vm_type.Equals(VMType.HyperVType))
                    {
                        // The environment name here matches PrintUsage's wording for Hyper-V.
                        Console.WriteLine(string.Format("Warning: /ah option can only be used in ({0}).", "Hyper-V virtual machine"));
                        // Exits with code 1.
                        PrintUsageAndExit(1);
                    }
                    else
                    {
                        // Needs exactly /ah user password domain.
                        if (args.Length != 4)
                        {
                            // Exits with code 1.
                            PrintUsageAndExit(1);
                        }
                        else
                        {
                            // Reordered so the domain, which is args[3], comes first.
                            AddHyperVHostInfo(args[3], args[1], args[2]);
                        }
                    }
                    
                    // Normal completion, even when the WMI check failed.
                    break;

                // Remove Hyper-V Host Information
                case "/dh":
                    // Hyper-V-only guard.
                    if (!vm_type.Equals(VMType.HyperVType))
                    {
                        // Warning text for /dh.
                        Console.WriteLine(string.Format("Warning: /dh option can only be used in ({0}).", "Hyper-V virtual machine"));
                        // Exits with code 1.
                        PrintUsageAndExit(1);
                    }
                    else
                    {
                        // Extra arguments are ignored.
                        RemoveHyperVHostInfo();
                    }
              // Normal completion.
              break;


                // List Hyper-V Host Information
                case "/lh":
                    // Hyper-V-only guard.
                    if (!vm_type.Equals(VMType.HyperVType))
                    {
                        // Warning text for /lh.
                        Console.WriteLine(string.Format("Warning: /lh option can only be used in ({0}).", "Hyper-V virtual machine"));
                        // Exits with code 1.
                        PrintUsageAndExit(1);
                    }
                    else
                    {
                        // Extra arguments are ignored.
                        ListHyperVHostInfo();
                    }
              
               
                    // Normal completion.
                    break;

               

                       // Configure & Unconfigure
                    case "/c":
                        // Not listed by PrintUsage, and not restricted to any environment type.
                        Configure();
                        // Normal completion unless the installer throws.
                        break;
                    // Also unlisted in usage, and runs on any environment type.
                    case "/uc":
                        // Failures inside Unconfigure reach the catch below, which exits with code
                        // 2.
                        Unconfigure();
                        // Normal completion.
                        break;

                    //Docs for help
                    case "/?":
                        // Unlike the error paths, help prints usage and exits with code 0.
                        PrintUsage();
                        // Normal completion.
                        break;


                    // Any unknown switch prints usage and exits with code 1.
                    default:
                        // Exits with code 1.
                        PrintUsageAndExit(1);
                        // Never reached at run time because Exit ends the process, but the
                        // compiler requires the break.
                        break;
                }
            }
            catch(System.Exception e)
            {
                // The full exception goes to the log; the console shows only its message.
                logger.Fatal ( e.Message, e );
                // The user sees the exception message.
                Console.WriteLine ( "Fatal Error : " + e.Message );
                // Exit code 2 marks an unhandled failure, distinct from the usage exit code 1.
                Environment.Exit ( 2 );
            }

            

        }

     
    }
}

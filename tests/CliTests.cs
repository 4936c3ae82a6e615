/*
 * Runs MachinePoolCLI.exe under mono as a separate process and checks its printed output, its exit
 * codes and the pool XML it writes. Each test instance gets its own temporary pool path, which the
 * constructor gives to xProvider.MachinePoolConfigFile before any run, so the file the CLI writes
 * is the one the asserts read back. XcliStandIn blocks bring up the systems the CLI reaches by
 * address, and runs made after a block closes find that system down. The installer test calls
 * xProvInstaller.Install in-process instead of running the CLI.
 */
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using xProvDotNet;
using Xunit;

namespace TORRILIO.Tests
{
    /// <summary>
    /// MachinePoolCLI as a user runs it, against the pool file that the registry names.
    /// </summary>
    public class CliTests
    {
        /// <summary>
        /// The GUID keeps each pool file apart from other tests and from earlier runs; xUnit builds
        /// a new instance for every test, so every test starts on a new path.
        /// </summary>
        private readonly string pool = Path.Combine(Path.GetTempPath(), "cli-pool-" + System.Guid.NewGuid() + ".xml");

        public CliTests()
        {
            xProvider.MachinePoolConfigFile = pool;
        }

        /// <summary>
        /// Arguments are joined with single spaces and only the exe path is quoted, so no argument
        /// may contain a space. All of stdout is read before WaitForExit, because waiting first
        /// could stall once the pipe buffer fills.
        /// </summary>
        private static string Run(out int exitCode, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(XcliStandIn.Root, "bin", "MachinePoolCLI.exe") + "\" " + string.Join(" ", args));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            using (Process cli = Process.Start(start))
            {
                string output = cli.StandardOutput.ReadToEnd();
                cli.WaitForExit();
                exitCode = cli.ExitCode;
                return output;
            }
        }

        [Fact]
        public void AddPrintsTheSerialAndTheOlvmNote()
        {
            using (new XcliStandIn(XcliStandIn.Data("system1.xml"), "127.0.0.1"))
            {
                int exitCode;
                // With /rs the added system gets mirrored snapshots, as the
                // create_mirror_snapshots attribute checked below shows.
                string output = Run(out exitCode, "/a", "admin", "adminpw", "127.0.0.1", "/rs");
                Assert.Equal(0, exitCode);
                Assert.Contains("Added system 1300001", output);
                Assert.Contains("Online Volume Migration (OLVM)", output);
                Assert.Contains("create_mirror_snapshots=\"true\"", File.ReadAllText(pool));

                // Exit codes here are 0 for success, 2 for the fatal login error and 1 when the
                // host argument is missing and usage is printed.
                Assert.Contains("Fatal Error : User or password are incorrect", Run(out exitCode, "/a", "admin", "wrong", "127.0.0.1"));
                Assert.Equal(2, exitCode);
                Assert.Contains("Usage:", Run(out exitCode, "/a", "admin", "adminpw"));
                Assert.Equal(1, exitCode);
            }
        }

        [Fact]
        public void ListAndRemoveKnowThePoolSystems()
        {
            int exitCode;
            using (new XcliStandIn(XcliStandIn.Data("system1.xml"), "127.0.0.1"))
            {
                using (new XcliStandIn(XcliStandIn.Data("system2.xml"), "127.0.0.2"))
                {
                    Run(out exitCode, "/a", "admin", "adminpw", "127.0.0.1");
                    Run(out exitCode, "/a", "admin", "betapw", "127.0.0.2");
                    string listing = Run(out exitCode, "/l");
                    // Without /v nothing is read from the system, so name and version show N/A,
                    // and mirroring shows Disabled because this add had no /rs.
                    Assert.Matches(@"1300002\s+N/A\s+N/A\s+127\.0\.0\.2\s+admin\s+Disabled", listing);
                }
                // With /v each system is initialized first; the one that is down is reported.
                string verbose = Run(out exitCode, "/l", "/v");
                Assert.Matches(@"1300001\s+alpha\s+12\.3\.0\s+127\.0\.0\.1", verbose);
                Assert.Contains("Failed to initialize machine with serial1300002", verbose);
                Assert.Matches(@"1300002\s+N/A", verbose);
            }
            // This runs after both blocks have closed, so removing a system needs no live
            // connection; a second removal of the same serial reports that it is not found.
            Assert.Contains("System removed 1300002", Run(out exitCode, "/d", "1300002"));
            Assert.Contains("System with serial 1300002 not found", Run(out exitCode, "/d", "1300002"));
            Assert.DoesNotContain("1300002", File.ReadAllText(pool));
        }

        [Fact]
        public void ConfigureStepsRunWithoutWaitingForAUser()
        {
            // /c and setup packages run the installer unattended.
            Task install = Task.Run(() => new xProvInstaller { Context = new InstallContext(null, new string[0]) }.Install(new Hashtable()));
            // Install must finish within 20 seconds; if it waited for input, Wait would return
            // false and the test would fail instead of hanging.
            Assert.True(install.Wait(20000));
        }

        [Fact]
        public void UsageAndCredentialCommandsOutsideTheirVirtualMachines()
        {
            int exitCode;
            // /? prints usage and exits 0, while no arguments or an unknown switch print usage and
            // exit 1.
            Assert.Contains("MachinePoolCLI /l [/v]", Run(out exitCode, "/?"));
            Assert.Equal(0, exitCode);
            Assert.Contains("Usage:", Run(out exitCode));
            Assert.Equal(1, exitCode);
            Assert.Contains("Usage:", Run(out exitCode, "/x"));
            Assert.Equal(1, exitCode);
            // Without WMI the machine type is unknown, so neither the VMware nor the Hyper-V commands run.
            foreach (string command in new[] { "/ae", "/se", "/de", "/le" })
            {
                Assert.Contains("Warning: " + command + " option can only be used in (ESX/vCenter virtual machine).", Run(out exitCode, command, "a", "b", "c"));
                Assert.Equal(1, exitCode);
            }
            foreach (string command in new[] { "/ah", "/dh", "/lh" })
            {
                Assert.Contains("Warning: " + command + " option can only be used in (Hyper-V virtual machine).", Run(out exitCode, command, "a", "b", "c"));
                Assert.Equal(1, exitCode);
            }
        }
    }
}

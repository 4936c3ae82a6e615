using System;
using System.Diagnostics;
using System.IO;
using Com.IBM.TORRILIO.Leia.Client.XCLI;

namespace TORRILIO.Tests
{
    /// <summary>
    /// Runs the storage system stand-in (stubs/XcliServer) for one system file on a loopback address.
    /// </summary>
    public sealed class XcliStandIn : IDisposable
    {
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", ".."));
        private readonly Process process;

        public XcliStandIn(string systemFile, string address)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet");
            start.Arguments = "\"" + Path.Combine(Root, "stubs", "XcliServer", "bin", "XcliServer.dll") + "\" \"" + systemFile + "\" " + address;
            start.UseShellExecute = false;
            // Both streams are the test's own, so a stand-in left behind holds no pipe of the runner.
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            process = Process.Start(start);
            string line = process.StandardOutput.ReadLine();
            if (line == null || !line.StartsWith("listening"))
            {
                throw new InvalidOperationException("The stand-in did not start: " + line);
            }
        }

        /// <summary>
        /// A new pool file holding the system at that address.
        /// </summary>
        public static string Pool(string address, string password)
        {
            MachinePool pool = new MachinePool();
            pool.ConfigFile = Path.Combine(Path.GetTempPath(), "pool-" + Guid.NewGuid() + ".xml");
            pool.Add(P10Client.instantiateOverTCP(address, "admin", password));
            pool.SaveToFile();
            return pool.ConfigFile;
        }

        public static string Data(string name)
        {
            return Path.Combine(Root, "tests", "data", name);
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }
}

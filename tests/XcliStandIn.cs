using System;
using System.Diagnostics;
using System.IO;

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
            start.RedirectStandardOutput = true;
            process = Process.Start(start);
            string line = process.StandardOutput.ReadLine();
            if (line == null || !line.StartsWith("listening"))
            {
                throw new InvalidOperationException("The stand-in did not start: " + line);
            }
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

using System.IO;
using Microsoft.Win32;
using VMServerSupport;
using xProvDotNet;
using Xunit;

namespace TORRILIO.Tests
{
    public class PlatformTests
    {
        [Fact]
        public void PoolFilePathIsKeptUnderTheProviderRegistryRoot()
        {
            Assert.Equal(@"Software\TORRILIO\xProv", xProvider.registryRoot);
            string file = Path.Combine(Path.GetTempPath(), "pool-path-test.xml");
            xProvider.MachinePoolConfigFile = file;
            Assert.Equal(file, xProvider.MachinePoolConfigFile);
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(xProvider.registryRoot))
            {
                Assert.Equal(file, key.GetValue(xProvider.MachinePoolRegistryKey));
            }
        }

        [Fact]
        public void VMTypeIsUnknownWithoutWmi()
        {
            Assert.Equal(VMType.Unknown, VMServerClient.getVMType());
        }
    }
}

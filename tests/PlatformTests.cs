using System.IO;
using Microsoft.Win32;
using HyperVSupport;
using HyperVSupport.CredentialStore;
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
    
        [Fact]
        public void HyperVCredentialIsKeptEncryptedAndCheckedOverWmi()
        {
            Directory.CreateDirectory(Path.Combine(XcliStandIn.Root, "tests", "etc"));
            HyperVICredentialStore store = HyperVCredentialStore.Instance;
            Assert.True(store.AddPassword("hyperv.example", "hvadmin", "hvpw"));
            Assert.Equal("hyperv.example", store.GetDomain());
            Assert.Equal("hvadmin", store.GetUsername());
            Assert.DoesNotContain("hvpw", File.ReadAllText(Path.Combine(XcliStandIn.Root, "tests", "etc", "hypervcredentials.xml")));
            store.ClearPasswords();
            Assert.Throws<HyperVCredentialStoreException>(() => store.GetUsername());
            // Mono has no WMI, so no connection opens.
            Assert.False(HyperVClient.isValidateHyperVCredential("hvadmin", "hvpw", "hyperv.example"));
        }
    }
}

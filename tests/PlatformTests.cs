/*
 * Stores a credential in the HyperVCredentialStore singleton, reads the domain and user back,
 * checks that its file has no plain password, then clears it so that reads throw.
 */
using System.IO;
using HyperVSupport.CredentialStore;
using Xunit;

namespace TORRILIO.Tests
{
    public class PlatformTests
    {
        [Fact]
        public void HyperVCredentialIsKeptEncryptedUntilCleared()
        {
            // The credential file is written into this folder, which must exist before
            // AddPassword.
            Directory.CreateDirectory(Path.Combine(XcliStandIn.Root, "tests", "etc"));
            HyperVICredentialStore store = HyperVCredentialStore.Instance;
            Assert.True(store.AddPassword("hyperv.example", "hvadmin", "hvpw"));
            Assert.Equal("hyperv.example", store.GetDomain());
            Assert.Equal("hvadmin", store.GetUsername());
            Assert.DoesNotContain("hvpw", File.ReadAllText(Path.Combine(XcliStandIn.Root, "tests", "etc", "hypervcredentials.xml")));
            store.ClearPasswords();
            Assert.Throws<HyperVCredentialStoreException>(() => store.GetUsername());
        }
    }
}

/*
 * Checks MachinePool on its own, without a live system: saving to XML and loading it back, and
 * lookups by serials the pool does not hold. Machine builds each P10Client by deserializing a
 * hand-written machine element, so the test sets every stored attribute, with the password first
 * passed through P10Client.EncryptPassword.
 */
using System.IO;
using System.Xml;
using Com.IBM.TORRILIO.Leia.Client.XCLI;
using Xunit;

namespace TORRILIO.Tests
{
    public class MachinePoolTests
    {
        private static P10Client Machine(string serial, string user, string password, bool mirrored, string aserver, string olvmTarget)
        {
            XmlDocument document = new XmlDocument();
            // Values go into single-quoted attributes as they are, so they must not contain quotes
            // or angle brackets; create_ha_snapshots is always set to the opposite of
            // create_mirror_snapshots.
            document.LoadXml("<machine serial='" + serial + "' username='" + user + "' create_mirror_snapshots='" + mirrored.ToString().ToLower()
                + "' create_ha_snapshots='" + (!mirrored).ToString().ToLower() + "' password='" + P10Client.EncryptPassword(password) + "'>"
                + "<aserver hostname='" + aserver + "' port='7778'/><OLVM_Target name='" + olvmTarget + "'/></machine>");
            return P10Client.DeSerialize(document.DocumentElement);
        }

        [Fact]
        public void SavedPoolLoadsBackWithTheSameSystems()
        {
            string file = Path.GetTempFileName();
            MachinePool pool = new MachinePool();
            pool.ConfigFile = file;
            pool.Add(Machine("1300001", "admin", "secret1", true, "127.0.0.1", "beta"));
            pool.Add(Machine("1300002", "operator", "secret2", false, "127.0.0.2", "alpha"));
            pool.SaveToFile();
            // The plain password must not appear in the saved file, yet the Password of the loaded
            // machine below comes back as the plain text.
            Assert.DoesNotContain("secret1", File.ReadAllText(file));

            MachinePool loaded = new MachinePool(file);
            Assert.Equal(new[] { "1300001", "1300002" }, loaded.MachineSerials);
            P10Client second = loaded["1300002"];
            Assert.Equal("operator", second.Username);
            Assert.Equal("secret2", second.Password);
            Assert.False(second.isCreateMirrorSnapshotsEnabled);
            Assert.True(second.isCreateHASnapshotsEnabled);
            Assert.Equal("127.0.0.2:7778", second.Transport.AServers[0].ToString());
            Assert.Equal(new[] { "alpha" }, second.OLVM_Targets);
            Assert.True(loaded["1300001"].isCreateMirrorSnapshotsEnabled);
            // An unknown serial gives null from the indexer instead of throwing.
            Assert.Null(loaded["9999999"]);
        }

        [Fact]
        public void RemoveAndMirrorSwitchKnowOnlyPoolSerials()
        {
            MachinePool pool = new MachinePool();
            pool.Add(Machine("1300001", "admin", "secret1", false, "127.0.0.1", "beta"));
            // For a serial not in the pool, the mirror switch returns null, GetInitializedMachine
            // throws and Remove returns false.
            Assert.Null(pool.reverseCreateMirrorSnapshotsEnable("9999999"));
            Assert.True(pool.reverseCreateMirrorSnapshotsEnable("1300001").isCreateMirrorSnapshotsEnabled);
            Assert.Throws<XCLIBaseException>(() => pool.GetInitializedMachine("9999999"));
            Assert.False(pool.Remove("9999999"));
            Assert.True(pool.Remove("1300001"));
            Assert.Empty(pool.Machines);
        }
    }
}

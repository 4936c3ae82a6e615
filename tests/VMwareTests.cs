using System;
using System.IO;
using System.Linq;
using System.Net;
using Com.IBM.TORRILIO.Leia.Client.XCLI;
using Vim25Api;
using VMwareSupport;
using VMwareSupport.CredentialStore;
using VMwareSupport.VMwareApp;
using Xunit;

namespace TORRILIO.Tests
{
    /// <summary>
    /// The storage stand-in for the volumes, and the vCenter credential in the store.
    /// </summary>
    public sealed class VMwareFixture : IDisposable
    {
        private readonly XcliStandIn standIn = new XcliStandIn(XcliStandIn.Data("system1.xml"), "127.0.0.1");
        public readonly P10Client Storage = P10Client.instantiateOverTCP("127.0.0.1", "admin", "adminpw");

        /// <summary>
        /// Runs once for the whole test class, before any test's constructor. The etc folder is
        /// made first so the store has a place for its file when AddPassword runs.
        /// </summary>
        public VMwareFixture()
        {
            // The store keeps vicredentials.xml in the etc folder beside the binaries' folder.
            Directory.CreateDirectory(Path.Combine(XcliStandIn.Root, "tests", "etc"));
            VMwareCredentialStore.Instance.AddPassword("127.0.0.1", "vcadmin", "vcpw");
        }

        public void Dispose()
        {
            VMwareCredentialStore.Instance.ClearPasswords();
            standIn.Dispose();
        }
    }

    public class VMwareTests : IClassFixture<VMwareFixture>
    {
        private readonly VMwareFixture fixture;
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own uniquely named
        /// inventory copy and its edits never reach another test.
        /// </summary>
        private readonly string inventory = Path.Combine(Path.GetTempPath(), "vcenter-" + Guid.NewGuid() + ".xml");

        /// <summary>
        /// A vCenter of its own for each test, whose VM carries this machine's address.
        /// </summary>
        public VMwareTests(VMwareFixture fixture)
        {
            this.fixture = fixture;
            // The VM in the inventory gets the first address of this host, and Devices() later
            // searches by that same first address, so both must use index 0.
            string address = Dns.GetHostAddresses(Dns.GetHostName())[0].ToString();
            File.WriteAllText(inventory, File.ReadAllText(XcliStandIn.Data("vcenter.xml")).Replace("THIS_MACHINE", address));
            // Set in every constructor, so a test that points it elsewhere, as the wrong-password
            // test does, is undone before the next test.
            VimService.InventoryFile = inventory;
        }

        /// <summary>
        /// Replaces every occurrence of the text. Callers anchor on closing tags such as
        /// &lt;/vm&gt; or &lt;/host&gt; to insert new elements just before them.
        /// </summary>
        private void EditInventory(string oldText, string newText)
        {
            File.WriteAllText(inventory, File.ReadAllText(inventory).Replace(oldText, newText));
        }

        /// <summary>
        /// Fills the controller's 15 slots (unit 7 is its own).
        /// </summary>
        private void FillController()
        {
            // Unit 0 already holds the VM's own disk (key 2000), so these 14 units take every
            // usable slot of controller 1000. Keys are 2000 + unit, e.g. unit 15 gives 2015, so
            // none clash with 2000.
            string disks = string.Concat(new[] { 1, 2, 3, 4, 5, 6, 8, 9, 10, 11, 12, 13, 14, 15 }.Select(unit =>
                "<disk key=\"" + (2000 + unit) + "\" controller=\"1000\" unit=\"" + unit + "\" capacityInKB=\"1024\" file=\"d" + unit + ".vmdk\" />"));
            EditInventory("</vm>", disks + "</vm>");
        }

        private VirtualDevice[] Devices()
        {
            // Uses a connection of its own, separate from the client under test, and closes it
            // before returning the device list.
            AppUtil app = AppUtil.initialize();
            app.connect();
            // Searches all datacenters (null) for a VM, not a host (true), carrying this machine's
            // address.
            ManagedObjectReference vm = app.getConnection().Service.FindByIp(null, null, Dns.GetHostAddresses(Dns.GetHostName())[0].ToString(), true);
            VirtualDevice[] devices = ((VirtualMachineConfigInfo)app.getServiceUtil().GetDynamicProperty(vm, "config")).hardware.device;
            app.disConnect();
            return devices;
        }

        /// <summary>
        /// The editor's assembly declares a VimException of its own, so the type is checked by name.
        /// </summary>
        private static Exception VimFailure(Action action)
        {
            // ThrowsAny also accepts subclasses of VMServerException. The two name checks then pin
            // the exact type to the one defined in the VMwareSupport assembly.
            Exception failure = Assert.ThrowsAny<VMServerSupport.VMServerException>(action);
            Assert.Equal("VMwareSupport.VimException", failure.GetType().FullName);
            Assert.Equal("VMwareSupport", failure.GetType().Assembly.GetName().Name);
            return failure;
        }

        private TorrilioVolume Volume(string name)
        {
            return new TorrilioVolume(fixture.Storage, name);
        }

        [Fact]
        public void CredentialStoreKeepsOneVcenterCredential()
        {
            VMwareICredentialStore store = VMwareCredentialStore.Instance;
            // True reports that the timeout was accepted; the value is read back below.
            Assert.True(store.SetTimeout(30000));
            Assert.Equal("127.0.0.1", store.GetHost());
            Assert.Equal("vcadmin", store.GetUsername());
            Assert.Equal("vcpw", store.GetPassword());
            Assert.Equal(30000, store.GetTimeout());
            // The password must not appear in plain text in the file the store writes.
            Assert.DoesNotContain("vcpw", File.ReadAllText(Path.Combine(XcliStandIn.Root, "tests", "etc", "vicredentials.xml")));
            store.ClearPasswords();
            // Once the credential is cleared, reading the host throws instead of returning an
            // empty value.
            Assert.Throws<VMwareCredentialStoreException>(() => store.GetHost());
            // Stored again because every other test in the class relies on this singleton holding
            // the credential.
            store.AddPassword("127.0.0.1", "vcadmin", "vcpw");
        }

        [Fact]
        public void ConnectsWithTheStoredCredentialOnly()
        {
            AppUtil app = AppUtil.initialize();
            app.connect();
            Assert.Equal(SvcConnection.ConnectionState.Connected, app.getConnection().State);
            app.disConnect();
            Assert.Equal(SvcConnection.ConnectionState.Disconnected, app.getConnection().State);

            // A vCenter whose account has another password than the stored one.
            VimService.InventoryFile = inventory + ".changed";
            // Only the copy changes. The store still holds vcpw, so connecting fails on the
            // password check.
            File.WriteAllText(VimService.InventoryFile, File.ReadAllText(inventory).Replace("password=\"vcpw\"", "password=\"changed\""));
            Assert.Contains("incorrect user name or password", VimFailure(() => AppUtil.initialize().connect()).Message);
        }

        [Fact]
        public void ClientFindsThisVmAndTheHostPorts()
        {
            VMwareClient client = new VMwareClient();
            Assert.Equal("backupvm", client.VirtualMachine);
            // GetHBAs lists the FC port WWN and the iSCSI initiator name together. The NPIV ports
            // are read separately below.
            Assert.Equal(new[] { "2100001B32A1B2C4", "iqn.1998-01.com.vmware:esx1" }, client.GetHBAs());
            Assert.Equal(new[] { "28000000000000A1", "28000000000000A2" }, client.GetNPIVHBAs());
            client.ClearConnection();
        }

        [Fact]
        public void VolumeIsMappedAsRdmDiskAndRemoved()
        {
            VMwareClient client = new VMwareClient();
            TorrilioVolume vol1 = Volume("vol1");
            client.AddScsiLunCandidate(vol1.WWN, vol1);
            // Adding the same candidate twice must still yield a single RDM disk, as Assert.Single
            // below requires.
            client.AddScsiLunCandidate(vol1.WWN, vol1);
            client.AddPhDisksToVM();
            VirtualDisk rdm = Assert.Single(Devices().OfType<VirtualDisk>().Where(d => d.backing is VirtualDiskRawDiskMappingVer1BackingInfo));
            Assert.Equal("02000000006001738001234006532383130", ((VirtualDiskRawDiskMappingVer1BackingInfo)rdm.backing).lunUuid);
            Assert.Equal(1000, rdm.controllerKey);
            // Unit 1 because unit 0 of controller 1000 holds the VM's own disk.
            Assert.Equal(1, rdm.unitNumber);
            // The 16384 MiB volume expressed in KB: 16384 × 1024 = 16,777,216.
            Assert.Equal(16384L * 1024, rdm.capacityInKB);
            // A LUN with the same uuid as the mapped disk's backing, so IsRDMToVM can match it to
            // that disk.
            VMwareSCSILun lun = new VMwareSCSILun(new ScsiLun { uuid = "02000000006001738001234006532383130" }, vol1);
            Assert.True(client.IsRDMToVM(lun));

            // The removal works from the candidates, so the volume is made a candidate again
            // first.
            client.AddScsiLunCandidate(vol1.WWN, vol1);
            client.RemovePhDisksFromVM();
            Assert.False(client.IsRDMToVM(lun));
            // Only the VM's own disk is left.
            Assert.Single(Devices().OfType<VirtualDisk>());
        }

        [Fact]
        public void LunIsFoundOnlyOnceTheHostSeesIt()
        {
            VMwareClient client = new VMwareClient();
            TorrilioVolume vol2 = Volume("vol2");
            // The host section does not list vol2's LUN yet, so the failure wraps a
            // NoSCSILunFoundException.
            Assert.Equal("VMwareSupport.NoSCSILunFoundException", VimFailure(() => client.AddScsiLunCandidate(vol2.WWN, vol2)).InnerException.GetType().FullName);

            // A LUN the storage now presents shows after a rescan.
            EditInventory("</host>", "<lun uuid=\"0200000000600173800123400663238\" canonicalName=\"eui.0017380012340066\" model=\"2810TORRILIO\" /></host>");
            client.AddScsiLunCandidate(vol2.WWN, vol2);
            client.AddPhDisksToVM();
            // The VM's own disk plus the new RDM.
            Assert.Equal(2, Devices().OfType<VirtualDisk>().Count());
        }

        [Fact]
        public void NewControllerOfTheSameTypeTakesDisksWhenSlotsRunOut()
        {
            FillController();
            VMwareClient client = new VMwareClient();
            TorrilioVolume vol1 = Volume("vol1");
            client.AddScsiLunCandidate(vol1.WWN, vol1);
            client.AddPhDisksToVM();
            VirtualDevice[] devices = Devices();
            // Any controller other than 1000 must be the one the client added, and it must have
            // the same paravirtual type.
            ParaVirtualSCSIController added = Assert.Single(devices.OfType<ParaVirtualSCSIController>().Where(c => c.key != 1000));
            // Bus 0 is taken by controller 1000, so the new controller goes on bus 1.
            Assert.Equal(1, added.busNumber);
            VirtualDisk rdm = devices.OfType<VirtualDisk>().Single(d => d.backing is VirtualDiskRawDiskMappingVer1BackingInfo);
            Assert.Equal(added.key, rdm.controllerKey);
            // All of the new controller's units are free, so the disk takes unit 0.
            Assert.Equal(0, rdm.unitNumber);
        }

        [Fact]
        public void NewControllersOfOneReconfigureTakeKeysOfTheirOwn()
        {
            // Sixteen LUNs more than the full controller holds need two new controllers.
            FillController();
            // Sixteen WWNs whose last two hex digits run from 00 to 0F.
            string[] wwns = Enumerable.Range(0, 16).Select(n => "00173800AB0000" + n.ToString("X2")).ToArray();
            EditInventory("</host>", string.Concat(wwns.Select(wwn => "<lun uuid=\"020000000060" + wwn + "\" canonicalName=\"eui." + wwn + "\" model=\"2810TORRILIO\" />")) + "</host>");
            VMwareClient client = new VMwareClient();
            TorrilioVolume vol1 = Volume("vol1");
            foreach (string wwn in wwns)
            {
                // All sixteen name vol1 as their volume; only the WWN picks the LUN.
                client.AddScsiLunCandidate(wwn, vol1);
            }
            client.AddPhDisksToVM();
            // A new controller holds 15 disks (units 0–6 and 8–15). So 15 disks go on bus 1 and
            // the sixteenth needs a second controller on bus 2.
            Assert.Equal(new[] { 1, 2 }, Devices().OfType<ParaVirtualSCSIController>().Where(c => c.key != 1000).Select(c => c.busNumber));
        }

        [Fact]
        public void CredentialStoreWaitsForAHeldFileAndRecoversFromACorruptOne()
        {
            VMwareICredentialStore store = VMwareCredentialStore.Instance;
            string file = Path.Combine(XcliStandIn.Root, "tests", "etc", "vicredentials.xml");
            // FileShare.None shuts every other opener out. The handle closes after one second, so
            // GetHost passes only if the store waits for the file.
            FileStream held = File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            System.Threading.Tasks.Task release = System.Threading.Tasks.Task.Delay(1000).ContinueWith(delay => held.Dispose());
            try
            {
                Assert.Equal("127.0.0.1", store.GetHost());
            }
            finally
            {
                // Waiting here ensures the handle is closed before the corrupt-file steps, even
                // when the assertion above fails.
                release.Wait();
            }

            // The user removes a corrupt file and stores the credential again, as the store says.
            File.WriteAllText(file, "not a credential file");
            // ThrowsAny accepts whatever exception type the store raises for content it cannot
            // read.
            Assert.ThrowsAny<Exception>(() => store.GetHost());
            File.Delete(file);
            store.AddPassword("127.0.0.1", "vcadmin", "vcpw");
            Assert.Equal("vcadmin", store.GetUsername());
        }

        [Fact]
        public void NoFreeBusLeavesTheVmAsItWas()
        {
            // The 15 usable units; 7 is skipped as the controller's own.
            string units = string.Join(" ", new[] { 0, 1, 2, 3, 4, 5, 6, 8, 9, 10, 11, 12, 13, 14, 15 });
            string full = "";
            // Four LSI Logic controllers on buses 0–3, each filled on every usable unit. Disk keys
            // are 3000 + bus × 16 + unit, e.g. bus 2, unit 5 gives 3037, so no two disks share a
            // key.
            for (int bus = 0; bus < 4; bus++)
            {
                full += "<controller key=\"" + (1100 + bus) + "\" type=\"VirtualLsiLogicController\" bus=\"" + bus + "\" />"
                    + string.Concat(units.Split(' ').Select(unit => "<disk key=\"" + (3000 + bus * 16 + int.Parse(unit)) + "\" controller=\"" + (1100 + bus) + "\" unit=\"" + unit + "\" capacityInKB=\"1024\" file=\"f.vmdk\" />"));
            }
            // The paravirtual controller and its disk are removed and replaced by the full set, so
            // the client finds neither a free slot nor a free bus.
            EditInventory("<controller key=\"1000\" type=\"ParaVirtualSCSIController\" bus=\"0\" />", "");
            EditInventory("<disk key=\"2000\" controller=\"1000\" unit=\"0\" capacityInKB=\"41943040\" file=\"[ds1] backupvm/backupvm.vmdk\" />", full);
            VMwareClient client = new VMwareClient();
            TorrilioVolume vol1 = Volume("vol1");
            client.AddScsiLunCandidate(vol1.WWN, vol1);
            Assert.Contains("No available PCI bus slot", VimFailure(() => client.AddPhDisksToVM()).InnerException.Message);
            // The device count is checked after the failure, so any controller or disk left behind
            // by a partial reconfigure would show.
            Assert.Equal(64, Devices().Length);
        }
    }
}

using System.Collections.Specialized;
using Com.IBM.TORRILIO.Leia.Client.XCLI;
using Xunit;

namespace TORRILIO.Tests
{
    /// <summary>
    /// The library calls that the provider does not make, and the rules the provider rests on.
    /// </summary>
    public class VolumeTests
    {
        [Fact]
        public void LunSerialsCarryMachineAndVolumeSerialsInHex()
        {
            ScsiLunSerial serial = TorrilioVolume.ParseScsiLunSerial("13000010065");
            Assert.Equal("1300001", serial.machineId);
            // 0065 is hex for 101: the last four digits hold the volume serial and the first seven
            // hold the machine id.
            Assert.Equal(101, serial.torrilioSerial);
            // Rebuilding the serial from its parts gives back the original string.
            Assert.Equal("13000010065", TorrilioVolume.ConstructScsiLunSerial(serial));
            // Longer serials name the volume by WWN instead.
            Assert.Equal("6001738CFC9000010065ABCD", TorrilioVolume.ParseScsiLunSerial("1300001006" + "5ABCD").wwn);
            // A serial that cannot be parsed throws instead of returning partial fields.
            Assert.Throws<XCLIBaseException>(() => TorrilioVolume.ParseScsiLunSerial("13XYZ"));
        }

        [Fact]
        public void VolumeCallsWorkAgainstTheSystem()
        {
            using (new XcliStandIn(XcliStandIn.Data("system1.xml"), "127.0.0.1"))
            {
                P10Client client = P10Client.instantiateOverTCP("127.0.0.1", "admin", "adminpw");
                TorrilioVolume vol1 = new TorrilioVolume(client, "vol1");
                Assert.Equal("0017380012340065", vol1.WWN);
                Assert.Equal(16384, vol1.DiskSizeInMiB);
                // With true, the second argument is read as a WWN, not a name.
                Assert.Equal("vol1", new TorrilioVolume(client, "0017380012340065", true).Name);
                Assert.Equal(OLVMSTATUS.none, vol1.OLVMStatus);
                Assert.Throws<TORRILIOVolumeException>(() => new TorrilioVolume(client, "missing"));

                TorrilioVolume snapshot = vol1.SnapShot("vol1.snap");
                Assert.Equal("vol1", snapshot.SnapShotOf);
                TorrilioVolume copy = snapshot.SnapShotByCopy("vol1.copy");
                Assert.Equal("vol1", copy.MasterVolume);
                copy.Unlock();
                copy.Name = "vol1.renamed";
                Assert.Equal("vol1.renamed", copy.Name);
                // Looking the copy up again by WWN shows the rename reached the system, not just
                // this object.
                TorrilioVolume renamed = new TorrilioVolume(client, copy.WWN, true);
                Assert.Equal("vol1.renamed", renamed.Name);
                // Renaming onto vol2, an existing volume, throws.
                Assert.Throws<TORRILIOVolumeException>(() => renamed.Rename("vol2"));

                // Cluster mappings start at LUN 1; the host's own gap at 2 is taken next.
                Assert.Equal(1, renamed.MapToCluster("esxcluster", 1));
                Assert.True(new TorrilioVolume(client, "vol1.renamed").IsMappedToCluster);
                Assert.Equal(2, snapshot.MapToHost("winhost"));
                // Mapping the snapshot to esx1 is refused with a TORRILIOVolumeException.
                Assert.Throws<TORRILIOVolumeException>(() => snapshot.MapToHost("esx1"));
                snapshot.UnmapFromAllHosts();
                // After unmapping from every host, the host name reads as empty.
                Assert.Equal("", snapshot.TorrilioHost);
            }
        }

        [Fact]
        public void MirroredAndHaSnapshotsNeedTheMasterPeer()
        {
            using (new XcliStandIn(XcliStandIn.Data("system1.xml"), "127.0.0.1"))
            {
                P10Client client = P10Client.instantiateOverTCP("127.0.0.1", "admin", "adminpw");
                TorrilioVolume vol1 = new TorrilioVolume(client, "vol1");
                TorrilioVolume vol2 = new TorrilioVolume(client, "vol2");
                // On this system vol1 is master of both a mirror and an HA pair, and vol2 of
                // neither.
                Assert.True(vol1.isMirrorMaster());
                Assert.False(vol2.isMirrorMaster());
                Assert.True(vol1.isHAMaster());
                Assert.False(vol2.isHAMaster());
                Assert.Equal("vol1", vol1.MirrorSnapShotCreate("vol1.mirrored").MasterVolume);
                Assert.Equal("vol1", vol1.HASnapshotCreate("vol1.ha").MasterVolume);
                // Only part of the mirror message is checked, but the whole HA message below is
                // checked.
                Assert.Contains("not a mirror master", Assert.Throws<TORRILIOVolumeException>(() => vol2.MirrorSnapShotCreate("vol2.mirrored")).Message);
                Assert.Equal("This is not ha master", Assert.Throws<TORRILIOVolumeException>(() => vol2.HASnapshotCreate("vol2.ha")).Message);
            }
        }

        [Fact]
        public void OlderSystemsBuildLunSerialsAndLackNewerCommands()
        {
            // A second system on its own loopback address, with its own password.
            using (new XcliStandIn(XcliStandIn.Data("system2.xml"), "127.0.0.2"))
            {
                P10Client client = P10Client.instantiateOverTCP("127.0.0.2", "admin", "betapw");
                TorrilioVolume volume = new TorrilioVolume(client, "bvol");
                // Below 12.0 the serial is built locally from the machine and volume serials.
                Assert.Equal(255, volume.TorrilioSerial);
                // The machine id 1300002 followed by 00FF, which is hex for 255.
                Assert.Equal("130000200FF", volume.LunSerial);
                // Below 12.0 there are no HA commands; below 11.3 no OLVM status.
                Assert.Null(volume.HASnapshotCreate("bvol.ha"));
                Assert.Equal(OLVMSTATUS.none, volume.OLVMStatus);
            }
        }
    }
}

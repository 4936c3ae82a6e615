using System;
using System.Collections.Generic;
using System.IO;
using Com.IBM.TORRILIO.Leia.Client.XCLI;
using xProvDotNet;
using Xunit;

namespace TORRILIO.Tests
{
    /// <summary>
    /// The provider's jobs through IxProvider, as VSS calls them, against a fresh stand-in system
    /// (serial 1300001: vol1 is LUN serial 13000010065, its snapshot vol1.old 1300001006E, vol2
    /// 13000010066).
    /// </summary>
    public sealed class ProviderTests : IDisposable
    {
        private const string Vol1 = "13000010065";
        private const string Vol1Old = "1300001006E";
        /// <summary>
        /// Initializers run in order before the constructor, so the system is up before the client
        /// connects and before Init.
        /// </summary>
        private readonly XcliStandIn standIn = new XcliStandIn(XcliStandIn.Data("system1.xml"), "127.0.0.1");
        private readonly IxProvider provider;
        private readonly P10Client client = P10Client.instantiateOverTCP("127.0.0.1", "admin", "adminpw");

        public ProviderTests()
        {
            xProvider.MachinePoolConfigFile = XcliStandIn.Pool("127.0.0.1", "adminpw");
            provider = new xProvider();
            Assert.True(provider.Init());
        }

        public void Dispose()
        {
            standIn.Dispose();
        }

        private string Data(string volume)
        {
            // Runs vol_list for one volume and returns the value attribute of the first data
            // element in the reply; if no such element exists the call throws.
            return client.RunCommand("vol_list", new System.Collections.Specialized.StringDictionary { { "vol", volume } }).ResultXMLElement.SelectSingleNode("//data/@value").Value;
        }

        private string CommitSnapshotOfVol1()
        {
            // The snapshot's name is built from this GUID, read back as VSS- plus the GUID without
            // braces.
            Assert.True(provider.BeginPrepareSnapshot(Vol1, "{6F1C2A9E-0000-4000-8000-000000000001}"));
            Assert.True(provider.CommitSnapshots());
            return provider.GetSnapshotSerial(Vol1);
        }

        [Fact]
        public void InitNeedsSystemsInThePoolFile()
        {
            string empty = Path.GetTempFileName();
            File.WriteAllText(empty, "<machinepool />");
            // A pool file with no machines makes Init return false; the static path is set again
            // by the next test's constructor.
            xProvider.MachinePoolConfigFile = empty;
            Assert.False(provider.Init());
        }

        [Fact]
        public void CommitTakesAVssSnapshotOfEachPreparedVolume()
        {
            // A volume that is itself a snapshot cannot be prepared.
            Assert.False(provider.BeginPrepareSnapshot(Vol1Old, "{6F1C2A9E-0000-4000-8000-000000000002}"));
            string snapshotSerial = CommitSnapshotOfVol1();
            TorrilioVolume snapshot = new TorrilioVolume(client, TorrilioVolume.ParseScsiLunSerial(snapshotSerial).torrilioSerial);
            Assert.Equal("VSS-6F1C2A9E-0000-4000-8000-000000000001", snapshot.Name);
            Assert.True(snapshot.isSnapShot);
            Assert.Equal("vol1", snapshot.MasterVolume);
            Assert.Equal(snapshotSerial, snapshot.LunSerial);
        }

        [Fact]
        public void UnmapFreesTheHostOfAMappedSnapshot()
        {
            string snapshotSerial = CommitSnapshotOfVol1();
            TorrilioVolume snapshot = new TorrilioVolume(client, TorrilioVolume.ParseScsiLunSerial(snapshotSerial).torrilioSerial);
            // winhost has LUNs 1 and 3, so 2 is the lowest free one.
            Assert.Equal(2, snapshot.MapToHost("winhost"));
            Assert.Equal("winhost", snapshot.TorrilioHost);
            Assert.True(provider.UnMapSnapShot(snapshotSerial));
            Assert.Equal("", snapshot.TorrilioHost);
            // A second unmap fails because the snapshot is no longer mapped.
            Assert.False(provider.UnMapSnapShot(snapshotSerial));
        }

        [Fact]
        public void MyHostIsTheHostThatHoldsAPortOfThisComputer()
        {
            MachinePool pool = new MachinePool(xProvider.MachinePoolConfigFile);
            Assert.Equal("winhost", new TorrilioHostsFinder.TorrilioHostsCollection(new List<string> { "2100001B32A1B2C3" }, pool).GetMyTorrilioHostOnMachine("1300001"));
            Assert.Throws<TORRILIOVolumeException>(() => new TorrilioHostsFinder.TorrilioHostsCollection(new List<string> { "2100001B32A1B2FF" }, pool).GetMyTorrilioHostOnMachine("1300001"));
        }

        [Fact]
        public void RestoreGoesOntoTheMasterOrASnapshotOfTheSameMaster()
        {
            // Restoring with the master's own serial fails, while restoring from vol1.old writes
            // its data onto vol1, read back as v1.
            Assert.False(provider.RestoreSnapShot(Vol1));
            Assert.True(provider.RestoreSnapShot(Vol1Old));
            Assert.Equal("v1", Data("vol1"));

            string snapshotSerial = CommitSnapshotOfVol1();
            Assert.True(provider.RestoreSnapShotToTarget(Vol1Old, Vol1));
            Assert.True(provider.RestoreSnapShotToTarget(Vol1Old, snapshotSerial));
            // Another master, and another machine.
            Assert.False(provider.RestoreSnapShotToTarget(Vol1Old, "13000010066"));
            Assert.False(provider.RestoreSnapShotToTarget(Vol1Old, "13000020065"));
        }

        [Fact]
        public void DeleteRemovesOnlyVssSnapshots()
        {
            string snapshotSerial = CommitSnapshotOfVol1();
            int serial = TorrilioVolume.ParseScsiLunSerial(snapshotSerial).torrilioSerial;
            new TorrilioVolume(client, serial).MapToHost("winhost");
            // A VSS snapshot is deleted even while mapped to winhost, and looking it up by serial
            // afterwards throws.
            Assert.True(provider.DeleteSnapshot(snapshotSerial));
            Assert.Throws<TORRILIOVolumeException>(() => new TorrilioVolume(client, serial));

            // vol1.old is not a VSS snapshot, so deleting it throws and the volume is still found
            // afterwards.
            new TorrilioVolume(client, "vol1.old").MapToHost("winhost");
            Assert.Throws<XCLIBaseException>(() => provider.DeleteSnapshot(Vol1Old));
            Assert.Equal("vol1.old", new TorrilioVolume(client, 110).Name);
        }

        [Fact]
        public void AbortedSetIsDeletedAndFinalCommitClearsTheSet()
        {
            int serial = TorrilioVolume.ParseScsiLunSerial(CommitSnapshotOfVol1()).torrilioSerial;
            // Without a final commit, the committed snapshot counts as aborted: it is deleted and
            // the provider keeps no serial for Vol1.
            provider.DeleteAbortedSnapshots();
            Assert.Throws<TORRILIOVolumeException>(() => new TorrilioVolume(client, serial));
            Assert.Null(provider.GetSnapshotSerial(Vol1));

            CommitSnapshotOfVol1();
            // The final commit also clears the set, so no serial remains for Vol1.
            provider.PostFinalCommitSnapshots();
            Assert.Null(provider.GetSnapshotSerial(Vol1));
        }
    }
}

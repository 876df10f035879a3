/*
 * Drives xProviderV223 and xProvider through their COM interfaces against a fresh copy of a fixed
 * two-system pool. It then reads the pool file back to check the snapshots the provider wrote:
 * which creation call made each one, and its master, data, serial and host. The constructor writes
 * the file and points XIV_MACHINE_POOL at it. xUnit builds a new instance for each test and runs
 * one class's tests one at a time, so no two tests share a pool. Create runs the whole V2 create
 * sequence, and several tests then open a second session to act on the snapshot it made.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using xProvDotNet;
using Xunit;

// The provider as the native host calls it, on a pool file written by each test.
public class ProviderTests
{
    // XIV1: serial 7811111, machine id 02b67, microcode 12.2.1; XIV2: serial 7822222, machine id 056ce, 10.2.1.
    private const string Pool = @"<Pool>
  <Machine name='XIV1' serial='7811111' version='12.2.1' createMirrorSnapshots='true' createHASnapshots='true'>
    <Volume name='plain' serial='1' data='a'/>
    <Volume name='mirrored' serial='2' mirror='master'/>
    <Volume name='threeway' serial='3' mirror='master' threeWay='true'/>
    <Volume name='slave' serial='4' mirror='slave'/>
    <Volume name='ha' serial='5' ha='master' mirror='master'/>
    <Volume name='hamulti' serial='6' ha='master' multiSite='true'/>
    <Volume name='haslave' serial='7' ha='slave'/>
    <Volume name='olvm' serial='8' olvm='active' olvmRemote='XIV2'/>
  </Machine>
  <Machine name='XIV2' serial='7822222' version='10.2.1' createMirrorSnapshots='true'>
    <Volume name='old' serial='1' mirror='master'/>
    <Volume name='olvm' serial='16' olvm='active' olvmRemote='XIV1' masterVolume='olvm'/>
  </Machine>
</Pool>";

    private readonly string path = Path.GetTempFileName();

    public ProviderTests()
    {
        File.WriteAllText(path, Pool);
        // Set before any Init, because Init reads the pool from the file this variable names.
        Environment.SetEnvironmentVariable("XIV_MACHINE_POOL", path);
    }

    private static string Lun(int serial, string machineId = "02b67")
    {
        // For example, Lun(9) is "7802b670009" and Lun(17, "056ce") is "78056ce0011", with the
        // volume serial as four lowercase hex digits.
        return "78" + machineId + serial.ToString("x4");
    }

    private XElement Volume(string machine, string name)
    {
        // Reads the file afresh so each check sees what the provider last saved. A missing volume
        // gives null, which the deletion checks rely on.
        return XDocument.Load(path).Descendants("Machine").Single(m => (string)m.Attribute("name") == machine)
            .Elements("Volume").SingleOrDefault(v => (string)v.Attribute("name") == name);
    }

    private IxProviderV2 Session()
    {
        IxProviderV2 provider = new xProviderV223();
        Assert.True(provider.Init());
        return provider;
    }

    // A V2 snapshot set of the LUNs, each with the GUID "g" + LUN, up to the post-final commit.
    private IxProviderV2 Create(params string[] luns)
    {
        IxProviderV2 provider = Session();
        foreach (string lun in luns)
        {
            // Later checks find the snapshot as the volume named "VSS-" plus this GUID.
            Assert.True(provider.BeginPrepareSnapshot(lun, "g" + lun));
        }
        Assert.True(provider.EndPrepareSnapshot());
        Assert.True(provider.CommitSnapshots());
        provider.PostFinalCommitSnapshots();
        return provider;
    }

    private string CreatedBy(string machine, string lun)
    {
        // The created attribute names the creation call the pool recorded for the snapshot.
        return (string)Volume(machine, "VSS-g" + lun).Attribute("created");
    }

    [Fact]
    public void SnapshotSetV2GivesTheTargetLunIds()
    {
        IxProviderV2 provider = Create(Lun(1));
        XElement snapshot = Volume("XIV1", "VSS-g" + Lun(1));
        Assert.Equal("plain", (string)snapshot.Attribute("master"));
        Assert.Equal("a", (string)snapshot.Attribute("data"));
        Assert.Equal("SnapShot", (string)snapshot.Attribute("created"));
        // The highest serial on XIV1 is 8, so the new snapshot gets 9: serial "7802b670009" and
        // WWN "6001738" + "02b67" + "0009".
        Assert.Equal(Lun(9), provider.GetSnapshotSerial(Lun(1)));
        Assert.Equal("600173802b670009", provider.GetSnapshotWWN(Lun(1)));
        Assert.Equal("02b67", provider.GetSnapshotMachineID(Lun(1)));
    }

    [Fact]
    public void SnapshotSetV1IsMappedToThisHost()
    {
        IxProvider provider = new xProvider();
        Assert.True(provider.Init());
        Assert.True(provider.BeginPrepareSnapshot(Lun(1)));
        Assert.True(provider.CommitSnapshots());
        provider.PostFinalCommitSnapshots();
        Assert.Equal(Lun(9), provider.GetSnapshotSerial(Lun(1)));
        provider.PreMapSnapShots();
        // V1 maps one snapshot per call by its serial, and the test then finds it by volume serial
        // 9 and checks its host.
        Assert.True(provider.MapSnapShot(Lun(9)));
        XElement snapshot = XDocument.Load(path).Descendants("Volume").Single(v => (string)v.Attribute("serial") == "9");
        Assert.StartsWith("VSS-", (string)snapshot.Attribute("name"));
        Assert.Equal(Environment.MachineName, (string)snapshot.Attribute("host"));
    }

    [Fact]
    public void MirroredSnapshotsAndTheirFallbacks()
    {
        // Expected: the mirror master gets the mirrored call, and the three-way master gets the
        // master variant. The mirror slave gets a plain snapshot, and so does XIV2's mirror master
        // on microcode 10.2.1, although mirror snapshots are enabled there.
        Create(Lun(2), Lun(3), Lun(4), Lun(1, "056ce"));
        Assert.Equal("MirrorSnapShotCreate", CreatedBy("XIV1", Lun(2)));
        Assert.Equal("MasterMirrorSnapshotCreate", CreatedBy("XIV1", Lun(3)));
        Assert.Equal("SnapShot", CreatedBy("XIV1", Lun(4)));
        Assert.Equal("SnapShot", CreatedBy("XIV2", Lun(1, "056ce")));
    }

    [Fact]
    public void HASnapshotsAndTheirFallback()
    {
        // Expected: the HA master gets the HA call, the multi-site HA master gets the master
        // variant, and the HA slave gets a plain snapshot.
        Create(Lun(5), Lun(6), Lun(7));
        Assert.Equal("HASnapshotCreate", CreatedBy("XIV1", Lun(5)));
        Assert.Equal("MasterHASnapshotCreate", CreatedBy("XIV1", Lun(6)));
        Assert.Equal("SnapShot", CreatedBy("XIV1", Lun(7)));
    }

    [Fact]
    public void OlvmVolumeIsSnapshottedOnItsRemote()
    {
        IxProviderV2 provider = Create(Lun(8));
        // Nothing is created on XIV1. The snapshot lands on XIV2 with serial 17, one above that
        // system's highest serial, 16.
        Assert.Null(Volume("XIV1", "VSS-g" + Lun(8)));
        Assert.Equal("olvm", (string)Volume("XIV2", "VSS-g" + Lun(8)).Attribute("master"));
        Assert.Equal(Lun(17, "056ce"), provider.GetSnapshotSerial(Lun(8)));
        Assert.Equal("056ce", provider.GetSnapshotMachineID(Lun(8)));
    }

    [Fact]
    public void SnapshotOfASnapshotCopiesItAndRefusesASource()
    {
        string snapshot = Create(Lun(1)).GetSnapshotSerial(Lun(1));
        IxProviderV2 provider = Session();
        // The source LUN is refused because it is not a snapshot, while the snapshot made by the
        // first session, serial 9, is accepted.
        Assert.False(provider.PrepareSnapshotOfSnapshot(Lun(1)));
        Assert.True(provider.PrepareSnapshotOfSnapshot(snapshot));
        Assert.True(provider.EndPrepareSnapshot());
        Assert.True(provider.CommitSnapshots());
        XElement copy = XDocument.Load(path).Descendants("Volume").Single(v => (string)v.Attribute("serial") == "10");
        Assert.Equal("SnapShotByCopy", (string)copy.Attribute("created"));
        // The copy gets serial 10 and names the snapshot's own master, plain, as its master.
        Assert.Equal("plain", (string)copy.Attribute("master"));
        Assert.Equal(Lun(10), provider.GetSnapshotSerial(snapshot));
    }

    [Fact]
    public void MapsABatchThenUnmaps()
    {
        string snapshot = Create(Lun(1)).GetSnapshotSerial(Lun(1));
        // A second session maps by serial alone, with an empty snapshot set.
        IxProviderV2 provider = Session();
        provider.PreMapSnapShots();
        provider.AddSnapshotIntoBatch(snapshot);
        Assert.True(provider.MapSnapShot());
        Assert.Equal(Environment.MachineName, (string)Volume("XIV1", "VSS-g" + Lun(1)).Attribute("host"));
        Assert.True(provider.UnMapSnapShot(snapshot));
        Assert.Null(Volume("XIV1", "VSS-g" + Lun(1)).Attribute("host"));
        // A second unmap fails once the snapshot is no longer mapped.
        Assert.False(provider.UnMapSnapShot(snapshot));
    }

    [Fact]
    public void DeleteUnmapsAMappedSnapshotAndRefusesANonVssVolume()
    {
        string snapshot = Create(Lun(1)).GetSnapshotSerial(Lun(1));
        IxProviderV2 provider = Session();
        // No PreMapSnapShots is needed here, because a fresh session starts with an empty batch.
        provider.AddSnapshotIntoBatch(snapshot);
        Assert.True(provider.MapSnapShot());
        // Deleting succeeds although the snapshot is still mapped to this host.
        Assert.True(provider.DeleteSnapshot(snapshot));
        Assert.Null(Volume("XIV1", "VSS-g" + Lun(1)));
        // A LUN that is not a VSS snapshot is refused and stays in the pool.
        Assert.False(provider.DeleteSnapshot(Lun(1)));
        Assert.NotNull(Volume("XIV1", "plain"));
    }

    [Fact]
    public void AbortDeletesTheSnapshotsOfTheSet()
    {
        IxProviderV2 provider = Session();
        Assert.True(provider.BeginPrepareSnapshot(Lun(1), "g"));
        Assert.True(provider.EndPrepareSnapshot());
        Assert.True(provider.CommitSnapshots());
        Assert.NotNull(Volume("XIV1", "VSS-g"));
        provider.DeleteAbortedSnapshots();
        Assert.Null(Volume("XIV1", "VSS-g"));
        // The set was cleared, so the lookup throws instead of returning false.
        Assert.Throws<XProvBaseException>(() => provider.GetSnapshotSerial(Lun(1)));
    }

    [Fact]
    public void RestoresASnapshotToItsSourceAndToATarget()
    {
        string snapshot = Create(Lun(1)).GetSnapshotSerial(Lun(1));
        XDocument pool = XDocument.Load(path);
        // The first volume in the file is plain. Its data is changed to b so the restore has to
        // bring back a.
        pool.Descendants("Volume").First().SetAttributeValue("data", "b");
        pool.Save(path);
        IxProviderV2 provider = Session();
        Assert.True(provider.RestoreSnapShot(snapshot));
        Assert.Equal("a", (string)Volume("XIV1", "plain").Attribute("data"));
        // Restoring to another target, mirrored (serial 2), gives it the snapshot's data too.
        Assert.True(provider.RestoreSnapShotToTarget(snapshot, Lun(2)));
        Assert.Equal("a", (string)Volume("XIV1", "mirrored").Attribute("data"));
        // A source LUN is not a snapshot, so restoring it fails.
        Assert.False(provider.RestoreSnapShot(Lun(1)));
    }

    [Fact]
    public void FailuresReturnFalseOrThrow()
    {
        IxProviderV2 provider = Session();
        Assert.False(provider.EndPrepareSnapshot());
        // Serial 99 names no volume on XIV1, and machine id fffff names no system in the pool.
        Assert.False(provider.BeginPrepareSnapshot(Lun(99), "g"));
        Assert.False(provider.BeginPrepareSnapshot(Lun(1, "fffff"), "g"));
        Assert.Throws<XProvBaseException>(() => provider.GetSnapshotSerial(Lun(99)));
        // A pool file that does not exist makes Init fail. The next test's constructor sets the
        // variable again.
        Environment.SetEnvironmentVariable("XIV_MACHINE_POOL", path + ".missing");
        Assert.False(((IxProviderV2)new xProviderV223()).Init());
    }
}

// Stand-in for the XCLI client library: a volume of a storage system in the pool file. Every call
// goes through the settable client, so switching it acts on the volume of that name on the other system.
using System;
using System.Linq;
using System.Xml.Linq;
using log4net;

namespace Com.IBM.XIV.Leia.Client.XCLI
{
    public enum OLVMSTATUS { NONE, ACTIVE }

    /// <summary>
    /// The SCSI LUN serial: first 2 digits of the machine serial, machine id (5 hex), volume serial (4 hex).
    /// </summary>
    public class ScsiLunSerial
    {
        public string machineId;
        public string xivSerial;
        public string wwn;
    }

    /// <summary>
    /// A microcode version, compared with a version string such as "10.2.2" number by number.
    /// </summary>
    public class MicrocodeVersion
    {
        private readonly Version version;

        public MicrocodeVersion(string version)
        {
            this.version = Version.Parse(version);
        }

        public static bool operator <(MicrocodeVersion left, string right) => left.version < Version.Parse(right);
        public static bool operator >(MicrocodeVersion left, string right) => left.version > Version.Parse(right);
    }

    public class XivVolume
    {
        protected static ILog logger = LogManager.GetLogger(typeof(XivVolume));

        public P10Client client;
        protected string name;

        public XivVolume(P10Client client, string nameOrSerial)
            : this(client, v => (string)v.Attribute("name") == nameOrSerial || (string)v.Attribute("serial") == nameOrSerial, nameOrSerial)
        {
        }

        public XivVolume(P10Client client, string wwn, bool byWWN)
            : this(client, v => Wwn(client.MachineId, (int)v.Attribute("serial")).Equals(wwn, StringComparison.OrdinalIgnoreCase), wwn)
        {
        }

        private XivVolume(P10Client client, Func<XElement, bool> match, string volume)
        {
            this.client = client;
            name = (string)(client.machine.Elements("Volume").FirstOrDefault(match)
                ?? throw new XIVVolumeException("Unknown volume: " + volume)).Attribute("name");
        }

        public static ScsiLunSerial ParseScsiLunSerial(string lunSerial)
        {
            string machineId = lunSerial.Substring(2, 5);
            int serial = Convert.ToInt32(lunSerial.Substring(7), 16);
            return new ScsiLunSerial { machineId = machineId, xivSerial = serial.ToString(), wwn = Wwn(machineId, serial) };
        }

        private static string Wwn(string machineId, int serial) => "6001738" + machineId + serial.ToString("x4");

        private XElement Volume => client.machine.Elements("Volume").FirstOrDefault(v => (string)v.Attribute("name") == name)
            ?? throw new XIVVolumeException("Volume " + name + " not found on " + client.MachineSerial);

        private string Fact(string fact) => (string)Volume.Attribute(fact);

        public string Name => name;
        public string WWN => Wwn(client.MachineId, (int)Volume.Attribute("serial"));
        public string LunSerial => client.MachineSerial.Substring(0, 2) + WWN.Substring(7);
        public bool isSnapShot => Fact("master") != null;
        public bool HA => Fact("ha") != null;
        public bool isMultiSite => Fact("multiSite") == "true";
        public bool isThreeWay() => Fact("threeWay") == "true";
        public bool isMirrorMaster() => Fact("mirror") == "master";
        public bool isHAMaster() => Fact("ha") == "master";
        public MicrocodeVersion machineVersion => new MicrocodeVersion((string)client.machine.Attribute("version"));
        public OLVMSTATUS OLVMStatus => Fact("olvm") == "active" ? OLVMSTATUS.ACTIVE : OLVMSTATUS.NONE;
        public string GetOlvmRemoteName() => Fact("olvmRemote");
        // The side that names a master volume is the OLVM target; the master is on its remote.
        public string GetMasterOlvmRemoteName() => Fact("masterVolume") != null ? GetOlvmRemoteName() : client.Name;
        public string MasterVolume => Fact("masterVolume") ?? name;
        public string XivHost => Fact("host") ?? "";

        public XivVolume SnapShot(string snapshotName) => Create(snapshotName, name, "SnapShot");
        public XivVolume SnapShotByCopy(string snapshotName) => Create(snapshotName, Fact("master"), "SnapShotByCopy");
        public XivVolume MirrorSnapShotCreate(string snapshotName) => Create(snapshotName, name, "MirrorSnapShotCreate");
        public XivVolume MasterMirrorSnapshotCreate(string snapshotName) => Create(snapshotName, name, "MasterMirrorSnapshotCreate");
        public XivVolume HASnapshotCreate(string snapshotName) => Create(snapshotName, name, "HASnapshotCreate");
        public XivVolume MasterHASnapshotCreate(string snapshotName) => Create(snapshotName, name, "MasterHASnapshotCreate");

        // A snapshot is a new volume on the same system holding this volume's data; it records its
        // master and the call that made it.
        private XivVolume Create(string snapshotName, string master, string call)
        {
            int serial = client.machine.Elements("Volume").Max(v => (int)v.Attribute("serial")) + 1;
            client.machine.Add(new XElement("Volume", new XAttribute("name", snapshotName), new XAttribute("serial", serial),
                new XAttribute("master", master), new XAttribute("data", Fact("data") ?? ""), new XAttribute("created", call)));
            client.pool.Save();
            return new XivVolume(client, snapshotName);
        }

        public void Delete()
        {
            if (XivHost != "")
            {
                throw new XIVVolumeException("Volume " + name + " is mapped to host " + XivHost);
            }
            Volume.Remove();
            client.pool.Save();
        }

        public void MapToHost(string host)
        {
            Volume.SetAttributeValue("host", host);
            client.pool.Save();
        }

        public void UnmapFromCurrentHost()
        {
            if (XivHost == "")
            {
                throw new XIVVolumeException("Volume " + name + " is not mapped");
            }
            MapToHost(null);
        }

        /// <summary>
        /// Copies this snapshot's data to the target, by default to the snapshot's own master.
        /// </summary>
        public void Restore(XivVolume target = null)
        {
            if (!isSnapShot)
            {
                throw new XIVVolumeException("Volume " + name + " is not a snapshot");
            }
            target = target ?? new XivVolume(client, Fact("master"));
            target.Volume.SetAttributeValue("data", Fact("data"));
            target.client.pool.Save();
        }
    }
}

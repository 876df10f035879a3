// Stand-in for the XCLI client library and the storage systems it commands: the systems and their
// volumes live in one XML pool file, named by XIV_MACHINE_POOL (default MachinePool.xml), which is
// saved after each change.
using System;
using System.Linq;
using System.Xml.Linq;

namespace Com.IBM.XIV.Leia.Client.XCLI
{
    public class MachinePool
    {
        private readonly string path = Environment.GetEnvironmentVariable("XIV_MACHINE_POOL") ?? "MachinePool.xml";
        private readonly XDocument pool;

        public MachinePool()
        {
            pool = XDocument.Load(path);
        }

        internal void Save()
        {
            pool.Save(path);
        }

        public P10Client GetInitializedMachine(string machineId)
        {
            return Find(client => client.MachineId == machineId, machineId);
        }

        public P10Client this[string machineSerial]
        {
            get { return Find(client => client.MachineSerial == machineSerial, machineSerial); }
        }

        public string GetMachineSerial(string machineName)
        {
            return Find(client => client.Name == machineName, machineName).MachineSerial;
        }

        private P10Client Find(Func<P10Client, bool> match, string machine)
        {
            return pool.Root.Elements("Machine").Select(m => new P10Client(this, m)).FirstOrDefault(match)
                ?? throw new XCLIBaseException("Unknown storage system: " + machine);
        }
    }

    /// <summary>
    /// A connection to one storage system of the pool.
    /// </summary>
    public class P10Client
    {
        internal readonly MachinePool pool;
        internal readonly XElement machine;

        internal P10Client(MachinePool pool, XElement machine)
        {
            this.pool = pool;
            this.machine = machine;
        }

        internal string Name => (string)machine.Attribute("name");
        public string MachineSerial => (string)machine.Attribute("serial");
        internal string MachineId => Convert.ToString(Int32.Parse(MachineSerial.Substring(2, 5)), 16).PadLeft(5, '0');
        public bool isCreateMirrorSnapshotsEnabled => (bool?)machine.Attribute("createMirrorSnapshots") ?? false;
        public bool isCreateHASnapshotsEnabled => (bool?)machine.Attribute("createHASnapshots") ?? false;
    }

    public class XCLIBaseException : Exception
    {
        public XCLIBaseException(string message) : base(message)
        {
        }
    }

    public class XIVVolumeException : XCLIBaseException
    {
        public XIVVolumeException(string message) : base(message)
        {
        }
    }
}

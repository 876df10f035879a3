/*
 * Wraps a storage volume for VSS. Each constructor finds the volume on a machine from the pool,
 * then decides whether mirrored or HA snapshots should be taken as well, falling back to a
 * local-only snapshot when the microcode version or the volume's role rules them out.
 * VSSSnapshotGUID must be set before any create call, because every snapshot is named "VSS-" plus
 * that GUID. Delete only accepts volumes carrying that prefix, and unmaps them from their host
 * first.
 */
using Com.IBM.XIV.Leia.Client.XCLI;
using System;

namespace xProvDotNet
{
    public class VSSXivVolume : XivVolume
    {
        public String VSSsnapshotSerial;
        public String VSSsnapshotWWN;
        public String VSSSnapshotGUID;
        /// <summary>
        /// These flags are set only by the constructors. A flag is true only when the client
        /// setting enables that kind of snapshot and the support check passes. They stay false for
        /// a volume that is itself a snapshot.
        /// </summary>
        public bool doMirroredSnapshotCreate;
        public bool doHASnapshotCreate;

        /// <summary>
        /// This prefix names new snapshots and guards Delete. Changing it makes Delete refuse
        /// snapshots that were created under the old prefix.
        /// </summary>
        public static string VSSNamePrefix = "VSS-";

        /// <summary>
        /// The serial is parsed twice, once for the machine id and once for the volume serial. This
        /// constructor never evaluates HA, so doHASnapshotCreate stays false.
        /// </summary>
        public VSSXivVolume(MachinePool machinePool, string lunSerial)
             : base(machinePool.GetInitializedMachine(ParseScsiLunSerial(lunSerial).machineId), ParseScsiLunSerial(lunSerial).xivSerial) 
        {
            if (!isSnapShot && client.isCreateMirrorSnapshotsEnabled)
            {
                doMirroredSnapshotCreate = true;
                if (!isSnapshotMirroredSupported())
                {
                    logger.Warn("Mirror Snapshot on volume:" +  Name + " is not supported, going to create local snapshot only");
                    doMirroredSnapshotCreate = false;
                }
            }
        }

        /// <summary>
        /// Looks the volume up by the WWN from the parsed serial; the third base argument selects
        /// that lookup.
        /// </summary>
        public VSSXivVolume(MachinePool machinePool, ScsiLunSerial lunSerial)
            : base(machinePool.GetInitializedMachine(lunSerial.machineId), lunSerial.wwn, true)
        {
            if (!isSnapShot && client.isCreateMirrorSnapshotsEnabled)
            {
                doMirroredSnapshotCreate = true;
                if (!isSnapshotMirroredSupported()) 
                {
                    logger.Warn("Mirror Snapshot on volume:" + Name + " is not supported, going to create local snapshot only");
                    doMirroredSnapshotCreate = false;
                }
            }
            if (!isSnapShot && HA && client.isCreateHASnapshotsEnabled)
            {
                doHASnapshotCreate = true;
                if (!isSnapshotHASupported())
                {
                    logger.Warn("HA Snapshot on volume:" + Name + " is not supported, going to create local snapshot only");
                    doHASnapshotCreate = false;
                }
            }

        }

        public VSSXivVolume(MachinePool machinePool, string machineId, string volumeName)
            : base(machinePool.GetInitializedMachine(machineId), volumeName )
        {
            // For an active OLVM volume, the client is switched to the remote machine before the
            // checks below. The mirror and HA checks therefore read that machine's settings.
            if (OLVMStatus == OLVMSTATUS.ACTIVE)
            {
                base.client=machinePool[machinePool.GetMachineSerial(GetOlvmRemoteName())];
            }
            if (!isSnapShot && client.isCreateMirrorSnapshotsEnabled)
            {
                doMirroredSnapshotCreate = true;
                if (!isSnapshotMirroredSupported())
                {
                    logger.Warn("Mirror Snapshot on volume:" + Name + " is not supported, going to create local snapshot only");
                    doMirroredSnapshotCreate = false;
                }
            }
            if (!isSnapShot && HA && client.isCreateHASnapshotsEnabled)
            {
                doHASnapshotCreate = true;
                if (!isSnapshotHASupported())
                {
                    logger.Warn("HA Snapshot on volume:" + Name + " is not supported, going to create local snapshot only");
                    doHASnapshotCreate = false;
                }
            }
        }

        /// <summary>
        /// If VSSSnapshotGUID is still null, the concatenation yields just "VSS-".
        /// </summary>
        public XivVolume SnapShot()
        {
            // Create the snapshot
            string newSnapshotName = VSSNamePrefix + VSSSnapshotGUID;
            // SnapShot() called here refers to the XivVolume base class's SnapShot()
            return base.SnapShot(newSnapshotName);
        }



        public XivVolume SnapShotByCopy()
        {
            // Create the snapshot
            string newSnapshotName = VSSNamePrefix + VSSSnapshotGUID;
            // SnapShotByCopy() called here refers to the XivVolume base class's SnapShotByCopy()
            return base.SnapShotByCopy(newSnapshotName);
        }

        public XivVolume MirrorSnapShotCreate()
        {
            // Create the snapshot
            string newSnapshotName = VSSNamePrefix + VSSSnapshotGUID;
            XivVolume snapShot;
            // A plain two-way mirror uses the ordinary mirror call. Three-way or multi-site
            // volumes go through the master variant.
            if (!isThreeWay() && !isMultiSite) 
            {
                snapShot = base.MirrorSnapShotCreate(newSnapshotName);
            }
            else
            {
                snapShot = base.MasterMirrorSnapshotCreate(newSnapshotName);
            }
            return snapShot;
        }

        public XivVolume HASnapshotCreate()
        {
            // Create the snapshot
            string newSnapshotName = VSSNamePrefix + VSSSnapshotGUID;
            XivVolume snapShot;
            // Multi-site volumes use the master HA call; others use the direct one.
            if (!isMultiSite)
            {
                snapShot = base.HASnapshotCreate(newSnapshotName);
            }
            else
            {
                snapShot = base.MasterHASnapshotCreate(newSnapshotName);
            }
            return snapShot;
        }

        public void Delete()
        {
            // Refuses any volume not created by this provider, judged only by its name prefix.
            if (!Name.StartsWith(VSSNamePrefix))
            {
                throw new XCLIBaseException("Attempting to delete a non-vss volume:" + Name + " Aborting");
            }
            try
            {
                string xivHost = XivHost;
                // An empty XivHost is treated as unmapped, so no unmap is tried. An unmap failure
                // is logged and rethrown, and base.Delete is then never reached.
                if (xivHost != "")
                {
                    logger.Debug("Unmapping the Snapshot from host " + xivHost + " before deleting it");
                    UnmapFromCurrentHost();
                }
            }
            catch (XIVVolumeException e)
            {
                string message = "Unable to unmap a VSS snapshot from current host: " + e.ToString();
                logger.Fatal(message);
                throw new XIVVolumeException(message);
            }
            base.Delete();
        }

        private bool isSnapshotMirroredSupported()
        {
            // Mirror snapshots need version 10.2.2 or later. After that, a three-way volume
            // qualifies whatever its role; any other volume must be the mirror master.
            if (machineVersion < "10.2.2")
            {
                logger.Warn("Mirror Snapshot for volume:" + Name + " is not supported on this microcode version");
                return false;
            }
            if (isThreeWay())
            {
                return true;
            }
            if (isMirrorMaster())
            {
                return true;
            }
            logger.Warn("Mirror Snapshot for volume:" + name + " is not supported. Volume is not active mirror master");
            return false;
        }

        private bool isSnapshotHASupported()
        {
            // HA snapshots need version 12.2 or later, and the volume must be the HA master.
            if (machineVersion < "12.2")
            {
                logger.Warn("HA Snapshot for volume:" + Name + " is not supported on this microcode version");
                return false;
            }
            if (isHAMaster())
            {
                return true;
            }
            logger.Warn("HA Snapshot for volume:" + name + " is not supported. Volume is not active HA master");
            return false;
        }

        // returns the volume lunserial 
        public string getOlvmSourceVolumeLunserial(MachinePool machinePool, string tgtMachineID) 
        {
            // The lookup uses the master OLVM remote name, so the serial built below describes the
            // master volume, not this one.
            P10Client pclient = machinePool[machinePool.GetMachineSerial(GetMasterOlvmRemoteName())];
            // get master machine id 
            string xivMachineID = Convert.ToString(Int32.Parse(pclient.MachineSerial.Substring(2, 5)), 16);
            XivVolume masterVol = new XivVolume(pclient, MasterVolume);
            return pclient.MachineSerial.Substring(0, 2) + xivMachineID.PadLeft(5, '0') +
                    masterVol.WWN.Substring(masterVol.WWN.Length - 4, 4);
        }
    }
}

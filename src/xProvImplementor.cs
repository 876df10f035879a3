/*
 * Keeps the state of one provider session and does the work behind both COM interfaces. Init loads
 * the machine pool, and prepare calls add volumes to the snapshot set. CommitSnapshots creates a
 * snapshot for each entry that has none yet, and the getters then read the serial and WWN stored
 * on the source entry. Mapping works on the queued batch together with the committed snapshots of
 * the set. Calls that return bool run through Run and report failure as false, while the getters
 * throw and the void calls have no Run of their own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Com.IBM.XIV.Leia.Client.XCLI;
using log4net;

namespace xProvDotNet
{
    // The "pure NET" implementor behind xProvider and xProviderV223: all provider logic lives here.
    // State of one session: the machine pool, the snapshot set (source LUN serial -> its volume) and
    // the batch of snapshot serials queued for mapping.
    public class xProvImplementor
    {
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Null until Init. VolumeOf dereferences it, so map, unmap and restore need Init first.
        /// </summary>
        private MachinePool machinePool;
        private readonly Dictionary<string, VSSXivVolume> snapshotSet = new Dictionary<string, VSSXivVolume>();
        private readonly List<string> mapBatch = new List<string>();

        public bool Init()
        {
            // Each Init loads the pool again but keeps the snapshot set and the batch. A pool that
            // cannot be loaded ends in Run's general catch and gives false, as a test expects.
            return Run(() => machinePool = new MachinePool());
        }

        public bool BeginPrepareSnapshot(string lunSerial)
        {
            // Unlike the V2 overload, this one neither parses the serial nor redirects an active
            // OLVM volume, and it makes up its own GUID.
            return Run(() => AddToSet(lunSerial, new VSSXivVolume(machinePool, lunSerial), Guid.NewGuid().ToString()));
        }

        public bool BeginPrepareSnapshot(string lunSerial, string lunVSSGuid)
        {
            return Run(() =>
            {
                ScsiLunSerial scsiLunSerial = XivVolume.ParseScsiLunSerial(lunSerial);
                VSSXivVolume volume = new VSSXivVolume(machinePool, scsiLunSerial);
                // An active OLVM volume is snapshotted on its remote system.
                if (volume.OLVMStatus == OLVMSTATUS.ACTIVE)
                {
                    // The set stays keyed by the caller's serial, so the getters for the local LUN
                    // answer with the remote snapshot.
                    volume = new VSSXivVolume(machinePool, scsiLunSerial.machineId, volume.Name);
                    logger.Info("OLVM volume " + lunSerial + ": snapshotting source volume " +
                        volume.getOlvmSourceVolumeLunserial(machinePool, scsiLunSerial.machineId) + " on " + volume.client.MachineSerial);
                }
                AddToSet(lunSerial, volume, lunVSSGuid);
            });
        }

        public bool PrepareSnapshotOfSnapshot(string lunSerial)
        {
            return Run(() =>
            {
                VSSXivVolume volume = new VSSXivVolume(machinePool, lunSerial);
                if (!volume.isSnapShot)
                {
                    throw new XProvBaseException("Volume " + volume.Name + " is not a snapshot");
                }
                AddToSet(lunSerial, volume, Guid.NewGuid().ToString());
            });
        }

        private void AddToSet(string lunSerial, VSSXivVolume volume, string vssGuid)
        {
            volume.VSSSnapshotGUID = vssGuid;
            // Indexer assignment: preparing the same LUN serial again replaces its entry instead
            // of adding a second one. The old entry leaves the set, together with any snapshot
            // serial it held.
            snapshotSet[lunSerial] = volume;
            logger.Info("Volume " + volume.Name + " (LUN " + lunSerial + ") added to the snapshot set");
        }

        public bool EndPrepareSnapshot()
        {
            return Run(() =>
            {
                if (snapshotSet.Count == 0)
                {
                    throw new XProvBaseException("No LUN was prepared for a snapshot");
                }
            });
        }

        public bool CommitSnapshots()
        {
            return Run(() =>
            {
                // Only entries without a snapshot serial are committed, so calling this again
                // after a partial failure handles the rest without duplicating earlier snapshots.
                // The first matching case wins: a snapshot is copied, the HA flag beats the mirror
                // flag, and a plain snapshot is the fallback.
                foreach (VSSXivVolume volume in snapshotSet.Values.Where(v => v.VSSsnapshotSerial == null))
                {
                    XivVolume snapshot = volume.isSnapShot ? volume.SnapShotByCopy()
                        : volume.doHASnapshotCreate ? volume.HASnapshotCreate()
                        : volume.doMirroredSnapshotCreate ? volume.MirrorSnapShotCreate()
                        : volume.SnapShot();
                    // A throw before this point leaves this entry and the later ones without a
                    // serial, and PostFinalCommitSnapshots then drops them.
                    volume.VSSsnapshotSerial = snapshot.LunSerial;
                    volume.VSSsnapshotWWN = snapshot.WWN;
                }
            });
        }

        public void PostFinalCommitSnapshots()
        {
            // ToList copies the entries so that removing from the dictionary inside the loop does
            // not break the enumeration.
            foreach (KeyValuePair<string, VSSXivVolume> entry in snapshotSet.ToList())
            {
                if (entry.Value.VSSsnapshotSerial == null)
                {
                    logger.Warn("LUN " + entry.Key + " got no snapshot; dropped from the snapshot set");
                    snapshotSet.Remove(entry.Key);
                }
                else
                {
                    logger.Info("LUN " + entry.Key + " (" + entry.Value.Name + "): snapshot " + entry.Value.VSSsnapshotSerial);
                }
            }
        }

        public string GetSnapshotSerial(string volSerial)
        {
            return SnapshotOf(volSerial).VSSsnapshotSerial;
        }

        public string GetSnapshotWWN(string volSerial)
        {
            return SnapshotOf(volSerial).VSSsnapshotWWN;
        }

        public string GetSnapshotMachineID(string volSerial)
        {
            // The machine id comes from the snapshot's serial, not the source LUN's, so for an
            // OLVM volume it names the remote system.
            return XivVolume.ParseScsiLunSerial(SnapshotOf(volSerial).VSSsnapshotSerial).machineId;
        }

        private VSSXivVolume SnapshotOf(string volSerial)
        {
            // Missing and uncommitted LUNs both throw, including after DeleteAbortedSnapshots has
            // cleared the set.
            if (!snapshotSet.TryGetValue(volSerial, out VSSXivVolume volume) || volume.VSSsnapshotSerial == null)
            {
                throw new XProvBaseException("LUN " + volSerial + " has no snapshot");
            }
            return volume;
        }

        public void PreMapSnapShots()
        {
            // The batch is emptied only here. MapSnapShot leaves it as it is, so mapping twice
            // without this processes the old serials again.
            mapBatch.Clear();
        }

        public void AddSnapshotIntoBatch(string snapshotserial)
        {
            mapBatch.Add(snapshotserial);
        }

        public bool MapSnapShot()
        {
            return Run(() =>
            {
                // Union also removes duplicates, so a serial that is both queued and committed in
                // this session is handled once. With an empty batch, the set's committed snapshots
                // are still mapped. A snapshot whose host already equals this machine's name is
                // left alone, and any other is mapped to it.
                foreach (string serial in mapBatch.Union(snapshotSet.Values.Select(v => v.VSSsnapshotSerial).Where(s => s != null)))
                {
                    XivVolume snapshot = VolumeOf(serial);
                    if (snapshot.XivHost != Environment.MachineName)
                    {
                        snapshot.MapToHost(Environment.MachineName);
                        logger.Info("Snapshot " + serial + " mapped to host " + Environment.MachineName);
                    }
                }
            });
        }

        public bool UnMapSnapShot(string snapshotSerial)
        {
            // VolumeOf reads the serial directly, so unmap and restore work in a fresh session
            // without the snapshot set.
            return Run(() => VolumeOf(snapshotSerial).UnmapFromCurrentHost());
        }

        public bool DeleteSnapshot(string snapshotserial)
        {
            return Run(() => new VSSXivVolume(machinePool, snapshotserial).Delete());
        }

        public void DeleteAbortedSnapshots()
        {
            // The bool from each DeleteSnapshot is not checked, so a failed delete is only logged.
            // The set is cleared anyway, and the batch is not touched.
            foreach (VSSXivVolume volume in snapshotSet.Values.Where(v => v.VSSsnapshotSerial != null))
            {
                DeleteSnapshot(volume.VSSsnapshotSerial);
            }
            snapshotSet.Clear();
        }

        public bool RestoreSnapShot(string snapshotSerial)
        {
            return Run(() => VolumeOf(snapshotSerial).Restore());
        }

        public bool RestoreSnapShotToTarget(string snapshotSerial, string targetVolumeSerial)
        {
            // Both serials go through VolumeOf, so the target's machine id must also name a system
            // in the pool.
            return Run(() => VolumeOf(snapshotSerial).Restore(VolumeOf(targetVolumeSerial)));
        }

        private XivVolume VolumeOf(string lunSerial)
        {
            ScsiLunSerial scsiLunSerial = XivVolume.ParseScsiLunSerial(lunSerial);
            // The machine id picks the system, and the volume-serial part identifies the volume on
            // it.
            return new XivVolume(machinePool.GetInitializedMachine(scsiLunSerial.machineId), scsiLunSerial.xivSerial);
        }

        // Runs one provider call: a failure is logged and turns into false.
        private bool Run(Action call)
        {
            try
            {
                call();
                return true;
            }
            catch (XProvBaseException e)
            {
                logger.Error(e.Message);
            }
            catch (XCLIBaseException e)
            {
                logger.Error(e.Message);
            }
            catch (Exception e)
            {
                logger.Error(Utils.GenerateUnhandledExceptionErrorMessage(e));
            }
            return false;
        }
    }
}

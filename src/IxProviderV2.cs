/*
 * COM contract of the second-generation provider. It adds an end-of-prepare check, a VSS GUID per
 * LUN, snapshot-of-snapshot, restore to another volume, WWN and machine-id lookups, and batched
 * mapping. As with IxProvider, the declaration order is the vtable order the native caller sees.
 */
using System.Runtime.InteropServices;

namespace xProvDotNet
{
    // COM interface through which the native provider calls xProviderV223.
    [Guid("8B17EE78-D39D-4BBC-A174-C9B64E50536C")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface IxProviderV2
    {
        bool Init();
        void PostFinalCommitSnapshots();
        void PreMapSnapShots();
        bool EndPrepareSnapshot();
        bool BeginPrepareSnapshot(string lunSerial, string lunVSSGuid);
        void DeleteAbortedSnapshots();
        bool CommitSnapshots();
        bool DeleteSnapshot(string snapshotserial);
        bool MapSnapShot();
        /// <summary>
        /// Queues one serial for the argumentless MapSnapShot.
        /// </summary>
        void AddSnapshotIntoBatch(string snapshotserial);
        bool UnMapSnapShot(string snapshotSerial);
        bool RestoreSnapShotToTarget(string snapshotSerial, string targetVolumeSerial);
        bool RestoreSnapShot(string snapshotSerial);
        string GetSnapshotMachineID(string volSerial);
        string GetSnapshotSerial(string volSerial);
        string GetSnapshotWWN(string volSerial);
        bool PrepareSnapshotOfSnapshot(string lunSerial);
    }
}

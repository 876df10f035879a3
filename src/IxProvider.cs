/*
 * COM contract of the first-generation provider: LUNs are prepared one by one, committed, and each
 * snapshot is mapped by its own serial. With InterfaceIsIUnknown the member order is the vtable
 * order, so members must not be reordered or inserted.
 */
using System.Runtime.InteropServices;

namespace xProvDotNet
{
    // COM interface through which the native provider calls xProvider.
    [Guid("7D1EFCB7-F100-4195-9525-FE6CD3765564")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface IxProvider
    {
        bool Init();
        void PostFinalCommitSnapshots();
        void PreMapSnapShots();
        bool BeginPrepareSnapshot(string lunSerial);
        void DeleteAbortedSnapshots();
        bool CommitSnapshots();
        bool DeleteSnapshot(string snapshotserial);
        bool MapSnapShot(string snapshotserial);
        bool UnMapSnapShot(string snapshotSerial);
        bool RestoreSnapShot(string snapshotSerial);
        string GetSnapshotSerial(string volSerial);
    }
}

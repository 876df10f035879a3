using System;
using System.Runtime.InteropServices;
using Com.IBM.XIV.Leia.Client.XCLI;
using log4net;

namespace xProvDotNet
{
    // Dedicated class for interface capability, which is a "bare"
    // interface provider with no "higher level" functionallity.
    // It makes sure that all COM toggling and c# dependant functionallity resides here.
    // all the rest resides inside the xProvImplementor class, which is a "pure NET" class.
    //
    // We need the impREF in the class, for holding the state of things we allow for state functionallity. this can be done in another way, but this is quite efficient way to control the state.

    [Guid("A1F3A9B8-A145-410a-8AC5-1D98EBA61BD9")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class xProviderV223 : IxProviderV2
    {
        /// <summary>
        /// Created only by Init; every other entry point dereferences it, so Init must be called
        /// before any other method.
        /// </summary>
        private xProvImplementor imProv;


        /// <summary>
        /// Each Init builds a fresh implementor, so state from an earlier session on this object is
        /// lost.
        /// </summary>
        bool IxProviderV2.Init()
        {
            imProv = new xProvImplementor(); // create the pure implementor 
           return imProv.Init(); // call init function on pure implemetor
        }

       void IxProviderV2.PostFinalCommitSnapshots()
        {
            imProv.PostFinalCommitSnapshots(); // call post final cimmit on pure implemetor
        }

        void IxProviderV2.PreMapSnapShots()
        {
            imProv.PreMapSnapShots();  // call pre map snapshots on pure implemetor
        }

        /// <summary>
        /// Closes the prepare phase opened by BeginPrepareSnapshot; it is expected to follow one or
        /// more begin calls.
        /// </summary>
        bool IxProviderV2.EndPrepareSnapshot()
        {
             return imProv.EndPrepareSnapshot();
       }

        /// <summary>
        /// The VSS GUID supplied here is what later snapshot names are built from, so it must
        /// arrive before the snapshot is created.
        /// </summary>
        bool IxProviderV2.BeginPrepareSnapshot(string lunSerial, string lunVSSGuid)
        {
            return imProv.BeginPrepareSnapshot(lunSerial, lunVSSGuid);
        }

        void IxProviderV2.DeleteAbortedSnapshots()
        {
            imProv.DeleteAbortedSnapshots();  // call delete aborted snapshots on pure implementor
        }

        bool IxProviderV2.CommitSnapshots()
        {
            return imProv.CommitSnapshots(); // call commit snapshots on pure implemetor
        }

        bool IxProviderV2.DeleteSnapshot(string snapshotserial)
        {
            return imProv.DeleteSnapshot(snapshotserial);  // call  delete snapshot serial on pure implemetor
        }

        bool IxProviderV2.MapSnapShot()
        {
            return imProv.MapSnapShot();  // call map snapshot on pure implemetor
        }

        /// <summary>
        /// Snapshots are queued here and then handled together by MapSnapShot, which takes no
        /// serial of its own.
        /// </summary>
        void IxProviderV2.AddSnapshotIntoBatch(string snapshotserial)
        {
            imProv.AddSnapshotIntoBatch(snapshotserial);  // call add snapshot to batch on pure implemetor
        }

        bool IxProviderV2.UnMapSnapShot(string snapshotSerial)
        {
            return imProv.UnMapSnapShot(snapshotSerial);  // call UnMap snapshot on pure implemetor
        }

        /// <summary>
        /// Restores into the named target volume rather than back onto the snapshot's source, which
        /// RestoreSnapShot does.
        /// </summary>
        bool IxProviderV2.RestoreSnapShotToTarget(string snapshotSerial, string targetVolumeSerial)
        {
            return imProv.RestoreSnapShotToTarget(snapshotSerial, targetVolumeSerial);
        }

        bool IxProviderV2.RestoreSnapShot(string snapshotSerial)
        {
            return imProv.RestoreSnapShot(snapshotSerial);
        }

        /// <summary>
        /// These lookups return identifiers of the snapshot made for the given source volume, so
        /// they only have meaning after that snapshot exists.
        /// </summary>
        string IxProviderV2.GetSnapshotMachineID(string volSerial)
        {
            return imProv.GetSnapshotMachineID(volSerial);  
        }

        string IxProviderV2.GetSnapshotSerial(string volSerial)
        {
            return imProv.GetSnapshotSerial(volSerial);  // call  GetSnapshotSerial on pure implemetor
        }

        string IxProviderV2.GetSnapshotWWN(string volSerial)
        {
            return imProv.GetSnapshotWWN(volSerial);  // call  GetSnapshotWWN on pure implemetor
        }

        bool IxProviderV2.PrepareSnapshotOfSnapshot(string lunSerial)
        {
            return imProv.PrepareSnapshotOfSnapshot(lunSerial);
        }
    }
}

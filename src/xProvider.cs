using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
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

    [Guid("A378B660-52C8-42c0-B504-F20169481283")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class xProvider : IxProvider
    {
        /// <summary>
        /// Created only by Init; every other entry point dereferences it, so Init must be called
        /// first on each instance.
        /// </summary>
        private xProvImplementor imProv;


        /// <summary>
        /// Each Init replaces the implementor, discarding any state from an earlier session on this
        /// object.
        /// </summary>
        bool IxProvider.Init()
        {
            imProv = new xProvImplementor(); // create the pure implementor 
           return imProv.Init(); // call init function on pure implemetor
        }

        void IxProvider.PostFinalCommitSnapshots()
        {
            imProv.PostFinalCommitSnapshots(); // call post final cimmit on pure implemetor
        }

        void IxProvider.PreMapSnapShots()
        {
            imProv.PreMapSnapShots();  // call pre map snapshots on pure implemetor
        }

        /// <summary>
        /// Thin COM entry points: each call forwards straight to the implementor, keeping COM
        /// concerns in this class and logic in xProvImplementor.
        /// </summary>
        bool IxProvider.BeginPrepareSnapshot(string lunSerial)
        {
            return imProv.BeginPrepareSnapshot(lunSerial);
        }

        void IxProvider.DeleteAbortedSnapshots()
        {
            imProv.DeleteAbortedSnapshots();  // call delete aborted snapshots on pure implementor
        }

        bool IxProvider.CommitSnapshots()
        {
            return imProv.CommitSnapshots(); // call commit snapshots on pure implemetor
        }

        bool IxProvider.DeleteSnapshot(string snapshotserial)
        {
            return imProv.DeleteSnapshot(snapshotserial);  // call  delete snapshot serial on pure implemetor
        }

        /// <summary>
        /// The serial passed in is not forwarded; the implementor maps whatever it already holds
        /// from the prepare and commit steps.
        /// </summary>
        bool IxProvider.MapSnapShot(string snapshotserial)
        {
            return imProv.MapSnapShot();  // call map snapshot on pure implemetor
        }

        bool IxProvider.UnMapSnapShot(string snapshotSerial)
        {
            return imProv.UnMapSnapShot(snapshotSerial);  // call UnMap snapshot on pure implemetor
        }

        bool IxProvider.RestoreSnapShot(string snapshotSerial)
        {
            return imProv.RestoreSnapShot(snapshotSerial); 
        }

        string IxProvider.GetSnapshotSerial(string volSerial)
        {
            return imProv.GetSnapshotSerial(volSerial);  // call  GetSnapshotSerial on pure implemetor
        }

    }
}

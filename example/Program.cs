// The start: does the part of the native VSS provider that loads xProvDotNet through COM, on the
// storage systems of the pool file named by XIV_MACHINE_POOL. Usage: example VERB SERIAL...
//   create LUN... | create-v1 LUN... | copy SNAP... | abort LUN... | map SNAP... | unmap SNAP... |
//   delete SNAP... | restore SNAP [TARGET]
using System;
using System.Linq;
using System.Reflection;
using log4net;
using log4net.Config;
using xProvDotNet;

// Runs one provider sequence, chosen by the first argument, on the serials that follow. It prints
// each call's result and exits with 0 when every recorded call returned true, 1 when one returned
// false or anything threw, and 2 for an unknown verb. The create-v1 verb drives IxProvider through
// xProvider. All other verbs share one IxProviderV2 session from xProviderV223, which is
// initialized before the verb is checked. Only calls wrapped in Call are recorded, so an unwrapped
// call such as PostFinalCommitSnapshots can only fail by throwing.
BasicConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()));
string verb = args.FirstOrDefault();
string[] serials = args.Skip(1).ToArray();
bool ok = true;
bool Call(string call, bool result)
{
    Console.WriteLine(call + ": " + result);
    ok &= result;
    return result;
}

try
{
    // The V1 order is: prepare each LUN, commit, post-final commit, start mapping, then map each
    // snapshot by the serial its LUN got. V1 has no end-of-prepare step.
    if (verb == "create-v1")
    {
        IxProvider provider = new xProvider();
        Call("Init", provider.Init());
        foreach (string lun in serials)
        {
            Call("BeginPrepareSnapshot " + lun, provider.BeginPrepareSnapshot(lun));
        }
        Call("CommitSnapshots", provider.CommitSnapshots());
        provider.PostFinalCommitSnapshots();
        provider.PreMapSnapShots();
        foreach (string lun in serials)
        {
            string snapshot = provider.GetSnapshotSerial(lun);
            Console.WriteLine(lun + " -> snapshot " + snapshot);
            Call("MapSnapShot " + snapshot, provider.MapSnapShot(snapshot));
        }
        return ok ? 0 : 1;
    }

    IxProviderV2 providerV2 = new xProviderV223();
    Call("Init", providerV2.Init());
    switch (verb)
    {
        case "create":
        case "copy":
        case "abort":
            foreach (string lun in serials)
            {
                // Each create or abort LUN gets a fresh random VSS GUID, while copy takes the
                // serials of existing snapshots.
                Call("Prepare " + lun, verb == "copy" ? providerV2.PrepareSnapshotOfSnapshot(lun)
                    : providerV2.BeginPrepareSnapshot(lun, Guid.NewGuid().ToString()));
            }
            Call("EndPrepareSnapshot", providerV2.EndPrepareSnapshot());
            Call("CommitSnapshots", providerV2.CommitSnapshots());
            // Abort commits the snapshots and then deletes the committed ones instead of finishing
            // the set.
            if (verb == "abort")
            {
                providerV2.DeleteAbortedSnapshots();
                Console.WriteLine("DeleteAbortedSnapshots: done");
                break;
            }
            providerV2.PostFinalCommitSnapshots();
            foreach (string lun in serials)
            {
                Console.WriteLine(lun + " -> snapshot " + providerV2.GetSnapshotSerial(lun) + " WWN " +
                    providerV2.GetSnapshotWWN(lun) + " machine " + providerV2.GetSnapshotMachineID(lun));
            }
            break;
        case "map":
            providerV2.PreMapSnapShots();
            foreach (string snapshot in serials)
            {
                providerV2.AddSnapshotIntoBatch(snapshot);
            }
            Call("MapSnapShot", providerV2.MapSnapShot());
            break;
        case "unmap":
        case "delete":
            foreach (string snapshot in serials)
            {
                Call(verb + " " + snapshot, verb == "unmap" ? providerV2.UnMapSnapShot(snapshot) : providerV2.DeleteSnapshot(snapshot));
            }
            break;
        case "restore":
            // One serial restores the snapshot onto its own source, and two restore it onto the
            // second serial. Further serials are ignored. With none, serials[0] throws, and the
            // catch turns that into exit code 1.
            Call("restore " + string.Join(" to ", serials), serials.Length > 1
                ? providerV2.RestoreSnapShotToTarget(serials[0], serials[1]) : providerV2.RestoreSnapShot(serials[0]));
            break;
        default:
            Console.WriteLine("usage: example create|create-v1|copy|abort|map|unmap|delete|restore SERIAL...");
            return 2;
    }
}
catch (Exception e)
{
    Console.WriteLine("failed: " + e.Message);
    return 1;
}
return ok ? 0 : 1;

/*
 * Replays install trace records in timestamp order into a new InstallWriteLedger, tracking which
 * processes descend from a Root process and which process owns each thread. Open, Name and Close
 * records go straight to the ledger. Write and Mutation records are first attributed to a process
 * and flagged as inherited or not.
 */
namespace PellaNia.Service.StrictInstall;

static class InstallTraceReplay
{
    internal static InstallWriteLedger Replay(IEnumerable<InstallTraceRecord> records)
    {
        var ledger = new InstallWriteLedger();
        // Holds the process IDs in the Root's tree. A child joins only if its parent is in the set
        // when its ProcessStart is replayed, so a start after the parent's ProcessStop is not
        // inherited.
        var inherited = new HashSet<int>();
        var threads = new Dictionary<int, int>();
        // OrderBy is stable, so records with equal timestamps keep their input order.
        foreach (var record in records.OrderBy(record => record.Timestamp))
        {
            switch (record.Kind)
            {
                case InstallTraceKind.Root:
                    inherited.Add(record.ProcessId);
                    break;
                case InstallTraceKind.ProcessStart:
                    if (inherited.Contains(record.ParentId))
                        inherited.Add(record.ProcessId);
                    break;
                case InstallTraceKind.ProcessStop:
                    inherited.Remove(record.ProcessId);
                    break;
                case InstallTraceKind.ThreadStart:
                    threads[record.ThreadId] = record.ProcessId;
                    break;
                case InstallTraceKind.ThreadStop:
                    threads.Remove(record.ThreadId);
                    break;
                case InstallTraceKind.Open:
                    ledger.Open(record.FileObject, record.Path);
                    break;
                case InstallTraceKind.Name:
                    ledger.Name(record.FileKey, record.Path);
                    break;
                case InstallTraceKind.Close:
                    ledger.Close(record.FileObject, record.Path);
                    break;
                case InstallTraceKind.Write:
                case InstallTraceKind.Mutation:
                    var setInformation = record.Kind == InstallTraceKind.Mutation &&
                        record.ProcessId == 4 && record.ParentId is 19 or 20;
                    // The continue moves on to the next record, so these Mutation records never
                    // reach the ledger.
                    if (setInformation) continue;
                    // A thread registered by ThreadStart maps to its process; otherwise the
                    // record's own ProcessId is used. Example: Root 100, then ProcessStart 200
                    // with parent 100, then ThreadStart 7 in 200; a Write on thread 7 now counts
                    // as inherited.
                    var process = threads.GetValueOrDefault(
                        record.ThreadId,
                        record.ProcessId);
                    ledger.Write(
                        record.FileObject,
                        record.FileKey,
                        null,
                        inherited.Contains(process),
                        record.Kind == InstallTraceKind.Write,
                        record.Offset,
                        record.Size);
                    break;
            }
        }
        return ledger;
    }
}

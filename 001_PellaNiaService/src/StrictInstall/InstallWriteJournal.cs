/*
 * Records kernel process, thread and file I/O events from a uniquely named real-time ETW session
 * into an in-memory list, then replays them into an InstallWriteLedger that picks the written .exe
 * and .com files. The journal owns the session and a long-running reader task whose handlers call
 * Add under _gate, while callers take snapshots under the same lock. AddRoot marks a root process,
 * Drain flushes, and Finish stops the session, rejects incomplete capture and stores the ledger.
 * RequireCoverage can only pass after Finish has stored that ledger. The ledger tracks file
 * objects, key-to-name mappings and written byte ranges.
 */
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;
using Microsoft.Diagnostics.Tracing.Session;
using System.Diagnostics;
using System.Security.Principal;

namespace PellaNia.Service.StrictInstall;

/// <summary>ETW 实际来源账本。</summary>
internal sealed class InstallWriteJournal : IDisposable
{
    /// <summary>
    /// Guards _records and _overflow, which the reader thread and callers share.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<InstallTraceRecord> _records = new();
    private readonly TraceEventSession _session;
    private readonly Task _reader;
    /// <summary>
    /// _stopped makes Stop run once; _overflow is set once the record cap is hit, and Finish then
    /// refuses.
    /// </summary>
    private bool _stopped, _overflow;
    /// <summary>
    /// Set by the reader task if Process throws; Finish checks it.
    /// </summary>
    private Exception? _failure;
    /// <summary>
    /// Null until Finish succeeds, so RequireCoverage fails before then.
    /// </summary>
    private InstallWriteLedger? _finished;
    internal InstallWriteJournal()
    {
        // The GUID suffix keeps the name unique; the fixed prefix is what CleanupOrphans matches.
        _session = new TraceEventSession("PellaNia-Install-" + Guid.NewGuid().ToString("N"), TraceEventSessionOptions.Create);
        try
        {
            _session.BufferSizeMB = 64;
            // The second argument selects no stack capture.
            _session.EnableKernelProvider(
                KernelTraceEventParser.Keywords.Process | KernelTraceEventParser.Keywords.Thread | KernelTraceEventParser.Keywords.DiskFileIO | KernelTraceEventParser.Keywords.FileIO | KernelTraceEventParser.Keywords.FileIOInit,
                KernelTraceEventParser.Keywords.None);
            KernelTraceEventParser kernel = _session.Source.Kernel;
            // Each handler maps an event to a record, leaving unused fields zero or null with
            // offset -1 and size 0.
            kernel.ProcessStart += d => Add(new InstallTraceRecord(d.TimeStampQPC, InstallTraceKind.ProcessStart, d.ProcessID, d.ParentID, 0, 0, 0, null, -1, 0));
            kernel.ProcessStop += d => Add(new InstallTraceRecord(d.TimeStampQPC, InstallTraceKind.ProcessStop, d.ProcessID, 0, 0, 0, 0, null, -1, 0));
            kernel.ThreadStart += d => Add(new InstallTraceRecord(d.TimeStampQPC, InstallTraceKind.ThreadStart, d.ProcessID, 0, d.ThreadID, 0, 0, null, -1, 0));
            kernel.ThreadDCStart += d => Add(new InstallTraceRecord(d.TimeStampQPC, InstallTraceKind.ThreadStart, d.ProcessID, 0, d.ThreadID, 0, 0, null, -1, 0));
            kernel.ThreadStop += d => Add(new InstallTraceRecord(d.TimeStampQPC, InstallTraceKind.ThreadStop, d.ProcessID, 0, d.ThreadID, 0, 0, null, -1, 0));
            // These three events all map a FileKey to a name.
            kernel.FileIOName += d => Add(new InstallTraceRecord(d.TimeStampQPC, InstallTraceKind.Name, 0, 0, 0, 0, d.FileKey, d.FileName, -1, 0));
            kernel.FileIOFileCreate += d => Add(new InstallTraceRecord(d.TimeStampQPC, InstallTraceKind.Name, 0, 0, 0, 0, d.FileKey, d.FileName, -1, 0));
            kernel.FileIOFileRundown += d => Add(new InstallTraceRecord(d.TimeStampQPC, InstallTraceKind.Name, 0, 0, 0, 0, d.FileKey, d.FileName, -1, 0));
            // Open ties a FileObject to a path.
            kernel.FileIOCreate += d => Add(new InstallTraceRecord(d.TimeStampQPC, InstallTraceKind.Open, 0, 0, 0, d.FileObject, 0, d.FileName, -1, 0));
            kernel.FileIOWrite += d => Add(new InstallTraceRecord(d.TimeStampQPC, InstallTraceKind.Write, d.ProcessID, 0, d.ThreadID, d.FileObject, d.FileKey, null, d.Offset, d.IoSize));
            // Only a fixed set of info classes counts as Mutation; the InfoClass goes in the slot
            // ProcessStart uses for the parent ID.
            kernel.FileIOSetInfo += d => { if (d.InfoClass is 10 or 11 or 13 or 19 or 20 or 64 or 65 or 72) Add(new InstallTraceRecord(d.TimeStampQPC, InstallTraceKind.Mutation, d.ProcessID, d.InfoClass, d.ThreadID, d.FileObject, d.FileKey, null, -1, 0)); };
            kernel.FileIORename += d => Add(new InstallTraceRecord(d.TimeStampQPC, InstallTraceKind.Mutation, d.ProcessID, d.InfoClass, d.ThreadID, d.FileObject, d.FileKey, null, -1, 0));
            kernel.FileIODelete += d => Add(new InstallTraceRecord(d.TimeStampQPC, InstallTraceKind.Mutation, d.ProcessID, d.InfoClass, d.ThreadID, d.FileObject, d.FileKey, null, -1, 0));
            kernel.FileIOCleanup += d => Add(new InstallTraceRecord(d.TimeStampQPC, InstallTraceKind.Close, 0, 0, 0, d.FileObject, 0, null, -1, 0));
            // LongRunning gives Process, which blocks until the session stops, its own thread;
            // exceptions are kept in _failure instead of being lost.
            _reader = Task.Factory.StartNew(
                () => { try { _session.Source.Process(); } catch (Exception ex) { _failure = ex; } },
                CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }
        catch { _session.Dispose(); throw; }
    }
    /// <summary>
    /// Past 1,000,000 records new ones are dropped and _overflow is set, so Finish throws rather
    /// than decide on partial data.
    /// </summary>
    private void Add(InstallTraceRecord record) { lock (_gate) { if (_records.Count >= 1_000_000) _overflow = true; else _records.Add(record); } }
    /// <summary>
    /// Stopwatch.GetTimestamp reads the same QPC clock as TimeStampQPC, so root records order with
    /// the trace.
    /// </summary>
    internal void AddRoot(int pid) => Add(new InstallTraceRecord(Stopwatch.GetTimestamp(), InstallTraceKind.Root, pid, 0, 0, 0, 0, null, -1, 0));
    /// <summary>
    /// Stops sessions with this prefix left by earlier runs, and only for the SYSTEM account.
    /// </summary>
    internal static void CleanupOrphans()
    {
        using WindowsIdentity current = WindowsIdentity.GetCurrent();
        if (!current.IsSystem) throw new UnauthorizedAccessException("来源记录恢复只能由系统服务执行。");
        foreach (string name in TraceEventSession.GetActiveSessionNames().Where(n => n.StartsWith("PellaNia-Install-", StringComparison.Ordinal)))
            using (var old = new TraceEventSession(name, TraceEventSessionOptions.Attach))
                old.Stop(true);
    }
    /// <summary>
    /// Flush plus a 200 ms pause gives the reader time to deliver buffered events, without
    /// guaranteeing it.
    /// </summary>
    internal void Drain() { _session.Flush(); Thread.Sleep(200); }
    /// <summary>进程仍运行时的读锁快照；不用于持久放行。</summary>
    internal string[] CandidatePaths() { lock (_gate) return InstallTraceReplay.Replay(_records).Programs(false); }
    /// <summary>
    /// Any reader failure, record overflow or lost event aborts, so approval is never decided on
    /// partial data.
    /// </summary>
    internal string[] Finish()
    {
        Stop();
        if (_failure is not null || _overflow || _session.Source.EventsLost != 0)
            throw new InvalidDataException("安装来源事件有缺失或超过记录范围，本次未自动放行。请家属检查后重新申请。");
        lock (_gate) return (_finished = InstallTraceReplay.Replay(_records)).Programs(true);
    }
    internal void RequireCoverage(string path, long length)
    {
        // A null ledger or incomplete coverage both throw.
        if (_finished?.Covers(path, length) != true) throw new InvalidDataException("无法证明程序全部内容由本次安装写入，未自动放行：" + path);
    }
    /// <summary>受控自检取得证据；不做任何审批，也不修改账本。</summary>
    internal object InspectQaFile(string pathPart, int rootPid)
    {
        lock (_gate)
        {
            var objects = _records.Where(r => r.Path?.Contains(pathPart, StringComparison.OrdinalIgnoreCase) == true)
                .Select(r => r.FileObject).Where(v => v != 0).ToHashSet();
            var keys = _records.Where(r => objects.Contains(r.FileObject)).Select(r => r.FileKey).Where(v => v != 0).ToHashSet();
            return _records.Where(r => objects.Contains(r.FileObject) || keys.Contains(r.FileKey) || r.ProcessId == rootPid)
                .Select(r => r.Path is not null && !r.Path.Contains(pathPart, StringComparison.OrdinalIgnoreCase)
                    ? r with { Path = "<other>" } : r).ToArray();
        }
    }
    /// <summary>
    /// _stopped is set before waiting, so a later call returns at once; the reader gets 15 seconds
    /// to finish.
    /// </summary>
    private void Stop() { if (_stopped) return; _stopped = true; _session.Stop(); if (!_reader.Wait(TimeSpan.FromSeconds(15))) throw new TimeoutException("安装来源记录未能正常结束。"); }
    /// <summary>
    /// The session is disposed even if Stop throws.
    /// </summary>
    public void Dispose() { try { Stop(); } finally { _session.Dispose(); } }
}

/// <summary>先记录所有文件对象关系；CREATE 与 NAME 的到达顺序不应丢失来源。</summary>
internal sealed class InstallWriteLedger
{
    /// <summary>
    /// _open maps live file objects; _names keeps the latest path per key; _closed holds finished
    /// items with at least one write.
    /// </summary>
    private readonly Dictionary<ulong, OpenFile> _open = new();
    private readonly Dictionary<ulong, string> _names = new();
    private readonly List<OpenFile> _closed = new();
    internal bool Overflow { get; private set; }
    internal void Open(ulong fileObject, string path)
    {
        // A reused file object ID first closes the old item, so two files never merge.
        Close(fileObject, null);
        if (_open.Count >= 200_000) { Overflow = true; return; }
        _open[fileObject] = new OpenFile { Path = Clean(path) };
    }
    internal void Name(ulong key, string? path)
    {
        path = Clean(path);
        if (path is null) return;
        /* 新路径必须覆盖旧路径，否则本次文件会继续背着不同目标路径上的历史来源。 */
        if (_names.Count >= 400_000) { Overflow = true; return; }
        _names[key] = path;
        // Renames reach open items with the same key; key 0 is never matched.
        foreach (OpenFile item in _open.Values.Where(i => i.Key == key && key != 0)) item.Path = path;
    }
    internal void Write(ulong fileObject, ulong key, string? path, bool approvedTree, bool content = true, long offset = -1, long size = 0)
    {
        if (!_open.TryGetValue(fileObject, out OpenFile? item))
        {
            if (_open.Count >= 200_000) { Overflow = true; return; }
            _open[fileObject] = item = new OpenFile();
        }
        item.Key = key;
        // Path precedence: explicit path, then existing path, then the name known for the key.
        item.Path = Clean(path) ?? item.Path ?? _names.GetValueOrDefault(key);
        // Writers holds true for the approved tree and false for others; mixed writers leave both.
        item.Writers.Add(approvedTree);
        item.ApprovedContent |= approvedTree & content;
        // Only approved content writes with a valid, non-overflowing range count; offset 4096,
        // size 512 gives (4096, 4608).
        if (approvedTree & content && offset >= 0 && size > 0 && offset <= long.MaxValue - size) item.Ranges.Add((offset, offset + size));
    }
    internal void Close(ulong fileObject, string? path)
    {
        if (!_open.Remove(fileObject, out OpenFile? item)) return;
        item.Path = Clean(path) ?? item.Path ?? _names.GetValueOrDefault(item.Key);
        // Objects that were never written are dropped.
        if (item.Writers.Count == 0) return;
        if (_closed.Count >= 200_000) { Overflow = true; return; }
        _closed.Add(item);
    }
    internal string[] Programs(bool requireComplete)
    {
        OpenFile[] all = _closed.Concat(_open.Values).ToArray();
        // With requireComplete, approved content with no known path aborts.
        if (Overflow || requireComplete && all.Any(item => item.ApprovedContent && item.Path is null))
            throw new InvalidDataException("安装文件来源记录不完整，未自动放行。请家属检查安装结果后重新申请。");
        // Any key touched by a non-approved writer disqualifies every path group containing that
        // key.
        var competingKeys = all.Where(item => item.Key != 0 && item.Writers.Contains(false)).Select(item => item.Key).ToHashSet();
        // Groups by case-insensitive path, keeping groups with approved content, no competing key
        // and only approved writers, then only fully qualified .exe or .com paths.
        return all.Where(item => item.Path is not null && item.Writers.Count > 0).GroupBy(item => item.Path!, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Any(item => item.ApprovedContent)
                && !group.Any(item => competingKeys.Contains(item.Key))
                && group.SelectMany(item => item.Writers).ToHashSet().SetEquals(new[] { true })).Select(group => group.Key)
            .Where(path => Path.IsPathFullyQualified(path) && Path.GetExtension(path).ToLowerInvariant() is ".exe" or ".com").ToArray();
    }
    /// <summary>
    /// Sorts ranges by start and sweeps: for length 1000, (0,600),(500,1000) reach 1000 and return
    /// true, but (0,400),(500,1000) leave a gap at 400 and return false.
    /// </summary>
    internal bool Covers(string path, long length)
    {
        if (length <= 0) return false;
        long reached = 0;
        foreach (var (rangeStart, rangeEnd) in _closed.Concat(_open.Values).Where(item => string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase))
            .SelectMany(item => item.Ranges).OrderBy(range => range.Start))
        {
            if (rangeStart > reached) return false;
            reached = Math.Max(reached, rangeEnd);
            if (reached >= length) return true;
        }
        return false;
    }
    /// <summary>
    /// Blank paths become null, so the fallbacks in Write and Close apply.
    /// </summary>
    private static string? Clean(string? path) => string.IsNullOrWhiteSpace(path) ? null : path;
    private sealed class OpenFile
    {
        internal ulong Key;
        internal string? Path;
        internal bool ApprovedContent;
        internal HashSet<bool> Writers = new();
        internal List<(long Start, long End)> Ranges = new();
    }
}

/*
 * Polls the process list every second and inspects only process IDs it has not seen. A new process
 * is killed with its whole tree if its executable is in a high-risk location, is not an
 * uninstaller, is not whitelisted by name and has no active permit. It is then logged as a blocked
 * event and passed to ApprovalManager to raise an approval request. Start must run first; it
 * records the processes already running so they are never inspected.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using PellaNia.Core.Analysis;
using PellaNia.Core.Models;
using PellaNia.Core.Watchdog;

namespace PellaNia.Service.Runtime;

/// <summary>
/// 看门狗：SRP 之外的第二道防线。每秒查看新启动的进程，从高风险位置（下载、桌面、临时目录）
/// 启动、没有白名单与有效放行的程序被结束，并生成审批申请。
/// </summary>
public sealed class ProcessWatchdog : IDisposable
{
    private readonly StateStore _store;
    private readonly ApprovalManager _approval;
    private readonly ILogger<ProcessWatchdog> _logger;
    /// <summary>
    /// Holds IDs already inspected or present at start; after each poll it is cut down to the IDs
    /// seen alive in that poll.
    /// </summary>
    private readonly HashSet<int> _seen = new();
    private readonly Dictionary<string, DateTime> _recent = new(StringComparer.OrdinalIgnoreCase);
    private Timer? _timer;
    private int _busy;

    public ProcessWatchdog(StateStore store, ApprovalManager approval, ILogger<ProcessWatchdog> logger)
    {
        _store = store;
        _approval = approval;
        _logger = logger;
    }

    public void Start()
    {
        if (_timer is not null) return;
        // 启动时已在运行的进程只记下，不处理。
        foreach (var process in Process.GetProcesses()) using (process) _seen.Add(process.Id);
        _timer = new Timer(_ => Poll(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    private void Poll()
    {
        // Timer ticks can overlap when a poll takes longer than a second; this flag makes a late
        // tick return at once instead of touching _seen concurrently.
        if (Interlocked.Exchange(ref _busy, 1) != 0) return;
        try
        {
            var alive = new HashSet<int>();
            foreach (var process in Process.GetProcesses())
            {
                using (process)
                {
                    alive.Add(process.Id);
                    if (_seen.Add(process.Id)) Inspect(process);
                }
            }
            _seen.IntersectWith(alive);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "看门狗巡查失败");
        }
        finally
        {
            Interlocked.Exchange(ref _busy, 0);
        }
    }

    private void Inspect(Process process)
    {
        var config = _store.Config;
        // Both switches are read per process, so turning protection or the watchdog off takes
        // effect on the next new process without restarting the timer.
        if (!config.ProtectionEnabled || !config.WatchdogEnabled) return;
        string? path;
        try { path = process.MainModule?.FileName; }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { return; }
        if (path is null || !HighRiskPathDetector.IsHighRisk(path)) return;
        var name = Path.GetFileName(path);
        if (UninstallerDetector.IsUninstaller(path) || _store.IsWhitelistedProcessName(name)) return;
        try
        {
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                if (_approval.HasActivePermit(file)) return;
            process.Kill(entireProcessTree: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            _logger.LogWarning(ex, "看门狗无法处理进程 {Path}", path);
            return;
        }
        // 同一软件的不同版本（x64/x86、版本号不同）10 秒内只记一次。
        var key = FilenameNormalizer.Normalize(name);
        lock (_recent)
        {
            // Keyed by normalised name, so e.g. two builds of one installer killed 4 seconds apart
            // give one event and one approval request; the kill itself still happens each time.
            if (_recent.TryGetValue(key, out var at) && DateTime.Now - at < TimeSpan.FromSeconds(10)) return;
            _recent[key] = DateTime.Now;
        }
        _store.AddEvent(new BlockedEvent { FilePath = path, ProcessName = name, Source = "Watchdog", Action = BlockAction.KilledByWatchdog });
        _logger.LogInformation("看门狗结束了未获批准的程序：{Path}", path);
        _approval.HandleBlockedAttempt(path, "Watchdog");
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;
    }
}

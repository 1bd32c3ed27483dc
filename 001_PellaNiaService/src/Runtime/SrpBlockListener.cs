/*
 * Subscribes to the Application event log for Software Restriction Policies block events. While
 * protection is enabled, it pulls the blocked program's path out of each event and hands it to
 * ApprovalManager as an SRP attempt. Start does nothing if already started or not on Windows, and
 * Dispose ends the subscription.
 */
using System.Diagnostics.Eventing.Reader;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;

namespace PellaNia.Service.Runtime;

/// <summary>
/// 监听应用程序日志里软件限制策略的拦截事件（865–868），把被拦下的程序交给审批流程。
/// </summary>
public sealed class SrpBlockListener : IDisposable
{
    private const string Query =
        "*[System[Provider[@Name='Microsoft-Windows-SoftwareRestrictionPolicies'] and (EventID>=865 and EventID<=868)]]";
    private readonly StateStore _store;
    private readonly ApprovalManager _approval;
    private readonly ILogger<SrpBlockListener> _logger;
    private EventLogWatcher? _watcher;

    public SrpBlockListener(StateStore store, ApprovalManager approval, ILogger<SrpBlockListener> logger)
    {
        _store = store;
        _approval = approval;
        _logger = logger;
    }

    public void Start()
    {
        if (_watcher is not null) return;
        if (!OperatingSystem.IsWindows())
        {
            _logger.LogWarning("此系统没有 Windows 事件日志，SRP 拦截监听未启动");
            return;
        }
        var watcher = new EventLogWatcher(new EventLogQuery("Application", PathType.LogName, Query));
        try
        {
            watcher.EventRecordWritten += OnBlocked;
            watcher.Enabled = true;
            _watcher = watcher;
        }
        catch (EventLogException ex)
        {
            // If enabling the subscription throws EventLogException, the watcher is released and
            // the service carries on without this listener.
            watcher.Dispose();
            _logger.LogWarning(ex, "无法订阅软件限制策略日志");
        }
    }

    private void OnBlocked(object? sender, EventRecordWrittenEventArgs args)
    {
        using var record = args.EventRecord;
        // ProtectionEnabled is checked per event, so blocks logged while protection is off produce
        // no approval request.
        if (record is null || !_store.Config.ProtectionEnabled) return;
        try
        {
            // Takes the first Data value shaped like a drive path, e.g. "C:\x.exe". Values shorter
            // than four characters, or without a letter, colon and backslash at the start, are
            // skipped, and an event with no such value is ignored.
            var path = ReadPath(record.ToXml());
            if (path is not null) _approval.HandleBlockedAttempt(path, "SRP");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "处理 SRP 拦截事件失败");
        }
    }

    /// <summary>事件数据中第一个完整的本地路径就是被拦下的程序。</summary>
    internal static string? ReadPath(string xml) => XDocument.Parse(xml).Descendants()
        .Where(element => element.Name.LocalName == "Data")
        .Select(element => element.Value.Trim())
        .FirstOrDefault(value => value.Length > 3 && char.IsAsciiLetter(value[0]) && value[1] == ':' && value[2] == '\\');

    public void Dispose()
    {
        _watcher?.Dispose();
        _watcher = null;
    }
}

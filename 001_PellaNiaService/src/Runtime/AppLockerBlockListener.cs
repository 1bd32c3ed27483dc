/*
 * Turns AppLocker block events into entries in the state store's event queue. Start subscribes
 * event-log watchers to two AppLocker channels, and each matching record reaches OnBlocked on the
 * watcher's callback. OnBlocked reads the current strict-protection policy. TryReadBlock then
 * pulls a local exe or msi path from the record XML, keeping only records that name the protected
 * user. The static helpers decide which flags the queued event carries: run-only, silent
 * background, or a reason why run approval is unavailable. Dispose releases the watchers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using PellaNia.Service.StrictInstall;
using PellaNia.Service.StrictPolicy;

namespace PellaNia.Service.Runtime;

/// <summary>AppLocker 阻止事件监听器，将被阻止的 exe/msi 记录到事件队列。</summary>
public sealed class AppLockerBlockListener : IDisposable
{
    /// <summary>
    /// Read again on every event, so a policy change takes effect for the next block without
    /// restarting the watchers.
    /// </summary>
    private StateStore _store;
    private ILogger<AppLockerBlockListener> _logger;
    /// <summary>
    /// Holds only watchers that were enabled successfully; its count doubles as the "already
    /// started" flag in Start.
    /// </summary>
    private readonly List<EventLogWatcher> _watchers = new();

    public AppLockerBlockListener(StateStore store, ILogger<AppLockerBlockListener> logger)
    {
        _store = store;
        _logger = logger;
    }

    /// <summary>启动对 EXE / MSI 阻止事件通道的监听，重复调用无副作用。</summary>
    public void Start()
    {
        // If both subscriptions failed, the list is still empty, so a later Start call tries
        // again.
        if (_watchers.Count > 0) return;
        // 8004 = EXE 被拦截；8007 = Windows Installer 脚本被拦截。
        Subscribe("Microsoft-Windows-AppLocker/EXE and DLL", 8004);
        Subscribe("Microsoft-Windows-AppLocker/MSI and Script", 8007);
    }

    private void Subscribe(string channel, int id)
    {
        var query = new EventLogQuery(channel, PathType.LogName, $"*[System[EventID={id}]]");
        var watcher = new EventLogWatcher(query);
        try
        {
            // The handler is attached before enabling, so no record written right after Enabled is
            // set can be missed; a watcher is kept only once enabling succeeds.
            watcher.EventRecordWritten += OnBlocked;
            watcher.Enabled = true;
            _watchers.Add(watcher);
        }
        catch (EventLogException ex)
        {
            watcher.Dispose();
            _logger.LogWarning(ex, "无法订阅 AppLocker 日志 {Channel}", channel);
        }
    }

    private void OnBlocked(object sender, EventRecordWrittenEventArgs args)
    {
        using var record = args.EventRecord;
        var policy = _store.StrictProtection;
        // Events are dropped unless the mode is exactly "enforced" and a user SID is set, so
        // records arriving while not enforced are lost rather than queued.
        if (record is null || policy.Mode != "enforced" || policy.UserSid is null) return;
        try
        {
            var path = TryReadBlock(record.ToXml(), policy.UserSid);
            if (path is null) return;
            // The system-executable, installed-program and restriction checks apply only to EXE
            // blocks; an msi block from the other channel gets every flag false and a null
            // restriction.
            var windowsSystem = record.Id == 8004 && StrictPolicy.StrictDirectory.IsTrustedWindowsSystemExecutable(path);
            var runOnly = windowsSystem || (record.Id == 8004 && IsInstalledProgram(path));
            var suppressBackground = record.Id == 8004 &&
                ShouldSuppressBackgroundPopup(path, policy.UserSid, runOnly, windowsSystem);
            // A restriction reason is looked up only for an exe that is not already run-only.
            var installedRestriction = record.Id == 8004 && !runOnly ? InstalledProgramRestriction(path) : null;
            _store.AddEvent(new()
            {
                Source = "AppLocker", Action = Core.Models.BlockAction.BlockedByPolicy, FilePath = path,
                UserSid = policy.UserSid, RunOnly = runOnly, SilentBackground = suppressBackground,
                RunApprovalUnavailableReason = installedRestriction, ProcessName = Path.GetFileName(path),
                SoftwareName = Path.GetFileNameWithoutExtension(path),
            });
        }
        catch (Exception ex)
        {
            // Any failure, including malformed XML from XDocument.Parse, is logged and swallowed
            // so the watcher callback keeps running.
            _logger.LogWarning(ex, "读取 AppLocker 拦截事件失败");
        }
    }

    internal static bool IsKnownBackgroundHelperPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        var fileName = Path.GetFileName(path);
        if (fileName.Equals("opushutil.exe", StringComparison.OrdinalIgnoreCase) ||
            fileName.Equals("ActionsServer.exe", StringComparison.OrdinalIgnoreCase) ||
            fileName.Equals("SearchProtocolHost.exe", StringComparison.OrdinalIgnoreCase) ||
            fileName.Equals("SearchFilterHost.exe", StringComparison.OrdinalIgnoreCase) ||
            fileName.Equals("SearchIndexer.exe", StringComparison.OrdinalIgnoreCase) ||
            fileName.Equals("OfficeC2RClient.exe", StringComparison.OrdinalIgnoreCase) ||
            fileName.Equals("OfficeClickToRun.exe", StringComparison.OrdinalIgnoreCase) ||
            fileName.Equals("MicrosoftEdgeUpdate.exe", StringComparison.OrdinalIgnoreCase) ||
            fileName.Equals("GoogleUpdate.exe", StringComparison.OrdinalIgnoreCase) ||
            fileName.Equals("NGenTask.exe", StringComparison.OrdinalIgnoreCase) ||
            fileName.Equals("ngen.exe", StringComparison.OrdinalIgnoreCase) ||
            fileName.Equals("mscorsvw.exe", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // Besides the fixed file names, whole folder trees whose contents are treated as
        // background helpers are matched by case-insensitive substring.
        return path.Contains(@"\Microsoft Office\root\VFS\", StringComparison.OrdinalIgnoreCase) ||
            path.Contains(@"\Microsoft Shared\Office16\", StringComparison.OrdinalIgnoreCase) ||
            path.Contains(@"\Windows\Microsoft.NET\", StringComparison.OrdinalIgnoreCase);
    }

    internal static bool ShouldSuppressBackgroundPopup(string path, string userSid, bool runOnly,
        bool windowsSystem, Func<string, bool>? isUserSessionActive = null)
    {
        // Order matters: a popup is suppressed only for run-only blocks; system binaries and known
        // helpers are suppressed outright, and anything else is suppressed when the user has no
        // active session.
        if (!runOnly) return false;
        if (windowsSystem) return true;
        if (IsKnownBackgroundHelperPath(path)) return true;
        try
        {
            // The optional delegate replaces the live session query; if the lookup throws, the
            // popup is shown (false).
            var active = isUserSessionActive is not null
                ? isUserSessionActive(userSid)
                : RemoteNativeProcess.Sessions().Any(s => s.UserSid == userSid && s.Active);
            return !active;
        }
        catch { return false; }
    }

    internal static bool IsInstalledProgram(string path)
    {
        // The management-program service is never treated as an ordinary installed program.
        if (GuardManagementProgram.IsService(path)) return false;
        if (!Path.GetExtension(path).Equals(".exe", StringComparison.OrdinalIgnoreCase)) return false;
        try
        {
            using var stream = StrictDirectory.OpenInstalledExecutable(path);
            // An exe counts as installed only if OpenInstalledExecutable succeeds and the file is
            // not classified as an installer; the listed exception types mean false.
            return !Core.Watchdog.InstallerHeuristics.IsInstaller(Core.Security.FileIdentityReader.Read(path));
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or InvalidOperationException or UnauthorizedAccessException) { return false; }
    }

    internal static string? InstalledProgramRestriction(string path)
    {
        if (GuardManagementProgram.IsService(path))
            return "这是守护软件的后台管理程序，需要 Windows 管理员权限。请切换到管理员账户处理安装或设置，无需申请普通运行许可。";
        try
        {
            var full = Path.GetFullPath(path);
            // The root is joined with a separator before the prefix test, so a root C:\Apps does
            // not match C:\AppsOld\x.exe.
            if (!Path.GetExtension(full).Equals(".exe", StringComparison.OrdinalIgnoreCase) ||
                !StrictDirectory.InstalledApplicationRoots.Any(root => full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) ||
                Core.Watchdog.InstallerHeuristics.IsInstaller(Core.Security.FileIdentityReader.Read(full)))
                return null;
            // The file is opened only to see whether it throws; if it does, the exception message
            // becomes the user-facing reason in the catch below.
            using var stream = StrictDirectory.OpenInstalledExecutable(full);
            return null;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or InvalidOperationException or UnauthorizedAccessException) { return ex.Message; }
    }

    /// <summary>从 EventLog 事件 XML 中提取被阻止程序的本地路径。</summary>
    public static string? TryReadBlock(string xml, string protectedSid)
    {
        var doc = XDocument.Parse(xml);
        // Ordinal comparison, so the SID in the event must match the protected SID exactly.
        if (!string.Equals(ReadValue(doc, "TargetUser"), protectedSid, StringComparison.Ordinal)) return null;
        var path = ReadValue(doc, "FullFilePath");
        if (IsLocalPath(path))
            return IsSupportedFile(path!) ? path : null;
        path = ReadValue(doc, "FilePath");
        if (string.IsNullOrWhiteSpace(path)) return null;
        var windowsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // The AppLocker placeholders are expanded; %OSDRIVE% becomes the Windows root without its
        // trailing backslash, e.g. "%OSDRIVE%\Tools\a.exe" with root "C:\" gives "C:\Tools\a.exe".
        path = path.Replace("%OSDRIVE%", Path.GetPathRoot(windowsDirectory)?.TrimEnd('\\') ?? "",
                StringComparison.OrdinalIgnoreCase)
            .Replace("%WINDIR%", windowsDirectory, StringComparison.OrdinalIgnoreCase)
            .Replace("%SYSTEM32%", Environment.SystemDirectory, StringComparison.OrdinalIgnoreCase)
            .Replace("%PROGRAMFILES(X86)%", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), StringComparison.OrdinalIgnoreCase)
            .Replace("%PROGRAMFILES%", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), StringComparison.OrdinalIgnoreCase);
        return IsLocalPath(path) && IsSupportedFile(path) ? path : null;
    }

    private static bool IsSupportedFile(string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        return extension is ".exe" or ".msi";
    }

    /// <summary>
    /// Only drive-letter paths such as "C:\x" pass, so UNC and relative paths yield null in
    /// TryReadBlock.
    /// </summary>
    private static bool IsLocalPath(string? path) =>
        path is { Length: >= 4 } && char.IsAsciiLetter(path[0]) && path[1] == ':' && path[2] == '\\' && Path.IsPathFullyQualified(path);

    /// <summary>
    /// Matches either an element with that local name or a Data element whose Name attribute equals
    /// it; the first match in document order wins, trimmed, and null means absent.
    /// </summary>
    internal static string? ReadValue(XDocument document, string name) =>
        document.Descendants().FirstOrDefault(e => e.Name.LocalName == name ||
            e.Name.LocalName == "Data" && (string?)e.Attribute("Name") == name)?.Value.Trim();

    public void Dispose()
    {
        // Clearing the list after disposal lets a later Start subscribe again.
        foreach (var watcher in _watchers) watcher.Dispose();
        _watchers.Clear();
    }
}

/*
 * Watches the installed-programs registry lists for programs that appear after the first poll, and
 * separately hardens the data folder's permissions. PollOnce scans all uninstall trees into a map
 * keyed by display name. The first call only records those names as a baseline. Later calls turn
 * each unseen name into an event stored at the top of the store's software list. That event goes
 * to the approval manager when a whitelist entry matches, or becomes a queued cloud report when
 * none does. The baseline lives only in memory, so each new instance starts over and reports
 * nothing on its first poll.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using PellaNia.Core.Store;
using PellaNia.Core.Watchdog;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace PellaNia.Service.Runtime;

/// <summary>
/// 新软件出现就上告警的运行时能力：
///   1. PollOnce —— 扫注册表卸载项，首轮记下"已装软件"基线，后续只对基线之外的新条目记录事件；
///      命中白名单则交给审批流程，否则上报云端告警。
///   2. ProgramData 目录 ACL 加固——只留 SYSTEM 与管理员的完全控制权限。
/// </summary>
public sealed class NewSoftwareWatcher
{
    private readonly StateStore _store;
    private readonly ApprovalManager _approval;
    private readonly CloudSyncService _cloud;
    private readonly ILogger<NewSoftwareWatcher> _logger;
    /// <summary>
    /// _seeded flips once, on the first PollOnce. _baseline holds display names compared
    /// case-insensitively, the same way the scan keys them.
    /// </summary>
    private bool _seeded;
    private HashSet<string> _baseline = new(StringComparer.OrdinalIgnoreCase);

    public NewSoftwareWatcher(StateStore store, ApprovalManager approval, CloudSyncService cloud, ILogger<NewSoftwareWatcher> logger)
    {
        _store = store;
        _approval = approval;
        _cloud = cloud;
        _logger = logger;
    }

    /// <summary>只在 SYSTEM 身份下才动手加固数据目录 ACL。</summary>
    public static void TryHardenDataFolderAcl()
    {
        try
        {
            // Only a process running as LocalSystem goes on; any other identity leaves the folder
            // untouched.
            using var identity = WindowsIdentity.GetCurrent();
            if (!identity.IsSystem) return;
            var dir = new DirectoryInfo(DataPaths.Root);
            // A missing folder is skipped, and so is one that is a reparse point such as a
            // junction or symlink, so the new ACL is never applied through a link to another
            // location.
            if (!dir.Exists || dir.Attributes.HasFlag(FileAttributes.ReparsePoint)) return;
            var sidSystem = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            var sidAdmins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            var security = new DirectorySecurity();
            security.SetOwner(sidSystem);
            // Protecting the ACL without preserving inherited entries drops them all, so after
            // SetAccessControl only the two rules added below grant access.
            security.SetAccessRuleProtection(true, false); // 断开继承
            foreach (var sid in new[] { sidSystem, sidAdmins })
            {
                // Container and object inherit flags make both full-control grants apply to
                // subfolders and files under the folder.
                security.AddAccessRule(new FileSystemAccessRule(
                    sid, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));
            }
            dir.SetAccessControl(security);
        }
        catch (Exception)
        {
            // 加固 ACL 失败不能影响服务本身
        }
    }

    /// <summary>
    /// The fields are read and replaced without locks, so calls must not overlap.
    /// </summary>
    public void PollOnce()
    {
        var current = ScanInstalled();
        if (!_seeded)
        {
            // If the first scan finds 120 programs, all 120 become the baseline and none produces
            // an event.
            _baseline = current.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
            _seeded = true;
            _logger.LogInformation("安装监测基线建立：{Count} 款已装软件", _baseline.Count);
            return;
        }

        foreach (var (key, info) in current)
        {
            if (_baseline.Contains(key)) continue;
            // Added before reporting, so a program that stays installed is reported only once. The
            // whitelist match uses display name, publisher and install location.
            _baseline.Add(key);
            var match = InstallerHeuristics.MatchInstalledSoftware(
                info.DisplayName, info.Publisher, info.InstallLocation, _store.Whitelist);

            var evt = new PellaNia.Core.Models.NewSoftwareEvent
            {
                DisplayName = info.DisplayName,
                Publisher = info.Publisher,
                Version = info.Version,
                InstallLocation = info.InstallLocation,
                RegistryKey = info.RegistryKey,
                WhitelistMatch = match.Entry != null,
                WhitelistEntryName = match.Entry?.Name,
            };
            // Index 0 keeps the newest event first. Saving after each program keeps earlier events
            // even if a later iteration throws.
            _store.Software.Insert(0, evt);
            _store.SaveSoftware();
            _logger.LogInformation("检测到新装软件：{Name}（白名单：{Match}）", info.DisplayName, match.Entry?.Name ?? "未命中");

            if (match.Entry != null)
            {
                _approval.OnNewSoftwareDetected(evt);
            }
            else
            {
                _cloud.QueueReport(new PellaNia.Core.Cloud.CloudReport
                {
                    MachineId = _store.Config.MachineId,
                    MachineName = _store.Config.MachineName,
                    Kind = "newsoftware",
                    Title = $"发现新装软件（不在白名单）：{info.DisplayName}",
                    Detail = $"发布者：{info.Publisher ?? "未知"}；位置：{info.InstallLocation ?? "未知"}",
                });
            }
        }

        // 卸载项被删了就从基线剔掉，避免它再装一遍时被当成"基线"
        foreach (var removed in _baseline.Where(b => !current.ContainsKey(b)).ToList())
        {
            // ToList above copies the names first, because removing from the set while enumerating
            // its Where query would throw.
            _baseline.Remove(removed);
        }
    }

    /// <summary>
    /// RegistryKey is a display label built from the hive label and the subkey name, such as
    /// HKLM\...\{sub}, not a path that can be reopened.
    /// </summary>
    public sealed record InstalledInfo(string DisplayName, string? Publisher, string? Version, string? InstallLocation, string RegistryKey);

    /// <summary>
    /// 同时扫 HKLM（64/32 位两视图）和 HKU 下每个 SID 的卸载树：用户级安装
    /// 都写在各自 HKU\&lt;SID&gt; 里，只看 HKLM 会完全漏掉。
    /// </summary>
    private static Dictionary<string, InstalledInfo> ScanInstalled()
    {
        // Keyed case-insensitively by display name, so entries whose names differ only in case
        // count as one program.
        var result = new Dictionary<string, InstalledInfo>(StringComparer.OrdinalIgnoreCase);
        // 卸载项在注册表里；没有注册表的系统上清单为空。
        if (!OperatingSystem.IsWindows()) return result;
        // Both views are opened explicitly so that 64-bit and 32-bit registrations are both seen,
        // whatever this process's bitness.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var hklmRoot = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var uninstall = hklmRoot.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            ScanUninstallTree(uninstall, "HKLM", result);
        }

        using var hku = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Default);
        // Only user hives currently loaded appear under HKU, so per-user installs of users who are
        // not signed in are not seen.
        foreach (var sid in hku.GetSubKeyNames())
        {
            if (sid.StartsWith(".") || sid.EndsWith("_Classes")) continue; // .DEFAULT / 各 SID 的 *_Classes 没有 Uninstall 树
            using var userRoot = hku.OpenSubKey($@"{sid}\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            ScanUninstallTree(userRoot, @"HKU\" + sid, result);
        }
        return result;
    }

    private static void ScanUninstallTree(RegistryKey? root, string hiveLabel, Dictionary<string, InstalledInfo> result)
    {
        // A missing Uninstall key comes back from OpenSubKey as null and contributes nothing.
        if (root == null) return;
        foreach (var sub in root.GetSubKeyNames())
        {
            try
            {
                using var key = root.OpenSubKey(sub);
                var display = key?.GetValue("DisplayName") as string;
                // Entries without a display name are skipped and never enter the baseline.
                if (display is null || string.IsNullOrWhiteSpace(display)) continue;
                // The first entry wins, in scan order: HKLM 64-bit, then HKLM 32-bit, then each
                // HKU SID.
                if (result.ContainsKey(display)) continue; // 32/64 位或用户间同名去重
                result[display] = new InstalledInfo(
                    display,
                    key?.GetValue("Publisher") as string,
                    key?.GetValue("DisplayVersion") as string,
                    key?.GetValue("InstallLocation") as string,
                    $@"{hiveLabel}\...\{sub}");
            }
            catch (Exception)
            {
                // 单项读取损坏不影响整轮扫描
            }
        }
    }
}

/*
 * Turns the current configuration, whitelist and permitted requests into SRP rules and hands them
 * to SrpPolicyApplier, which writes or checks them through the registry chosen at construction.
 * Disallowed path rules come from every blocked folder crossed with every blocked extension.
 * Whitelist patterns become unrestricted path rules, and active permits become unrestricted hash
 * rules.
 */
using PellaNia.Core.Models;
using PellaNia.Core.Srp;

namespace PellaNia.Service.Runtime;

/// <summary>
/// 由白名单与有效的临时放行生成 SRP 规则：默认不受限，高风险位置（下载、桌面、临时目录）里的
/// 安装程序不允许运行；白名单的安装路径与获批文件的哈希不受限。
/// </summary>
public sealed class SrpEngine
{
    private static readonly string[] BlockedFolders =
    [
        @"C:\Users\*\Downloads", @"C:\Users\*\Desktop", @"C:\Users\*\OneDrive*\Desktop",
        @"C:\Users\*\AppData\Local\Temp", @"C:\Users\*\AppData\Roaming", @"C:\Windows\Temp",
    ];
    private static readonly string[] BlockedExtensions = ["exe", "msi", "bat", "cmd", "ps1", "vbs", "js"];

    private readonly StateStore _store;
    private readonly ISrpRegistry _registry;

    public SrpEngine(StateStore store, bool dryRun)
    {
        _store = store;
        // In dry-run mode, or off Windows, rules go to DryRunSrpRegistry so the machine's real
        // policy is left untouched.
        _registry = dryRun || !OperatingSystem.IsWindows() ? new DryRunSrpRegistry() : new RealSrpRegistry();
    }

    public SrpPolicyApplier.ApplyResult Apply() => new SrpPolicyApplier(_registry).Apply(BuildRules(), _store.Config.ProtectionEnabled);

    public SrpPolicyApplier.ApplyResult Verify() => new SrpPolicyApplier(_registry).Verify(BuildRules(), _store.Config.ProtectionEnabled);

    public void Reset() => _registry.RemoveAllOurRules();

    internal IReadOnlyList<SrpRule> BuildRules()
    {
        var config = _store.Config;
        var rules = new List<SrpRule>();
        var folders = BlockedFolders.ToList();
        if (config.StrictLocalAppData) folders.Add(@"C:\Users\*\AppData\Local");
        if (config.BlockRemovableDrives)
            folders.AddRange(DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Removable).Select(d => d.Name.TrimEnd('\\', '/')));
        foreach (var folder in folders)
            foreach (var extension in BlockedExtensions)
                rules.Add(PathRule($"block:{folder}:{extension}", SafetyLevel.Disallowed, $@"{folder}\*.{extension}", "高风险位置的程序需家人批准"));

        foreach (var entry in _store.Whitelist)
            foreach (var pattern in entry.PathPatterns)
                rules.Add(PathRule($"whitelist:{entry.Id}:{pattern}", SafetyLevel.Unrestricted, pattern, "白名单：" + entry.Name));

        lock (_store.RequestsLock)
        {
            // Only requests with a 64-character SHA-256 and an active permit become hash rules,
            // and requests needing a guardian install never do; the lock keeps the list steady
            // during the scan.
            foreach (var request in _store.Requests.Where(r => !r.RequiresGuardianInstall && r.IsPermitActive && r.Sha256.Length == 64))
            {
                rules.Add(new SrpRule
                {
                    Tag = "permit:" + request.Id, Kind = SrpRuleKind.Hash, Level = SafetyLevel.Unrestricted,
                    Hash = Convert.FromHexString(request.Sha256), FileSize = request.FileSize,
                    FriendlyName = "PellaNia 临时放行：" + request.SoftwareName,
                    Description = $"家人批准，有效至 {request.PermitExpiresAt:yyyy-MM-dd HH:mm}",
                });
            }
        }
        // 同一标签只保留一条，规则编号由标签决定。
        return rules.DistinctBy(rule => rule.RuleId).ToList();
    }

    private static SrpRule PathRule(string tag, SafetyLevel level, string path, string description) => new()
    {
        Tag = tag, Kind = SrpRuleKind.Path, Level = level, PathPattern = path,
        FriendlyName = "PellaNia " + description, Description = description,
    };
}

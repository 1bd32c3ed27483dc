/*
 * Reads and writes software restriction policy rules and global values under HKLM, repeating every
 * write and delete in both the 64-bit and 32-bit registry views. EnumerateRules merges both views
 * and marks rules whose FriendlyName starts with "PellaNia" as ours. WriteGlobals uses that
 * enumeration to refuse enabling while foreign rules or foreign global values exist.
 * RemoveAllOurRules clears the globals first and then deletes each owned rule.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;
using PellaNia.Core.Models;

namespace PellaNia.Core.Srp;

/// <summary>
/// 真实的 SRP 注册表适配器：枚举需要两个注册表视图（64/32 位进程需要不同视图）。
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RealSrpRegistry : ISrpRegistry
{
    /// <summary>
    /// A DWORD of 1 under this name marks the global values as written by PellaNia, so disabling
    /// only removes globals it set itself.
    /// </summary>
    private const string GlobalsOwner = "PellaNiaOwnsGlobals";
    /// <summary>
    /// The 64-bit view comes first, so when the same rule appears in both views, EnumerateRules
    /// keeps the 64-bit copy and skips the 32-bit one.
    /// </summary>
    private static readonly RegistryView[] Views = new[] { RegistryView.Registry64, RegistryView.Registry32 };

    public IReadOnlyList<ExistingRule> EnumerateRules()
    {
        var result = new List<ExistingRule>();
        foreach (var view in Views)
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            foreach (var level in new[] { SafetyLevel.Disallowed, SafetyLevel.Unrestricted })
            {
                foreach (var (path, kind) in new[] { ("Paths", SrpRuleKind.Path), ("Hashes", SrpRuleKind.Hash) })
                {
                    // A missing key only means this view has no rules of this level and kind.
                    using var levelKey = root.OpenSubKey($@"{SrpRegistryConstants.CodeIdentifiersRoot}\{SrpRegistryConstants.LevelKey(level)}\{path}");
                    if (levelKey is null) continue;
                    foreach (var name in levelKey.GetSubKeyNames())
                    {
                        // Guid.TryParse accepts both braced and plain names, so rules stored under
                        // either name form are found; other subkey names are ignored.
                        if (!Guid.TryParse(name, out var ruleId)) continue;
                        using var subKey = levelKey.OpenSubKey(name);
                        if (subKey is null) continue;
                        var friendly = subKey.GetValue("FriendlyName") as string ?? "";
                        // Ownership is an ordinal, case-sensitive prefix test, so a rule without a
                        // FriendlyName counts as foreign.
                        var isOurs = friendly.StartsWith("PellaNia", StringComparison.Ordinal);
                        // Hash data becomes uppercase hex so Matches can compare it with the
                        // desired hash; a missing or non-binary value becomes an empty string.
                        string itemData = kind == SrpRuleKind.Path
                            ? subKey.GetValue("ItemData") as string ?? ""
                            : Convert.ToHexString(subKey.GetValue("ItemData") as byte[] ?? Array.Empty<byte>());
                        // 防止同一 GUID 在两个视图下重复出现
                        if (result.Any(r => r.RuleId == ruleId && r.Level == level && r.Kind == kind)) continue;
                        result.Add(new ExistingRule(ruleId, level, kind, itemData, isOurs));
                    }
                }
            }
        }
        return result;
    }

    public void WriteRule(SrpRule rule)
    {
        foreach (var view in Views)
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            // CreateSubKey opens an existing braced-GUID key or creates it, so rewriting a rule
            // overwrites its values in place.
            using var key = root.CreateSubKey(
                $@"{SrpRegistryConstants.CodeIdentifiersRoot}\{SrpRegistryConstants.LevelKey(rule.Level)}\{SrpRegistryConstants.KindKey(rule.Kind)}\{rule.RuleId:B}");
            key.SetValue("FriendlyName", rule.FriendlyName);
            key.SetValue("Description", rule.Description);
            key.SetValue("SaferFlags", 0, RegistryValueKind.DWord);
            if (rule.Kind == SrpRuleKind.Path)
            {
                key.SetValue("ItemData", rule.PathPattern ?? "", RegistryValueKind.String);
            }
            else
            {
                key.SetValue("ItemData", rule.Hash ?? Array.Empty<byte>(), RegistryValueKind.Binary);
                key.SetValue("ItemSize", rule.FileSize, RegistryValueKind.QWord);
                key.SetValue("HashAlg", rule.HashAlgId, RegistryValueKind.DWord);
            }
        }
    }

    public void DeleteRule(Guid ruleId, SafetyLevel level, SrpRuleKind kind)
    {
        foreach (var view in Views)
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var levelKey = root.OpenSubKey($@"{SrpRegistryConstants.CodeIdentifiersRoot}\{SrpRegistryConstants.LevelKey(level)}\{SrpRegistryConstants.KindKey(kind)}", writable: true);
            // Missing keys are tolerated, so deletion works when a rule exists in only one view or
            // under only one name form.
            levelKey?.DeleteSubKeyTree(ruleId.ToString("B"), throwOnMissingSubKey: false);
            // 兼容：我们曾用小写无花括号（D 格式）
            levelKey?.DeleteSubKeyTree(ruleId.ToString("D"), throwOnMissingSubKey: false);
        }
    }

    public void WriteGlobals(bool enable)
    {
        // Rules are enumerated once, so the foreign/owned decision is the same for both views,
        // while global values are read separately in each view.
        var existing = EnumerateRules();
        var hasOurs = existing.Any(r => r.IsOurs);
        var hasLegacyRules = existing.Any(r => !r.IsOurs);
        foreach (var view in Views)
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var key = root.OpenSubKey(SrpRegistryConstants.CodeIdentifiersRoot, writable: true);
            var currentDefault = key?.GetValue("DefaultLevel");
            var currentTransparent = key?.GetValue("TransparentEnabled");
            // A value only matches when the registry returns an int, that is, a DWORD; for
            // example, a QWORD holding 1 does not count as the marker.
            var ownedGlobals = key?.GetValue(GlobalsOwner) is int ownedValue && ownedValue == 1;
            var currentHasOurAllow = hasOurs
                && currentDefault is int currentDefaultValue && currentDefaultValue == 0
                && currentTransparent is int currentTransparentValue && currentTransparentValue == 1;

            // hasLegacyRules is the same for both views, so enabling throws in the 64-bit pass
            // before anything is written. Disabling leaves both views' globals untouched.
            if (hasLegacyRules)
            {
                if (enable)
                {
                    throw new InvalidOperationException("检测到其他软件限制策略，PellaNia 保留现有系统策略。");
                }
                continue;
            }

            if (!enable)
            {
                // Globals are deleted only when they can be claimed, so a foreign DefaultLevel
                // survives a disable.
                if (ownedGlobals || currentHasOurAllow)
                {
                    key?.DeleteValue("TransparentEnabled", throwOnMissingValue: false);
                    key?.DeleteValue("DefaultLevel", throwOnMissingValue: false);
                    key?.DeleteValue(GlobalsOwner, throwOnMissingValue: false);
                }
                continue;
            }

            // 启用：写入 DefaultLevel=262144（0x40000，不受限）与 TransparentEnabled=1。
            // 若已有并非由我们设置的冲突全局值，不覆盖，明确报错。
            var wouldOverride = !ownedGlobals && !currentHasOurAllow
                && (currentTransparent is not null || currentDefault is not null);
            // Even a lone unclaimed TransparentEnabled blocks enabling. If only the 32-bit view
            // throws here, the 64-bit view has already been written.
            if (wouldOverride)
            {
                throw new InvalidOperationException("检测到现有软件限制策略，PellaNia 保留现有系统策略。");
            }

            // The CodeIdentifiers key is created and disposed here only when it was missing;
            // otherwise the opened key is reused through target.
            using var globalsKey = key is null ? root.CreateSubKey(SrpRegistryConstants.CodeIdentifiersRoot) : null;
            var target = key ?? globalsKey!;
            // The marker lets a later disable claim these globals even after every owned rule is
            // gone.
            target.SetValue(GlobalsOwner, 1, RegistryValueKind.DWord);
            target.SetValue("DefaultLevel", (int)SafetyLevel.Unrestricted, RegistryValueKind.DWord);
            target.SetValue("TransparentEnabled", 1, RegistryValueKind.DWord);
        }
    }

    public void RemoveAllOurRules()
    {
        // Globals go first because the claim test in WriteGlobals can depend on owned rules still
        // existing.
        WriteGlobals(false);
        foreach (var r in EnumerateRules().Where(r => r.IsOurs))
        {
            DeleteRule(r.RuleId, r.Level, r.Kind);
        }
    }
}

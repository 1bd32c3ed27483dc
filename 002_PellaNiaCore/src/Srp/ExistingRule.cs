using PellaNia.Core.Models;

namespace PellaNia.Core.Srp;

/// <summary>
/// 注册表中已存在的一条 SRP 规则。ItemDataSummary 是路径文本或哈希的十六进制。
/// </summary>
public sealed record ExistingRule(Guid RuleId, SafetyLevel Level, SrpRuleKind Kind, string ItemDataSummary, bool IsOurs);

/// <summary>SRP 在注册表中的键名。</summary>
public static class SrpRegistryConstants
{
    public const string CodeIdentifiersRoot = @"SOFTWARE\Policies\Microsoft\Windows\Safer\CodeIdentifiers";

    // 层级键名就是 SRP 层级数值本身："0"（不允许）与 "262144"（不受限）。
    public static string LevelKey(SafetyLevel level) => ((int)level).ToString(System.Globalization.CultureInfo.InvariantCulture);

    public static string KindKey(SrpRuleKind kind) => kind == SrpRuleKind.Path ? "Paths" : "Hashes";
}

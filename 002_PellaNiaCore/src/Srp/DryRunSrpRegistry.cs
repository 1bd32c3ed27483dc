/*
 * Records SRP registry operations without applying them. Enumeration always reports no rules, so
 * every desired rule looks missing. Each write, delete or globals call appends a described
 * PlannedOp to Ops, while WrittenRuleTags and GlobalsEnabled keep the tags and globals state that
 * were requested.
 */
using PellaNia.Core.Models;

namespace PellaNia.Core.Srp;

/// <summary>
/// dry-run 注册表：枚举返回空，所有写操作只记录到计划集合里而不落地。
/// </summary>
public sealed class DryRunSrpRegistry : ISrpRegistry
{
    public sealed record PlannedOp(string Op, string Detail);

    public List<PlannedOp> Ops { get; } = new();
    public HashSet<string> WrittenRuleTags { get; } = new();
    public bool GlobalsEnabled { get; private set; }

    public IReadOnlyList<ExistingRule> EnumerateRules() => Array.Empty<ExistingRule>();

    public void WriteRule(SrpRule rule)
    {
        // Path rules show their pattern and hash rules their hash length, e.g. "32 bytes"; a null
        // Hash yields just " bytes".
        Ops.Add(new PlannedOp("write-rule", $"{rule.Level}/{rule.Kind} [{rule.Tag}] {(rule.Kind == SrpRuleKind.Path ? rule.PathPattern : rule.Hash?.Length + " bytes")}"));
        WrittenRuleTags.Add(rule.Tag);
    }

    public void DeleteRule(Guid ruleId, SafetyLevel level, SrpRuleKind kind) =>
        Ops.Add(new PlannedOp("delete-rule", $"{level}/{kind} {ruleId:B}"));

    public void WriteGlobals(bool enable)
    {
        GlobalsEnabled = enable;
        Ops.Add(new PlannedOp("globals", enable ? "DefaultLevel=262144, TransparentEnabled=1" : "PellaNia globals removed"));
    }

    public void RemoveAllOurRules() =>
        Ops.Add(new PlannedOp("remove-all", "删除全部 PellaNia 规则"));
}

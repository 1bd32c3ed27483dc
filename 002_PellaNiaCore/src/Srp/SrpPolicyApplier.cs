/*
 * Brings the PellaNia-owned rules in an ISrpRegistry into line with a desired list. With enabled
 * false, Apply removes the globals and every owned rule. With enabled true, it enables the globals
 * (stopping with a problem if that is refused), writes each desired rule that is not already
 * present with matching data, and deletes owned rules no longer wanted. Verify makes the same
 * comparisons without writing and reports each difference as a problem string.
 */
using PellaNia.Core.Models;

namespace PellaNia.Core.Srp;

/// <summary>
/// 分阶段 SRP 策略应用器。三约束：
/// 1. 先写入全局设置，遇到无法覆盖的现有策略时中止；
/// 2. 增量应用——只增删差异，不先全删再重建；
/// 3. 无法精确识别的旧策略保留——只动我们自己拥有的（IsOurs=true）规则。
/// </summary>
public sealed class SrpPolicyApplier
{
    private readonly ISrpRegistry _registry;

    public SrpPolicyApplier(ISrpRegistry registry) => _registry = registry;

    /// <summary>
    /// 阶段化应用：先写入全局 DefaultLevel/TransparentEnabled，再写入缺失规则，最后移除多余规则。
    /// 幂等——重复执行不留下重复规则。
    /// </summary>
    public ApplyResult Apply(IReadOnlyList<SrpRule> desired, bool enabled)
    {
        var problems = new List<string>();
        // Only PellaNia-owned rules are considered, so foreign rules are never rewritten or
        // deleted.
        var existing = _registry.EnumerateRules().Where(r => r.IsOurs).ToList();
        // ToDictionary throws ArgumentException when two desired rules share a RuleId; this
        // happens before any registry change.
        var desiredById = desired.ToDictionary(r => r.RuleId);
        if (!enabled)
        {
            // Exceptions from WriteGlobals or DeleteRule are not caught on this path and reach the
            // caller.
            _registry.WriteGlobals(false);
            foreach (var e in existing)
            {
                _registry.DeleteRule(e.RuleId, e.Level, e.Kind);
            }
            return new ApplyResult(Written: 0, Removed: existing.Count, Kept: 0, Problems: problems);
        }

        // Phase 1: 写入全局设置（DefaultLevel=262144、TransparentEnabled=1）；存在冲突策略时中止。
        try
        {
            // Only InvalidOperationException, which the real registry throws on conflicting
            // policy, is turned into a problem; other exceptions propagate.
            _registry.WriteGlobals(true);
        }
        catch (InvalidOperationException ex)
        {
            problems.Add(ex.Message);
            return new ApplyResult(Written: 0, Removed: 0, Kept: 0, Problems: problems);
        }

        // Phase 2: 写入尚未存在或不一致的规则。
        var written = 0;
        var failed = 0;
        foreach (var rule in desired)
        {
            // A rule already present with the same ID, level, kind and data is skipped, so
            // repeated runs write nothing; one differing only in data is rewritten under the same
            // ID.
            if (existing.Any(found => found.RuleId == rule.RuleId && Matches(found, rule))) continue;
            try
            {
                _registry.WriteRule(rule);
                written++;
            }
            catch (Exception ex)
            {
                // A failed write is recorded and the loop continues, so one bad rule does not
                // block the others.
                problems.Add($"写入规则 {rule.Tag} 失败：{ex.Message}");
                failed++;
            }
        }

        // Phase 3: 清理不再需要的规则（主要是 GUID 或层级不匹配的）。
        var removed = 0;
        foreach (var e in existing)
        {
            // If a rule moves from Disallowed to Unrestricted, phase 2 writes it under the new
            // level and this deletes the old copy via e.Level. A changed pattern at the same level
            // is not deleted.
            if (!desiredById.TryGetValue(e.RuleId, out var found) ||
                found.Level != e.Level ||
                found.Kind != e.Kind)
            {
                _registry.DeleteRule(e.RuleId, e.Level, e.Kind);
                removed++;
            }
        }

        // Kept is desired minus written and failed: for 10 desired, 3 written and 1 failed, Kept is 6.
        return new ApplyResult(Written: written, Removed: removed, Kept: desired.Count - written - failed, Problems: problems);
    }

    public ApplyResult Verify(IReadOnlyList<SrpRule> desired, bool enabled)
    {
        var problems = new List<string>();
        var existing = _registry.EnumerateRules().Where(r => r.IsOurs).ToList();
        var desiredById = desired.ToDictionary(r => r.RuleId);
        if (!enabled)
        {
            if (existing.Count > 0)
            {
                problems.Add($"保护已关闭但仍存在 {existing.Count} 条 PellaNia 规则");
            }
            return new ApplyResult(Written: 0, Removed: 0, Kept: 0, Problems: problems);
        }

        foreach (var rule in desired)
        {
            if (!existing.Any(found => found.RuleId == rule.RuleId && Matches(found, rule)))
            {
                problems.Add($"规则缺失或不一致：{rule.Tag}");
            }
        }
        foreach (var found in existing)
        {
            if (!desiredById.TryGetValue(found.RuleId, out var expected) ||
                expected.Level != found.Level ||
                expected.Kind != found.Kind)
            {
                problems.Add($"存在多余规则：{found.RuleId:B}");
            }
        }

        return new ApplyResult(Written: 0, Removed: 0, Kept: desired.Count, Problems: problems);
    }

    /// <summary>
    /// Path patterns compare ignoring case; hashes compare as hex against the enumerated hex
    /// string, so a null desired hash matches only empty stored data.
    /// </summary>
    private static bool Matches(ExistingRule existing, SrpRule rule)
    {
        if (existing.Level != rule.Level || existing.Kind != rule.Kind)
        {
            return false;
        }
        return rule.Kind == SrpRuleKind.Path
            ? string.Equals(existing.ItemDataSummary, rule.PathPattern, StringComparison.OrdinalIgnoreCase)
            : string.Equals(existing.ItemDataSummary, Convert.ToHexString(rule.Hash ?? Array.Empty<byte>()), StringComparison.OrdinalIgnoreCase);
    }

    public sealed record ApplyResult(int Written, int Removed, int Kept, List<string> Problems);
}

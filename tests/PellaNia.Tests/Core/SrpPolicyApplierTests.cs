/*
 * Checks SrpPolicyApplier, which brings software restriction policy rules in the registry in line
 * with a wanted rule set through ISrpRegistry. A dry-run registry records the planned steps, an
 * in-memory one keeps rules across calls, and a failing one shows that a globals error stops
 * everything.
 */
using PellaNia.Core.Models;
using PellaNia.Core.Srp;

namespace PellaNia.Tests.Core;

public class SrpPolicyApplierTests
{
    /// <summary>
    /// The "PellaNia " friendly-name prefix is what MemoryRegistry uses to mark a rule as ours.
    /// </summary>
    private static SrpRule PathRule(string tag, string path) =>
        new() { Tag = tag, Kind = SrpRuleKind.Path, Level = SafetyLevel.Unrestricted, PathPattern = path, FriendlyName = "PellaNia " + tag };

    /// <summary>Keeps the rules it is given, as the registry would.</summary>
    private sealed class MemoryRegistry : ISrpRegistry
    {
        public List<ExistingRule> Rules { get; } = new();
        public bool? Globals;
        public IReadOnlyList<ExistingRule> EnumerateRules() => Rules.ToList();
        public void WriteRule(SrpRule rule)
        {
            // A rule is identified by id, level and kind together, so writing replaces the earlier
            // copy; hash rules store their hash as hex in place of a path.
            Rules.RemoveAll(r => r.RuleId == rule.RuleId && r.Level == rule.Level && r.Kind == rule.Kind);
            Rules.Add(new ExistingRule(rule.RuleId, rule.Level, rule.Kind, rule.PathPattern ?? Convert.ToHexString(rule.Hash!), rule.FriendlyName.StartsWith("PellaNia")));
        }
        public void DeleteRule(Guid ruleId, SafetyLevel level, SrpRuleKind kind) => Rules.RemoveAll(r => r.RuleId == ruleId && r.Level == level && r.Kind == kind);
        public void WriteGlobals(bool enable) => Globals = enable;
        public void RemoveAllOurRules() => Rules.RemoveAll(r => r.IsOurs);
    }

    [Fact]
    public void DryRunPlansEveryRuleAndGlobals()
    {
        var registry = new DryRunSrpRegistry();
        var result = new SrpPolicyApplier(registry).Apply([PathRule("a", @"C:\A\*"), PathRule("b", @"C:\B\*")], enabled: true);
        Assert.Equal(2, result.Written);
        Assert.True(registry.GlobalsEnabled);
        // Globals are set before any rule is written.
        Assert.Equal(["globals", "write-rule", "write-rule"], registry.Ops.Select(o => o.Op));
    }

    [Fact]
    public void ApplyKeepsMatchingRulesRemovesStaleOnesAndLeavesForeignRules()
    {
        var registry = new MemoryRegistry();
        var foreign = new ExistingRule(Guid.NewGuid(), SafetyLevel.Disallowed, SrpRuleKind.Path, @"C:\X", false);
        registry.Rules.Add(foreign);
        var applier = new SrpPolicyApplier(registry);
        applier.Apply([PathRule("a", @"C:\A\*"), PathRule("old", @"C:\Old\*")], true);

        // Compared with the first apply, the same path in other case is kept, the new rule is
        // written and the stale one removed, while the foreign rule that is not ours stays. Verify
        // then reports one problem for the one rule whose path differs.
        var second = applier.Apply([PathRule("a", @"c:\a\*"), PathRule("new", @"C:\New\*")], true);
        Assert.Equal((1, 1, 1), (second.Written, second.Removed, second.Kept));
        Assert.Contains(foreign, registry.Rules);
        Assert.Empty(applier.Verify([PathRule("a", @"C:\A\*"), PathRule("new", @"C:\New\*")], true).Problems);
        Assert.Single(applier.Verify([PathRule("a", @"C:\Other\*"), PathRule("new", @"C:\New\*")], true).Problems);

        // Disabling with no rules removes both of ours and writes globals off.
        var off = applier.Apply([], enabled: false);
        Assert.Equal(2, off.Removed);
        Assert.Equal([foreign], registry.Rules);
        Assert.False(registry.Globals);
    }

    [Fact]
    public void ConflictingGlobalsAbortBeforeAnyRule()
    {
        var registry = new ThrowingGlobals();
        // The globals error becomes a problem and no rule is written.
        var result = new SrpPolicyApplier(registry).Apply([PathRule("a", @"C:\A\*")], true);
        Assert.Equal(0, result.Written);
        Assert.Single(result.Problems);
        Assert.Empty(registry.Rules);
    }

    private sealed class ThrowingGlobals : ISrpRegistry
    {
        public List<SrpRule> Rules { get; } = new();
        public IReadOnlyList<ExistingRule> EnumerateRules() => [];
        public void WriteRule(SrpRule rule) => Rules.Add(rule);
        public void DeleteRule(Guid ruleId, SafetyLevel level, SrpRuleKind kind) { }
        public void WriteGlobals(bool enable) => throw new InvalidOperationException("检测到现有软件限制策略");
        public void RemoveAllOurRules() { }
    }

    [Fact]
    public void RegistryKeyNamesAreTheSaferSubkeys()
    {
        // 262144 and 0 are the SRP level values for Unrestricted and Disallowed.
        Assert.Equal("262144", SrpRegistryConstants.LevelKey(SafetyLevel.Unrestricted));
        Assert.Equal("0", SrpRegistryConstants.LevelKey(SafetyLevel.Disallowed));
        Assert.Equal(("Paths", "Hashes"), (SrpRegistryConstants.KindKey(SrpRuleKind.Path), SrpRegistryConstants.KindKey(SrpRuleKind.Hash)));
    }
}

/*
 * Contract for reading and changing software restriction policy rules kept in the registry. A
 * deletion identifies its rule by id, safety level and kind together.
 */
using System;
using System.Collections.Generic;
using PellaNia.Core.Models;

namespace PellaNia.Core.Srp;

/// <summary>
/// 对 SRP（软件限制策略）注册表规则的窄封装。
/// </summary>
public interface ISrpRegistry
{
    IReadOnlyList<ExistingRule> EnumerateRules();
    void WriteRule(SrpRule rule);
    void DeleteRule(Guid ruleId, SafetyLevel level, SrpRuleKind kind);
    void WriteGlobals(bool enable);
    void RemoveAllOurRules();
}

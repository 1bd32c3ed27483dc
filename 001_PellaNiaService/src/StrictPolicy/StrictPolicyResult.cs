using PellaNia.Core.Protocol;

namespace PellaNia.Service.StrictPolicy;

/// <summary>严格保护操作的结果与操作后的状态。</summary>
public sealed record StrictPolicyResult(bool Success, string Message, StrictPolicyView Status);

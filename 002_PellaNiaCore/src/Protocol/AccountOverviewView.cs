using System;

namespace PellaNia.Core.Protocol;

/// <summary>
/// Account overview for the main page and account dialog.
/// </summary>
public sealed record AccountOverviewView
{
    public string FamilyId { get; init; } = "";
    public string FamilyName { get; init; } = "";
    public string PlanTier { get; init; } = "free";
    public string PlanName { get; init; } = "免费版";
    /// <summary>
    /// Null when the plan carries no expiry date.
    /// </summary>
    public DateTime? ExpiresAtUtc { get; init; }
    public int AiTrialUsed { get; init; }
    public int AiTrialRemaining { get; init; }
    /// <summary>
    /// Defaults to 10 trial calls when the server omits the quota.
    /// </summary>
    public int AiTrialQuota { get; init; } = 10;
    public int TotalAiUsed { get; init; }
    /// <summary>
    /// Counts AI calls made after the trial quota ran out, reported separately from TotalAiUsed.
    /// </summary>
    public int AiOverQuotaUsed { get; init; }
    public bool BillingEnforced { get; init; }
    public int DeviceCount { get; init; }
    public string HubUrl { get; init; } = "";
    /// <summary>Whether the cloud instance has WeChat Pay credentials configured. The view
    /// exposes no key or appId, just whether paid promotions can be used.</summary>
    public bool WeChatPayConfigured { get; init; }
}

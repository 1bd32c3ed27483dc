namespace PellaNia.Core.Protocol;

/// <summary>
/// Sanitized cloud-wide defaults for edit controls. Secrets are never returned; for secrets
/// stored on the server, a flag tells whether they exist and the value stays out of this payload.
/// </summary>
public sealed record CloudAdminConfigView
{
    /// <summary>
    /// Defaults to "none" so a payload that omits the channel reads as push disabled rather than as
    /// an empty channel name.
    /// </summary>
    public string PushChannel { get; init; } = "none";
    public string WeChatAppId { get; init; } = "";
    public bool WeChatAppSecretSet { get; init; }
    public string WeChatTemplateId { get; init; } = "";
    public string WeChatRecipientOpenId { get; init; } = "";

    public string LlmProvider { get; init; } = "dashscope";
    public string LlmBaseUrl { get; init; } = "";
    public string LlmModel { get; init; } = "qwen-plus";
    public bool LlmEnableSearch { get; init; } = true;
    public int LlmTimeoutSeconds { get; init; } = 10;
    /// <summary>
    /// True only when a key is stored on the server; the key itself never travels in this view.
    /// </summary>
    public bool LlmApiKeySet { get; init; }
}

/// <summary>
/// Partial update for cloud-wide defaults. null means unchanged.
/// </summary>
public sealed record SaveCloudAdminConfigPayload
{
    public string? PushChannel { get; init; }
    public string? WeChatAppId { get; init; }
    /// <summary>
    /// Write-only: sending a value replaces the stored secret, while null leaves it as is.
    /// </summary>
    public string? WeChatAppSecret { get; init; }
    public string? WeChatTemplateId { get; init; }
    public string? WeChatRecipientOpenId { get; init; }

    public string? LlmProvider { get; init; }
    public string? LlmBaseUrl { get; init; }
    public string? LlmModel { get; init; }
    public bool? LlmEnableSearch { get; init; }
    /// <summary>
    /// Nullable so an omitted timeout keeps the stored value instead of overwriting it with zero.
    /// </summary>
    public int? LlmTimeoutSeconds { get; init; }
    public string? LlmApiKey { get; init; }
}

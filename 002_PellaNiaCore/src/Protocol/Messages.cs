using System.Text.Json;

namespace PellaNia.Core.Protocol;

/// <summary>
/// Approval state of an installation. It does not supervise the install path (nothing is
/// blocked), but follows the requestId and reports, per SID, whether the install started and finished.
/// </summary>
public sealed record InstallationStateView(
    Core.Models.RequestStatus ApprovalStatus,
    bool CanStart,
    bool? Started,
    bool Completed,
    int? ExitCode,
    bool ApplicationsAllowed,
    string Message,
    bool NeedsReview = false,
    bool InstallAsOriginalUser = false,
    // State in the cloud-automatic execution chain; set only for cloud-automatic approved requests, otherwise null.
    bool CloudAutomatic = false,
    string? CloudExecutionState = null);

// Request and reply envelopes and payload records travel as JSON.

public sealed class PipeRequest
{
    /// <summary>
    /// An empty Type is the default when the field is absent from the JSON.
    /// </summary>
    public string Type { get; set; } = "";
    /// <summary>
    /// Null when the request carries no payload; handlers deserialize it to their own payload
    /// record.
    /// </summary>
    public JsonElement? Payload { get; set; }
    // Password carried separately in the envelope for protected operations; other clients leave it null.
    public string? Password { get; set; }
}

public sealed class PipeReply
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public JsonElement? Data { get; set; }

    /// <summary>
    /// Data is serialized with web defaults (camelCase names), so clients must read camelCase keys;
    /// an anonymous object { count = 2 } arrives as {"count":2}.
    /// </summary>
    public static PipeReply Success(object data) => new() { Ok = true, Data = JsonSerializer.SerializeToElement(data, JsonOpts) };
    /// <summary>
    /// Fail leaves Data null; callers check Ok before reading Data or Error.
    /// </summary>
    public static PipeReply Fail(string error) => new() { Ok = false, Error = error };

    /// <summary>
    /// Declared after Success but static field initializers run before any static member is used, so
    /// JsonOpts is set when Success first runs.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);
}

/// <summary>Payload of a VirusTotal API key check.</summary>
public sealed record TestVirusTotalPayload(string ApiKey);

/// <summary>Summary of one log file included in the diagnostics export.</summary>
public sealed record DiagnosticsLogFile
{
    public string FileName { get; init; } = "";
    /// <summary>
    /// Size before truncation; when Truncated is true, Content is shorter than this.
    /// </summary>
    public long OriginalBytes { get; init; }
    public bool Truncated { get; init; }
    public string Content { get; init; } = "";
}

/// <summary>
/// Privacy-safe configuration summary in the diagnostics export: keys, tokens and the password
/// appear only as flags, next to the bound family name, protection settings and the cloud line
/// (pushChannel: "none" | "relay" | "direct"). The VirusTotal API key appears only as the
/// hasVirusTotalApiKey flag; its value never goes into the export.
/// </summary>
public sealed record DiagnosticsConfigSummary
{
    /// <summary>
    /// Only a prefix of the machine id goes into the export, never the full value.
    /// </summary>
    public string MachineIdPrefix { get; init; } = "";
    public string MachineName { get; init; } = "";
    public string CloudBaseUrl { get; init; } = "";
    public bool CloudConnected { get; init; }
    public bool HasFamilyKey { get; init; }
    public bool HasDeviceToken { get; init; }
    public bool HasGuardianPassword { get; init; }
    public string BoundFamilyName { get; init; } = "";
    public bool ProtectionEnabled { get; init; }
    public bool WatchdogEnabled { get; init; }
    public bool AutoAllowWhitelistedInstallers { get; init; }
    public bool StrictLocalAppData { get; init; }
    public bool BlockRemovableDrives { get; init; }
    public bool ApproveAllInstalls { get; init; }
    public bool AutoUpdateEnabled { get; init; }
    public int TempPermitMinutes { get; init; }
    public int RequestExpiresHours { get; init; }
    /// <summary>
    /// Defaults to "none" when no cloud line is set; other values are "relay" or "direct".
    /// </summary>
    public string PushChannel { get; init; } = "none";
    public bool DirectPushReady { get; init; }
    public bool HasVirusTotalApiKey { get; init; }
}

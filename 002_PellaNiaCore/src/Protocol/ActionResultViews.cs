/*
 * Plain data records for a diagnostics snapshot, an update check outcome and update progress, with
 * no logic of their own. Defaults keep every string and list non-null when a field is left unset.
 */
namespace PellaNia.Core.Protocol;

public sealed record DiagnosticsSnapshotView
{
    public DateTime GeneratedAtUtc { get; init; }
    public string AppVersion { get; init; } = "";
    public string OsVersion { get; init; } = "";
    public string RuntimeVersion { get; init; } = "";
    public string StrictMode { get; init; } = "off";
    public string StrictPausedUntilUtc { get; init; } = "";
    public bool ProtectionActive { get; init; }
    public int WhitelistCount { get; init; }
    public int PendingRequestCount { get; init; }
    public int RecentEventCount { get; init; }
    /// <summary>
    /// Because this is marked required, an object initializer that omits Config does not compile,
    /// so every snapshot carries a config summary.
    /// </summary>
    public required DiagnosticsConfigSummary Config { get; init; }
    /// <summary>
    /// Record equality compares these lists by reference, so two snapshots holding equal events are
    /// unequal unless they share the same list instances.
    /// </summary>
    public List<Models.BlockedEvent> RecentEvents { get; init; } = [];
    public List<InstallRequestView> RecentRequests { get; init; } = [];
    public List<DiagnosticsLogFile> LogFiles { get; init; } = [];
}

public sealed record UpdateCheckView
{
    public string CurrentVersion { get; init; } = "";
    public string LatestVersion { get; init; } = "";
    public bool HasUpdate { get; init; }
    public long FileSize { get; init; }
    public string ReleaseNotes { get; init; } = "";
    public bool Mandatory { get; init; }
    public string Message { get; init; } = "";
}

public sealed record UpdateProgressView
{
    public string State { get; init; } = "idle";
    public int Percent { get; init; }
    public string TargetVersion { get; init; } = "";
    public string Message { get; init; } = "";
    public string Error { get; init; } = "";
}

namespace PellaNia.Service.StrictInstall;

internal sealed partial class ControlledDeployment
{
    /// <summary>
    /// Nullable installer fields stay null when installer process details were not captured; the
    /// worker's own identity is always recorded.
    /// </summary>
    private sealed record WorkerEvidence(
        string RequestId,
        string AdministratorSid,
        int SessionId,
        int WorkerProcessId,
        int? InstallerProcessId,
        bool IsSystem,
        DateTime RecordedAtUtc,
        string InstallerUserSid,
        bool? InstallerIsSystem);

    /// <summary>
    /// Claim, queue and worker state are tracked separately, so an attempt can be claimed without
    /// running.
    /// </summary>
    internal sealed record Attempt(
        bool Claimed,
        bool Queued,
        bool WorkerRunning,
        DateTime? ClaimedAtUtc,
        StrictInstallLauncher.InstallResult Result);

    private sealed record ProtectionState(
        string Mode,
        string UserSid,
        string PendingPolicy);
}

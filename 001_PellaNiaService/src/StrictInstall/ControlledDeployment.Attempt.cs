/*
 * Declares two nested immutable records: a snapshot of an install attempt's status flags, with an
 * optional claim time and result, and a protection mode tied to one user SID.
 */
namespace PellaNia.Service.StrictInstall;

internal sealed partial class ControlledDeployment
{
    internal sealed record Attempt(
        bool Claimed,
        bool Queued,
        bool WorkerRunning,
        DateTime? ClaimedAtUtc,
        StrictInstallLauncher.InstallResult? Result);

    private sealed record ProtectionState(
        string Mode,
        string UserSid,
        string? PendingPolicy);
}

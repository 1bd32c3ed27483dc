/*
 * Declares immutable record types that carry request payloads, a password-check result, launch
 * data and a configuration snapshot as plain data, with value equality and no behaviour or shared
 * state.
 */
using System.Text.Json;

namespace PellaNia.Core.Protocol;

public sealed record SetPasswordPayload(string NewPassword);
public sealed record VerifyPasswordResult(bool Valid);
public sealed record ApproveByCodePayload(string RequestId, string Code);
public sealed record RequestIdPayload(string RequestId);
public sealed record RunRequestPayload(string EventId);
/// <summary>
/// Background defaults to false, so callers may pass only the request and the staged path.
/// </summary>
public sealed record StrictCodeLaunchData(InstallRequestView Request, string StagedPath, bool Background = false);

/// <summary>
/// Members marked required must be set in the object initializer or the code does not compile; the
/// others fall back to false, null or the given default.
/// </summary>
public sealed record ConfigView
{
    public required string MachineId { get; init; }
    public required string MachineName { get; init; }
    public string? CloudBaseUrl { get; init; }
    public bool FamilyKeySet { get; init; }
    public bool DeviceTokenSet { get; init; }
    public string? BoundFamilyName { get; init; }
    public bool CloudAutomaticApprovalEnabled { get; init; }
    /// <summary>
    /// Holds "unknown" when the initializer leaves it unset, so it is never null by default.
    /// </summary>
    public string RemoteDeploymentStatus { get; init; } = "unknown";
    public required bool ProtectionEnabled { get; init; }
    public required bool WatchdogEnabled { get; init; }
    public required bool AutoAllowWhitelistedInstallers { get; init; }
    public required bool StrictLocalAppData { get; init; }
    public required bool BlockRemovableDrives { get; init; }
    public required int TempPermitMinutes { get; init; }
    public required int RequestExpiresHours { get; init; }
    public required bool PasswordSet { get; init; }
    public required bool CloudReady { get; init; }
    public required string PushChannel { get; init; }
    public bool PushReady { get; init; }
    public required bool ApproveAllInstalls { get; init; }
    public bool VirusTotalSet { get; init; }
}

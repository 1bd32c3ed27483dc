/*
 * Holds the JSON-serialized models for blocked launches, newly found software, app settings and
 * install requests. It also defines the signed-off remote install plan, and turns installer run
 * facts into a display phase and failure text. Readiness flags are computed and marked JsonIgnore,
 * so they are derived after each load from the stored fields rather than saved. RemoteInstallPlan
 * hashes its own serialized form, so any change to a plan field yields a different digest.
 */
using System.IO;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using PellaNia.Core.Cloud;

namespace PellaNia.Core.Models;

/// <summary>
/// Id defaults to a new GUID as 32 hex digits without hyphens ("N" format), and Time defaults to
/// local time when the object is constructed.
/// </summary>
public sealed class BlockedEvent
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime Time { get; set; } = DateTime.Now;
    public string FilePath { get; set; } = "";
    public string ProcessName { get; set; } = "";
    public string? UserSid { get; set; }
    public bool RunOnly { get; set; }
    public string? RunApprovalUnavailableReason { get; set; }
    public bool SilentBackground { get; set; }
    public BlockAction Action { get; set; }
    public string Source { get; set; } = "Policy";
    public string? SoftwareName { get; set; }
    public string? WhitelistEntryName { get; set; }
    public string? RequestId { get; set; }
}

public sealed class NewSoftwareEvent
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime Time { get; set; } = DateTime.Now;
    public string DisplayName { get; set; } = "";
    public string RegistryKey { get; set; } = "";
    public string? Publisher { get; set; }
    public string? Version { get; set; }
    public string? InstallLocation { get; set; }
    public bool WhitelistMatch { get; set; }
    public string? WhitelistEntryName { get; set; }
    public string? RequestId { get; set; }
}

public sealed class AppConfig
{
    public string? CloudBaseUrl { get; set; }
    public string? FamilyKey { get; set; }
    public string? DeviceToken { get; set; }
    public string? BoundFamilyName { get; set; }
    public bool CloudAutomaticApprovalEnabled { get; set; }

    /// <summary>
    /// True only when the flag is on, at least one of FamilyKey or DeviceToken is nonblank, and
    /// CloudApprovalContract.IsEndpoint accepts the base URL; lacking any one of these leaves it
    /// false.
    /// </summary>
    [JsonIgnore]
    public bool CloudAutomaticReady => CloudAutomaticApprovalEnabled &&
        (!string.IsNullOrWhiteSpace(FamilyKey) || !string.IsNullOrWhiteSpace(DeviceToken)) &&
        CloudApprovalContract.IsEndpoint(CloudBaseUrl);
    public bool ProtectionEnabled { get; set; }
    /// <summary>
    /// System.Text.Json builds the object before setting properties, so a saved config keeps its
    /// stored id, while a file lacking MachineId gets a fresh one on every load.
    /// </summary>
    public string MachineId { get; set; } = Guid.NewGuid().ToString("N");
    public string MachineName { get; set; } = Environment.MachineName;
    public bool WatchdogEnabled { get; set; } = true;
    public bool StrictLocalAppData { get; set; }
    public bool AutoAllowWhitelistedInstallers { get; set; } = true;
    public int TempPermitMinutes { get; set; } = 30;
    public int RequestExpiresHours { get; set; } = 48;
    public bool BlockRemovableDrives { get; set; }
    public string? GuardianPasswordHash { get; set; }
    public string PushChannel { get; set; } = "none";
    public string? PushServerChanKey { get; set; }
    public string? PushPushPlusToken { get; set; }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so each channel is paired with its own credential:
    /// "serverchan" needs PushServerChanKey, "pushplus" needs PushPushPlusToken, matched
    /// case-insensitively; "none" or any other channel gives false.
    /// </summary>
    [JsonIgnore]
    public bool DirectPushReady =>
        PushChannel.Equals("serverchan", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(PushServerChanKey) ||
        PushChannel.Equals("pushplus", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(PushPushPlusToken);
    public string? VirusTotalApiKey { get; set; }
    public bool AutoUpdateEnabled { get; set; } = true;
    public bool ApproveAllInstalls { get; set; }
    public DateTime UpdatedAt { get; set; } = DateTime.Now;

    /// <summary>
    /// A shallow copy is enough because every property is a string, bool, int or DateTime, so the
    /// copy shares no mutable state; MachineId is copied, not regenerated.
    /// </summary>
    public AppConfig Clone() => (AppConfig)MemberwiseClone();
}

// The installer process and the visible guide need different diagnostics at
// different times (“starting”, then “running”, then a terminal result).  Keep
// the phase interpretation here so that every surface makes the same promise.
public static class InstallationProgress
{
    /// <summary>
    /// Shown after a failed install; it tells the user to read the installer's message or fetch a
    /// proper package and resubmit, and states that the failed request cannot simply allow the
    /// program.
    /// </summary>
    public const string FailureNextStep =
        "请先查看安装器的提示。若提示已有新版，请关闭这条旧申请，到白名单扫描页面确认已有软件；其他失败请从官方来源取得适用的安装包，再由老人账户重新提交申请。此失败申请不能直接放行程序。";

    // A run that has started but still needs review stays Unconfirmed rather
    // than Failed; an exit code of 0, 1641 or 3010 is also only Unconfirmed
    // until the installation is known to be complete.
    public static InstallationPhase Phase(bool? started, bool completed, int? exitCode, bool allowed, bool needsReview = false)
    {
        // Completion outranks everything else. Otherwise an exit code decides: started=true,
        // exitCode=3010 gives Unconfirmed, exitCode=5 gives Failed.
        if (completed) return allowed ? InstallationPhase.Ready : InstallationPhase.Succeeded;
        if (exitCode.HasValue)
            return exitCode.Value is 0 or 1641 or 3010
                ? InstallationPhase.Unconfirmed
                : InstallationPhase.Failed;
        // started==false counts as Failed only when no exit code was seen; a null started with no
        // code and no review gives NotStarted.
        if (started == false) return InstallationPhase.Failed;
        if (needsReview) return InstallationPhase.Unconfirmed;
        return started == true ? InstallationPhase.Installing : InstallationPhase.NotStarted;
    }

    // Never collapse installer diagnostics into a bare code: show the nonblank
    // human message plus the exact code.
    public static string FailureDetails(int? exitCode, string? message)
    {
        string cause = string.IsNullOrWhiteSpace(message)
            ? "安装程序没有报告成功，请查看安装器的提示了解具体原因。"
            : message.Trim();
        // The uint cast prints negative codes as unsigned hex, so -2147024891 appears as
        // 0x80070005 and 3010 as 0x00000BC2; with no code only the message is returned.
        return cause + (exitCode.HasValue ? $"\n错误码：{exitCode.Value}（0x{(uint)exitCode.Value:X8}）" : "");
    }
}

public sealed class InstallRequest
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string SoftwareName { get; set; } = "";
    public string FilePath { get; set; } = "";
    public string? OriginalFileName { get; set; }
    public string? OriginalSourcePath { get; set; }
    public string? UserSid { get; set; }
    public bool RequiresGuardianInstall { get; set; }
    public bool RunOnly { get; set; }
    public RequestApprovalMode ApprovalMode { get; set; }
    public string? ApprovalMachineId { get; set; }
    public DateTime? CloudApprovalExpiresAtUtc { get; set; }
    public CloudExecutionResult? CloudExecutionResult { get; set; }
    public DateTime? CloudResultSyncedAtUtc { get; set; }
    public InstallationReview? InstallationReview { get; set; }

    public RemoteInstallPlan? RemoteInstallPlan { get; set; }
    public string? RemoteInstallPlanDigest { get; set; }

    public bool InstallAsOriginalUser { get; set; }
    public DateTime? UserInstallCodeExpiresUtc { get; set; }
    public string? RemoteDeploymentAuthorizationId { get; set; }
    public bool RemoteDeploymentApproved { get; set; }
    /// <summary>
    /// Derived from the authorization id being present, not from RemoteDeploymentApproved, so a
    /// remote request counts as remote before it is approved.
    /// </summary>
    [JsonIgnore] public bool RemoteDeployment => RemoteDeploymentAuthorizationId != null;
    public bool DirectDeployment { get; set; }
    public DateTime? DirectCodeExpiresAt { get; set; }
    public bool DirectCodeDelivered { get; set; }
    public long FileSize { get; set; }
    public string Sha256 { get; set; } = "";
    public string? PublisherHint { get; set; }
    public bool WhitelistMatch { get; set; }
    public RequestStatus Status { get; set; } = RequestStatus.Pending;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime? DecidedAt { get; set; }
    public string? GuardianNote { get; set; }
    public DateTime? PermitExpiresAt { get; set; }
    public string? ApprovalCode { get; set; }
    public int WrongCodeTries { get; set; }
    public SoftwareReport? Report { get; set; }
    public AiSafetyAssessment? AiAssessment { get; set; }
    public DateTime? InstalledAt { get; set; }
    public DateTime? LastSyncedAt { get; set; }

    /// <summary>
    /// Needs Approved status and a set expiry that local DateTime.Now has not passed; the end time
    /// itself still counts as active.
    /// </summary>
    [JsonIgnore] public bool IsPermitActive => Status == RequestStatus.Approved && PermitExpiresAt is { } until && DateTime.Now <= until;
    /// <summary>
    /// Pending and Approved are not among these six statuses, so requests in those states still
    /// count as open.
    /// </summary>
    [JsonIgnore] public bool IsTerminal => Status is RequestStatus.Installed or RequestStatus.Rejected or RequestStatus.Expired or RequestStatus.Failed or RequestStatus.Cancelled or RequestStatus.RunAllowed;
}

/// <summary>
/// A positional record, so equality compares every field; the plan binds one authorization to a
/// package hash and size, a user, a scope and an expiry.
/// </summary>
public sealed record RemoteInstallPlan(
    int SchemaVersion,
    string AuthorizationId,
    string PackageSha256,
    long PackageSize,
    string UserSid,
    InstallScope Scope,
    InstallerEngine Engine,
    InstallPresentation Presentation,
    string TargetDirectory,
    string ProductName,
    string Publisher,
    string ProductVersion,
    DateTime ExpiresUtc)
{
    public const int CurrentSchema = 1;

    // JsonSerializer is deterministic for this fixed property order.
    public string Digest() => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(this)));
    /// <summary>
    /// This and PresentationText are JsonIgnore, so they stay out of the bytes that Digest hashes;
    /// changing their wording leaves the 64-character uppercase hex digest unchanged.
    /// </summary>
    [JsonIgnore] public string ScopeText => Scope == InstallScope.AllUsers
        ? "所有 Windows 账户"
        : "仅当前老人账户";
    [JsonIgnore] public string PresentationText => Presentation == InstallPresentation.Background
        ? "后台安装并核验"
        : "老人当前桌面的安装向导";
}

/// <summary>
/// Names one application found on disk, identified by its path and SHA-256.
/// </summary>
public sealed record RemoteInstallApplication(
    string Id,
    string Name,
    string Path,
    string Sha256);

/// <summary>
/// The Answers array is compared by reference in record equality, so two interactions with equal
/// answer texts in separate arrays are not equal.
/// </summary>
public sealed record InstallInteraction(
    string Id,
    string Message,
    string[] Answers);

/*
 * Static rules for the cloud approval path decide whether an endpoint URL is acceptable and
 * whether an outgoing submission is well formed. They also decide whether a decision fetched from
 * the cloud belongs to a pending local request. Kind and FileType derive, from a local
 * InstallRequest, the same values a submission carries, so Matches can compare them field by field
 * against the decision. IsFinal and Progress map state strings onto a 0–4 scale.
 */
using PellaNia.Core.Models;

namespace PellaNia.Core.Cloud;

public static class CloudApprovalContract
{
    public static bool IsEndpoint(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || (uri.IsLoopback && uri.Scheme == Uri.UriSchemeHttp)) && uri.UserInfo.Length == 0 && uri.Query.Length == 0 && uri.Fragment.Length == 0;
    public static bool IsAutomatic(InstallRequest request) => request.ApprovalMode == RequestApprovalMode.CloudAutomatic;
    public static bool ValidSubmission(CloudSubmitRequest request, DateTime utcNow)
    {
        // Legacy submissions skip every check below.
        if (request.ApprovalMode == RequestApprovalMode.Legacy) return true;
        // Both ids must be 32-hex "N" GUIDs and the hash 64 hex characters. Creation may be at
        // most two minutes ahead of utcNow, and expiry must be in the future and at most seven
        // days after creation. The file name must be 1–260 characters with no slashes, colons or
        // control characters.
        if (request.ApprovalMode != RequestApprovalMode.CloudAutomatic || !Guid.TryParseExact(request.RequestId, "N", out _) || !Guid.TryParseExact(request.MachineId, "N", out _)
            || request.Sha256 is not { Length: 64 } || !request.Sha256.All(Uri.IsHexDigit) || request.FileSize <= 0
            || request.InstallationReview is { IsValid: false } || !ValidSid(request.TargetUserSid)
            || request.CreatedAt == default || request.CreatedAt.ToUniversalTime() > utcNow.AddMinutes(2) || request.ExpiresAt is not { } expires
            || expires.ToUniversalTime() <= utcNow || expires.ToUniversalTime() > request.CreatedAt.ToUniversalTime().AddDays(7)
            || string.IsNullOrWhiteSpace(request.FileName) || request.FileName.Length > 260 || request.FileName.Any(c => c is '\\' or '/' or ':' || char.IsControl(c)))
            return false;
        // Install needs remote deployment, type msi or exe matching the name's extension, and a
        // GUID authorization generation. Run needs a plain exe with neither. Any other kind fails.
        return request.RequestKind switch
        {
            ApprovalRequestKind.Install => request.RemoteDeployment && request.FileType is "msi" or "exe"
                && request.FileName.EndsWith("." + request.FileType, StringComparison.OrdinalIgnoreCase)
                && Guid.TryParseExact(request.AuthorizationGeneration, "N", out _),
            ApprovalRequestKind.Run => !request.RemoteDeployment && request.AuthorizationGeneration is null
                && request.FileType == "exe" && request.FileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase),
            _ => false
        };
    }
    /// <summary>
    /// All fields must agree, and the decision's expiry must equal the local expiry exactly in UTC.
    /// The decision time must lie between creation minus two minutes and now plus two minutes, and
    /// before expiry. Status must be Approved or Rejected, with no InstallCode.
    /// </summary>
    public static bool Matches(InstallRequest request, CloudDecision decision, string machineId, string currentSid, DateTime utcNow) =>
        IsAutomatic(request) && request.Status == RequestStatus.Pending && request.ApprovalMachineId == machineId
        && decision.MachineId == machineId && request.Id == decision.RequestId && decision.ApprovalMode == request.ApprovalMode
        && decision.RequestKind == Kind(request) && decision.TargetUserSid == request.UserSid && request.UserSid == currentSid
        && decision.AuthorizationGeneration == request.RemoteDeploymentAuthorizationId
        && decision.InstallationReview == request.InstallationReview && decision.RemoteDeployment == request.RemoteDeployment
        && decision.FileType == FileType(request) && decision.FileSize == request.FileSize
        && string.Equals(decision.Sha256, request.Sha256, StringComparison.OrdinalIgnoreCase)
        && request.CloudApprovalExpiresAtUtc is { } localExpires && utcNow < localExpires.ToUniversalTime()
        && decision.ExpiresAt?.ToUniversalTime() == localExpires.ToUniversalTime()
        && decision.DecidedAt is { } decided && decided.ToUniversalTime() >= request.CreatedAt.ToUniversalTime().AddMinutes(-2)
        && decided.ToUniversalTime() <= utcNow.AddMinutes(2) && decided.ToUniversalTime() < localExpires.ToUniversalTime()
        && (decision.Status is "Approved" or "Rejected") && decision.InstallCode is null;
    public static ApprovalRequestKind Kind(InstallRequest request) => request.RunOnly ? ApprovalRequestKind.Run : ApprovalRequestKind.Install;
    /// <summary>
    /// Run-only requests are always "exe". Otherwise, for example, "Setup.MSI" gives "msi", and a
    /// name without an extension falls back to "msi".
    /// </summary>
    public static string FileType(InstallRequest request) => request.RunOnly ? "exe" : Path.GetExtension(request.OriginalFileName ?? request.FilePath) is { Length: > 0 } ext ? ext.TrimStart('.').ToLowerInvariant() : "msi";
    public static bool IsFinal(string? state) => state is "Ready" or "RebootRequired" or "Failed" or "NeedsReview" or "Expired" or "Cancelled";
    /// <summary>
    /// Queued maps to 1, Installing or WaitingForUser to 2, Verifying to 3, any final state to 4,
    /// and anything else, including null, to 0.
    /// </summary>
    public static int Progress(string? state) => state switch { "Queued" => 1, "Installing" or "WaitingForUser" => 2, "Verifying" => 3, _ when IsFinal(state) => 4, _ => 0 };
    /// <summary>
    /// Only eight-part SIDs beginning S-1-5-21 followed by four unsigned 32-bit numbers pass, such
    /// as S-1-5-21-1-2-3-1001. Null fails.
    /// </summary>
    private static bool ValidSid(string? sid)
    {
        var parts = sid?.Split('-');
        return parts?.Length == 8 && parts[0] == "S" && parts[1] == "1" && parts[2] == "5" && parts[3] == "21" && parts.Skip(4).All(p => uint.TryParse(p, out _));
    }
}

public sealed record CloudRemoteCommand(string CommandId, string DeviceId, string Action, int Minutes, string? Payload = null);

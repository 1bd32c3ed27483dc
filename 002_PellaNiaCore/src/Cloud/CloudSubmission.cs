/*
 * Defines three immutable data records: a submission describing a file and its approval context,
 * the decision that answers it, and the reply to a submit call. CloudDecision repeats the
 * request's RequestId, MachineId, Sha256, FileSize and approval fields, so a decision can be
 * matched to its request by those values. All properties are init-only, so values are fixed at
 * creation or copied with a with-expression.
 */
using System.Text.Json.Serialization;
using PellaNia.Core.Models;

namespace PellaNia.Core.Cloud;

public sealed record CloudSubmitRequest
{
    /// <summary>
    /// Non-nullable strings default to empty, so an unset identifier reads as "" rather than null.
    /// </summary>
    public string MachineId { get; init; } = "";
    public string MachineName { get; init; } = "";
    public string RequestId { get; init; } = "";

    public string SoftwareName { get; init; } = "";
    public string FileName { get; init; } = "";
    public string Sha256 { get; init; } = "";
    public long FileSize { get; init; }
    public string? PublisherHint { get; init; }

    public bool WhitelistMatch { get; init; }
    public bool RemoteDeployment { get; init; }
    public RequestApprovalMode ApprovalMode { get; init; }
    public ApprovalRequestKind RequestKind { get; init; }
    public string? TargetUserSid { get; init; }
    public string? AuthorizationGeneration { get; init; }
    public string? FileType { get; init; }

    public InstallationReview? InstallationReview { get; init; }
    public string? FileLocationCategory { get; init; }
    public string? VersionInfo { get; init; }

    /// <summary>
    /// CreatedAt is non-nullable and holds DateTime.MinValue when never set; ExpiresAt stays null
    /// when no expiry is given.
    /// </summary>
    public DateTime CreatedAt { get; init; }
    public DateTime? ExpiresAt { get; init; }
}

public sealed record CloudDecision
{
    public string RequestId { get; init; } = "";
    public string MachineId { get; init; } = "";
    public string Sha256 { get; init; } = "";
    public long FileSize { get; init; }
    public bool RemoteDeployment { get; init; }
    public RequestApprovalMode ApprovalMode { get; init; }
    public ApprovalRequestKind RequestKind { get; init; }
    public string? TargetUserSid { get; init; }
    public string? AuthorizationGeneration { get; init; }
    public string? FileType { get; init; }
    public InstallationReview? InstallationReview { get; init; }
    public DateTime? ExpiresAt { get; init; }

    public string? InstallCode { get; init; }

    /// <summary>
    /// Status is a plain string, not an enum, so any value is accepted, and it is empty until set.
    /// </summary>
    public string Status { get; init; } = "";
    public DateTime? DecidedAt { get; init; }
    public string? GuardianNote { get; init; }
    public AiSafetyAssessment? AiAssessment { get; init; }
}

public sealed record CloudSubmitResponse
{
    public bool Ok { get; init; }
    public string? Message { get; init; }
    public AiSafetyAssessment? AiAssessment { get; init; }
}

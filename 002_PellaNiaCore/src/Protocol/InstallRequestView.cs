/*
 * Builds a read-only, init-only snapshot of an install request for the protocol layer. From copies
 * an InstallRequest field by field, with two changes: the file path is reduced when a guardian
 * performs the install, and the cloud execution result is flattened into two nullable strings.
 * Some members are never set by From and keep their default values.
 */
using PellaNia.Core.Cloud;
using PellaNia.Core.Models;
using System;
using System.Collections.Generic;
using System.IO;

namespace PellaNia.Core.Protocol;

public sealed record InstallRequestView
{
    public string Id { get; init; } = "";
    public string SoftwareName { get; init; } = "";
    /// <summary>
    /// When RequiresGuardianInstall is true this holds only a file name, not a full path. For
    /// example, FilePath "C:\staging\abc.exe" with a null OriginalFileName yields "abc.exe".
    /// Otherwise the request's full path is copied.
    /// </summary>
    public string FilePath { get; init; } = "";
    public string Sha256 { get; init; } = "";
    public RequestStatus Status { get; init; }
    public DateTime CreatedAt { get; init; }
    /// <summary>
    /// The null! initializer only silences nullable warnings. From copies the request's value as
    /// is, so these members can still be null.
    /// </summary>
    public string GuardianNote { get; init; } = null!;
    public DateTime? PermitExpiresAt { get; init; }
    public SoftwareReport Report { get; init; } = null!;
    public AiSafetyAssessment AiAssessment { get; init; } = null!;
    public bool RequiresGuardianInstall { get; init; }
    public bool InstallAsOriginalUser { get; init; }
    public bool RunOnly { get; init; }
    /// <summary>
    /// Filled from the request's UserSid.
    /// </summary>
    public string TargetUserSid { get; init; } = null!;
    /// <summary>
    /// From never fills this list, so a view made by From has an empty list.
    /// </summary>
    public List<ApprovedApplicationView> ApprovedApplications { get; init; } = [];
    public RequestApprovalMode ApprovalMode { get; init; }
    /// <summary>
    /// Both cloud fields are null when the request has no CloudExecutionResult.
    /// </summary>
    public string? CloudExecutionState { get; init; }
    public string? CloudExecutionMessage { get; init; }
    public InstallationReview InstallationReview { get; init; } = null!;
    public bool RemoteDeployment { get; init; }
    public bool DirectDeployment { get; init; }
    public bool DirectCodeDelivered { get; init; }
    /// <summary>
    /// From sets none of the Guardian* members from here down. They stay false, or null where
    /// nullable, unless a caller sets them, for example with a with-expression.
    /// </summary>
    public bool? GuardianInstallStarted { get; init; }
    public bool GuardianInstallCompleted { get; init; }
    public bool GuardianInstallRebootRequired { get; init; }
    public int? GuardianInstallExitCode { get; init; }
    public bool GuardianInstallNeedsReview { get; init; }
    public bool GuardianApplicationsAllowed { get; init; }
    public string? GuardianInstallMessage { get; init; }

    public static InstallRequestView From(InstallRequest request)
    {
        return new InstallRequestView
        {
            Id = request.Id,
            SoftwareName = request.SoftwareName,
            FilePath = request.RequiresGuardianInstall ? request.OriginalFileName ?? Path.GetFileName(request.FilePath) : request.FilePath,
            Sha256 = request.Sha256,
            Status = request.Status,
            CreatedAt = request.CreatedAt,
            GuardianNote = request.GuardianNote,
            PermitExpiresAt = request.PermitExpiresAt,
            Report = request.Report,
            AiAssessment = request.AiAssessment,
            RequiresGuardianInstall = request.RequiresGuardianInstall,
            InstallAsOriginalUser = request.InstallAsOriginalUser,
            RunOnly = request.RunOnly,
            TargetUserSid = request.UserSid,
            ApprovalMode = request.ApprovalMode,
            CloudExecutionState = request.CloudExecutionResult?.State,
            CloudExecutionMessage = request.CloudExecutionResult?.Message,
            InstallationReview = request.InstallationReview,
            RemoteDeployment = request.RemoteDeployment,
            DirectDeployment = request.DirectDeployment,
            DirectCodeDelivered = request.DirectCodeDelivered
        };
    }
}

/*
 * Declares immutable records for data exchanged with the cloud. One record reports the
 * automatic-approval version and whether notifications are set up. The other carries the state of
 * a single request on a machine, including its hash, size, approval mode, request kind, review,
 * message and exit code.
 */
namespace PellaNia.Core.Cloud;
using System.Text.Json;
using PellaNia.Core.Models;
using PellaNia.Core.Security;

/// <summary>
/// Version defaults to the app's own version when the caller leaves it out.
/// </summary>
public sealed record CloudCapabilities(int AutomaticApprovalVersion,bool NotificationsConfigured,string Version=Protocol.Brand.Version);
/// <summary>
/// String members default to empty rather than null, ApprovalMode to Legacy and RequestKind to
/// Install, so a partly filled result still holds usable values. ExitCode and InstallationReview
/// stay nullable.
/// </summary>
public sealed record CloudExecutionResult
{public string MachineId{get;init;}="";public string RequestId{get;init;}="";public string Sha256{get;init;}="";public long FileSize{get;init;}public RequestApprovalMode ApprovalMode{get;init;}=RequestApprovalMode.Legacy;public ApprovalRequestKind RequestKind{get;init;}=ApprovalRequestKind.Install;public string TargetUserSid{get;init;}="";public string AuthorizationGeneration{get;init;}="";public string FileType{get;init;}="";public InstallationReview? InstallationReview{get;init;}public string State{get;init;}="";public string Message{get;init;}="";public int? ExitCode{get;init;}public bool ApplicationsAllowed{get;init;}public DateTime UpdatedAtUtc{get;init;}}

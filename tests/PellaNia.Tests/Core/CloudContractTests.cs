/*
 * Checks CloudApprovalContract, the rules for cloud-automatic approvals: which submissions may be
 * sent, which returned decisions may be applied to a pending request, and which cloud endpoints
 * are accepted. Install() builds one complete, valid automatic install submission that each case
 * varies with a record with-expression.
 */
using PellaNia.Core.Cloud;
using PellaNia.Core.Models;

namespace PellaNia.Tests.Core;

public class CloudContractTests
{
    /// <summary>
    /// A normal user account SID used as the protected target.
    /// </summary>
    private const string Sid = "S-1-5-21-1-2-3-1001";
    private static readonly DateTime Now = new(2026, 6, 1, 8, 0, 0, DateTimeKind.Utc);

    private static CloudSubmitRequest Install() => new()
    {
        MachineId = Guid.NewGuid().ToString("N"), RequestId = Guid.NewGuid().ToString("N"),
        FileName = "setup.msi", FileType = "msi", Sha256 = new string('a', 64), FileSize = 10,
        ApprovalMode = RequestApprovalMode.CloudAutomatic, RequestKind = ApprovalRequestKind.Install,
        RemoteDeployment = true, AuthorizationGeneration = Guid.NewGuid().ToString("N"), TargetUserSid = Sid,
        CreatedAt = Now, ExpiresAt = Now.AddDays(1),
    };

    [Fact]
    public void ValidSubmissionChecksAutomaticRequestsOnly()
    {
        // A legacy-mode submission with nothing filled in still passes, so only automatic ones are
        // checked. Rejected: an expiry eight days out (one day passes), the LocalSystem SID
        // S-1-5-18, a file name with a folder part, and a run request still carrying install-only
        // fields.
        Assert.True(CloudApprovalContract.ValidSubmission(Install(), Now));
        Assert.True(CloudApprovalContract.ValidSubmission(new CloudSubmitRequest { ApprovalMode = RequestApprovalMode.Legacy }, Now));
        Assert.False(CloudApprovalContract.ValidSubmission(Install() with { ExpiresAt = Now.AddDays(8) }, Now));
        Assert.False(CloudApprovalContract.ValidSubmission(Install() with { TargetUserSid = "S-1-5-18" }, Now));
        Assert.False(CloudApprovalContract.ValidSubmission(Install() with { FileName = @"a\setup.msi" }, Now));
        Assert.False(CloudApprovalContract.ValidSubmission(Install() with { RequestKind = ApprovalRequestKind.Run }, Now));
        // A run request passes once remote deployment and the authorization generation are cleared
        // and the file is an exe.
        var run = Install() with { RequestKind = ApprovalRequestKind.Run, RemoteDeployment = false, AuthorizationGeneration = null, FileName = "app.exe", FileType = "exe" };
        Assert.True(CloudApprovalContract.ValidSubmission(run, Now));
    }

    [Fact]
    public void DecisionMustMatchThePendingRequest()
    {
        var machine = Guid.NewGuid().ToString("N");
        var request = new InstallRequest
        {
            ApprovalMode = RequestApprovalMode.CloudAutomatic, ApprovalMachineId = machine, UserSid = Sid, RunOnly = true,
            FilePath = "app.exe", Sha256 = new string('b', 64), FileSize = 5, CreatedAt = Now.AddMinutes(-5).ToLocalTime(),
            CloudApprovalExpiresAtUtc = Now.AddHours(1),
        };
        var decision = new CloudDecision
        {
            RequestId = request.Id, MachineId = machine, Sha256 = request.Sha256.ToUpperInvariant(), FileSize = 5,
            ApprovalMode = RequestApprovalMode.CloudAutomatic, RequestKind = ApprovalRequestKind.Run, TargetUserSid = Sid,
            FileType = "exe", ExpiresAt = Now.AddHours(1), Status = "Approved", DecidedAt = Now,
        };
        // The upper-case hash still matches, so hashes compare case-insensitively. A different
        // size, an install code on a run decision, another current user, a time past the one-hour
        // expiry, or a request no longer pending each fail.
        Assert.True(CloudApprovalContract.Matches(request, decision, machine, Sid, Now));
        Assert.False(CloudApprovalContract.Matches(request, decision with { FileSize = 6 }, machine, Sid, Now));
        Assert.False(CloudApprovalContract.Matches(request, decision with { InstallCode = "123456" }, machine, Sid, Now));
        Assert.False(CloudApprovalContract.Matches(request, decision, machine, "S-1-5-21-1-2-3-1002", Now));
        Assert.False(CloudApprovalContract.Matches(request, decision, machine, Sid, Now.AddHours(2)));
        request.Status = RequestStatus.Approved;
        Assert.False(CloudApprovalContract.Matches(request, decision, machine, Sid, Now));
    }

    [Fact]
    public void EndpointAcceptsHttpsAndLoopbackHttpOnly()
    {
        // Plain http is allowed only to loopback, and a URL with user info is refused even over
        // https.
        Assert.True(CloudApprovalContract.IsEndpoint("https://family.example"));
        Assert.True(CloudApprovalContract.IsEndpoint("http://127.0.0.1:5080"));
        Assert.False(CloudApprovalContract.IsEndpoint("http://family.example"));
        Assert.False(CloudApprovalContract.IsEndpoint("https://u:p@family.example"));
    }
}

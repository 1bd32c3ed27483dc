/*
 * Checks ApprovalFlow's state changes on InstallRequest: approval with a permit window, refused
 * transitions, and expiry of pending requests and of permits.
 */
using PellaNia.Core.Approval;
using PellaNia.Core.Models;

namespace PellaNia.Tests.Core;

public class ApprovalFlowTests
{
    [Fact]
    public void ApproveSetsPermitAndKeepsFirstDecisionTime()
    {
        var now = new DateTime(2026, 1, 1, 10, 0, 0);
        var request = new InstallRequest();
        // The permit ends 30 minutes after approval (10:30); marking installed at 10:05 keeps
        // DecidedAt at 10:00 and keeps the note.
        ApprovalFlow.Approve(request, now, 30, "ok");
        Assert.Equal(RequestStatus.Approved, request.Status);
        Assert.Equal(now.AddMinutes(30), request.PermitExpiresAt);
        ApprovalFlow.MarkInstalled(request, now.AddMinutes(5));
        Assert.Equal(now, request.DecidedAt);
        Assert.Equal("ok", request.GuardianNote);
        Assert.True(request.IsTerminal);
    }

    [Fact]
    public void IllegalTransitionThrowsAndLeavesRequest()
    {
        var request = new InstallRequest { Status = RequestStatus.Installed };
        // Approving an already installed request throws and changes nothing on it.
        Assert.Throws<InvalidOperationException>(() => ApprovalFlow.Approve(request, DateTime.Now, 30));
        Assert.Equal(RequestStatus.Installed, request.Status);
        Assert.Null(request.PermitExpiresAt);
    }

    [Fact]
    public void ExpiryIsStrictAndZeroHoursNeverExpires()
    {
        var now = new DateTime(2026, 1, 2);
        var exact = new InstallRequest { CreatedAt = now.AddHours(-24) };
        var old = new InstallRequest { CreatedAt = now.AddHours(-25) };
        // Zero hours turns expiry off; with 24 hours a request exactly 24 hours old stays pending,
        // so only the 25-hour one expires.
        Assert.Empty(ApprovalFlow.ExpirePending([exact, old], now, 0));
        Assert.Equal([old], ApprovalFlow.ExpirePending([exact, old], now, 24));
        Assert.Equal(RequestStatus.Expired, old.Status);
        Assert.Equal(RequestStatus.Pending, exact.Status);

        // A permit that ended one second ago is expired and no longer active.
        var permit = new InstallRequest { Status = RequestStatus.Approved, PermitExpiresAt = now.AddSeconds(-1) };
        Assert.Single(ApprovalFlow.ExpirePermits([permit], now));
        Assert.False(permit.IsPermitActive);
    }
}

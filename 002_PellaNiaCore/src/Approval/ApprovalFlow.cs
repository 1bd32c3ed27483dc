/*
 * Applies guardian decisions to install requests as a state machine. Every public action goes
 * through Transition, which checks the from/to pair against CanTransition and throws
 * InvalidOperationException on a move the table does not list. Approve and MarkInstalled set their
 * extra timestamp only after that check passes, so a refused move leaves the request unchanged.
 * The two Expire sweeps skip the table, change matching requests in place, and return them so the
 * caller can act on them. No clock is read here; every time comes from the caller.
 */
using PellaNia.Core.Models;

namespace PellaNia.Core.Approval;

/// <summary>
/// 申请状态机。纯逻辑、无 I/O，所有时间入参，便于测试。
/// </summary>
public static class ApprovalFlow
{
    /// <summary>
    /// Any pair not listed is refused, including a status to itself. Installed, Expired, Cancelled
    /// and RunAllowed have no outgoing moves. Example: Failed→Approved is allowed for a retry, but
    /// Failed→Installed is not.
    /// </summary>
    public static bool CanTransition(RequestStatus from, RequestStatus to) => (from, to) switch
    {
        (RequestStatus.Pending, RequestStatus.Approved) => true,
        (RequestStatus.Pending, RequestStatus.Rejected) => true,
        (RequestStatus.Pending, RequestStatus.Expired) => true,
        (RequestStatus.Pending, RequestStatus.Cancelled) => true,
        (RequestStatus.Pending, RequestStatus.RunAllowed) => true,
        (RequestStatus.Approved, RequestStatus.RunAllowed) => true,
        (RequestStatus.Approved, RequestStatus.Installed) => true,
        (RequestStatus.Approved, RequestStatus.Failed) => true,
        (RequestStatus.Approved, RequestStatus.Expired) => true,    // 许可证过期/被吊销
        (RequestStatus.Approved, RequestStatus.Rejected) => true,   // 监护人事后收回许可
        (RequestStatus.Rejected, RequestStatus.Approved) => true,   // 监护人改变主意，重新允许
        (RequestStatus.Failed, RequestStatus.Approved) => true,     // 安装失败后重新允许重试
        _ => false
    };

    /// <summary>批准申请；许可证有效期 <paramref name="permitMinutes"/> 分钟。</summary>
    public static void Approve(InstallRequest request, DateTime now, int permitMinutes, string? note = null)
    {
        // The status changes first, so an illegal move throws before PermitExpiresAt is touched.
        // Re-approving from Rejected or Failed restarts the window from now. Example: now 10:00
        // and permitMinutes 30 give 10:30.
        Transition(request, RequestStatus.Approved, now, note);
        request.PermitExpiresAt = now.AddMinutes(permitMinutes);
    }

    public static void Reject(InstallRequest request, DateTime now, string? note = null)
        => Transition(request, RequestStatus.Rejected, now, note);

    public static void Cancel(InstallRequest request, DateTime now)
        => Transition(request, RequestStatus.Cancelled, now, null);

    /// <summary>
    /// A note is required in the signature, but an empty string still leaves GuardianNote
    /// unchanged.
    /// </summary>
    public static void AllowRun(InstallRequest request, DateTime now, string note)
        => Transition(request, RequestStatus.RunAllowed, now, note);

    public static void MarkInstalled(InstallRequest request, DateTime now)
    {
        // InstalledAt is set only after the move from Approved succeeds.
        Transition(request, RequestStatus.Installed, now, null);
        request.InstalledAt = now;
    }

    public static void MarkFailed(InstallRequest request, DateTime now, string? note = null)
        => Transition(request, RequestStatus.Failed, now, note);

    private static void Transition(InstallRequest request, RequestStatus to, DateTime now, string? note)
    {
        if (!CanTransition(request.Status, to))
            throw new InvalidOperationException($"非法状态迁移：{request.Status} → {to}（申请 {request.Id}）");
        request.Status = to;
        // DecidedAt keeps the time of the first decision, so later moves such as Approved→Rejected
        // do not overwrite it.
        request.DecidedAt ??= now;
        // A null or empty note keeps the previous GuardianNote instead of clearing it.
        if (!string.IsNullOrEmpty(note)) request.GuardianNote = note;
    }

    /// <summary>超时未处理的请求自动失效。<paramref name="expiresHours"/>≤0 表示不过期。</summary>
    public static List<InstallRequest> ExpirePending(
        IEnumerable<InstallRequest> requests, DateTime now, int expiresHours)
    {
        var expired = new List<InstallRequest>();
        // Zero or negative hours returns an empty list without touching any request.
        if (expiresHours <= 0) return expired;
        foreach (var r in requests)
        {
            // The comparison is strictly greater than. With expiresHours 24, a request created
            // exactly 24 hours ago stays Pending until a later sweep.
            if (r.Status == RequestStatus.Pending && now - r.CreatedAt > TimeSpan.FromHours(expiresHours))
            {
                // The status is set directly rather than through Transition, and DecidedAt is
                // overwritten with the sweep time.
                r.Status = RequestStatus.Expired;
                r.DecidedAt = now;
                expired.Add(r);
            }
        }
        return expired;
    }

    /// <summary>已批准但许可证（PermitExpiresAt）已过期的请求转为 Expired。</summary>
    public static List<InstallRequest> ExpirePermits(IEnumerable<InstallRequest> requests, DateTime now)
    {
        var expired = new List<InstallRequest>();
        foreach (var r in requests)
        {
            // An Approved request with no PermitExpiresAt never expires here, and RunAllowed
            // requests are not checked.
            if (r.Status == RequestStatus.Approved && r.PermitExpiresAt is { } until && now > until)
            {
                // This replaces the approval time in DecidedAt with the expiry time.
                r.Status = RequestStatus.Expired;
                r.DecidedAt = now;
                expired.Add(r);
            }
        }
        return expired;
    }
}

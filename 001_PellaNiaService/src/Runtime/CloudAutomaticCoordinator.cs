/*
 * Drives cloud-approved automatic requests to a final published state. Reconcile takes a snapshot
 * of the automatic requests and moves each one along its path: a pending request can expire, a
 * run-only request gets run permission, and an install runs either as a desktop wizard or through
 * queued controlled deployment. Every outcome goes through Publish. Publish writes a
 * CloudExecutionResult, can set a terminal status, and saves the store. If the save throws, it
 * rolls the request back. The collaborators are injectable delegates that default to
 * ControlledDeployment, CloudAutomaticWizardRunner and StrictPolicyController, all built on the
 * store root.
 */
using PellaNia.Core.Cloud;
using PellaNia.Core.Models;
using PellaNia.Service.StrictInstall;
using PellaNia.Service.StrictPolicy;
using Microsoft.Extensions.Logging;

namespace PellaNia.Service.Runtime;

internal sealed class CloudAutomaticCoordinator
{
    private readonly StateStore _store;
    private readonly ILogger _logger;
    private readonly Func<InstallRequest, bool> _queue;
    private readonly Func<string> _generation;
    private readonly Func<InstallRequest, ControlledDeployment.Attempt> _inspect;
    private readonly Action<InstallRequest> _resume;
    private readonly Func<InstallRequest, StrictPolicyResult> _allowRun;
    private readonly Func<InstallRequest, CloudAutomaticWizardRunner.StartResult> _startWizard;
    private readonly Func<InstallRequest, ControlledDeployment.Attempt> _inspectWizard;
    /// <summary>
    /// Holds 1 while a Reconcile pass is running. It is swapped atomically so that an overlapping
    /// call returns at once instead of starting a second pass.
    /// </summary>
    private int _running;
    /// <summary>
    /// Each delegate left null falls back to a default. The default closures share one
    /// ControlledDeployment and one wizard runner, created here for the coordinator's lifetime.
    /// </summary>
    internal CloudAutomaticCoordinator(StateStore store, ILogger logger, Func<InstallRequest, bool>? queue = null, Func<string>? generation = null, Func<InstallRequest, ControlledDeployment.Attempt>? inspect = null, Action<InstallRequest>? resume = null, Func<InstallRequest, StrictPolicyResult>? allowRun = null, Func<InstallRequest, CloudAutomaticWizardRunner.StartResult>? startWizard = null, Func<InstallRequest, ControlledDeployment.Attempt>? inspectWizard = null)
    {
        _store = store; _logger = logger;
        var deployment = new ControlledDeployment(store.RootPath); var wizard = new CloudAutomaticWizardRunner();
        _queue = queue ?? (request => deployment.TryQueue(request, request.UserSid));
        _generation = generation ?? deployment.RemoteAuthorizationId;
        _inspect = inspect ?? (request => deployment.InspectAttempt(store, request));
        _resume = resume ?? deployment.ResumeQueued;
        _allowRun = allowRun ?? (request => new StrictPolicyController(store.RootPath).AllowRun(request));
        _startWizard = startWizard ?? (request => wizard.TryStart(store, request));
        _inspectWizard = inspectWizard ?? (request => wizard.InspectAttempt(store, request));
    }

    /// <summary>
    /// Uses the wizard when the presentation is UserWizard or ElevatedWizard. It also uses it for a
    /// Background plan when the store root is in single-account state. A null plan fails both
    /// tests.
    /// </summary>
    private bool IsWizardPlan(InstallRequest request)
        => request.RemoteInstallPlan?.Presentation is InstallPresentation.UserWizard or InstallPresentation.ElevatedWizard
        || (StrictPolicyController.IsSingleAccountState(_store.RootPath) && request.RemoteInstallPlan?.Presentation == InstallPresentation.Background);

    internal void Reconcile()
    {
        // Exchange returns the previous value, so only the caller that flips 0 to 1 goes on. The
        // finally resets the flag even when Publish inside a catch throws.
        if (Interlocked.Exchange(ref _running, 1) != 0) return;
        try
        {
            InstallRequest[] requests;
            // Copies the automatic requests under the lock, so the loop never iterates the live
            // collection while Publish takes the same lock.
            lock (_store.RequestsLock) requests = _store.Requests.Where(CloudApprovalContract.IsAutomatic).ToArray();
            foreach (var request in requests)
            {
                try { Reconcile(request); }
                catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or System.Text.Json.JsonException or System.Runtime.InteropServices.COMException)
                {
                    // Expected environment errors on an approved request end it as NeedsReview and
                    // Failed, so it is not retried. For other exceptions, or other statuses, the
                    // error is only logged and the next pass tries again.
                    _logger.LogWarning(ex, "云端安装需要家属检查：{RequestId}", request.Id);
                    if (request.Status == RequestStatus.Approved)
                        Publish(request, "NeedsReview", "无法确认受控安装条件：" + ex.Message + " 请家属检查后重新申请；不会重复安装。", terminal: RequestStatus.Failed);
                }
                catch (Exception ex) { _logger.LogWarning(ex, "云端安装协调暂未完成：{RequestId}", request.Id); }
            }
        } finally { Volatile.Write(ref _running, 0); }
    }

    private void Reconcile(InstallRequest request)
    {
        var existingResult = request.CloudExecutionResult;
        // Once a final state is published, nothing more happens. This is what keeps a request from
        // being executed twice.
        if (existingResult != null && CloudApprovalContract.IsFinal(existingResult.State)) return;
        if (request.Status == RequestStatus.Pending)
        {
            // A pending request with no expiry, or one whose expiry has passed, becomes Expired.
            // An unexpired pending request just waits.
            if (request.CloudApprovalExpiresAtUtc is not { } pendingExpiresAt || pendingExpiresAt <= DateTime.UtcNow)
                Publish(request, "Expired", "申请已过期，请重新提交。", terminal: RequestStatus.Expired);
            return;
        }
        if (request.Status is not RequestStatus.Approved)
        {
            // Only Expired and Rejected get a terminal result here. Other non-approved statuses
            // are left untouched.
            if (request.Status is RequestStatus.Expired or RequestStatus.Rejected)
                Publish(request, request.Status.ToString(), "申请已结束，不会自动安装。", terminal: request.Status);
            return;
        }
        // A run-only approval installs nothing. After the protection and eligibility checks, the
        // strict policy is asked to allow the run. Success publishes Ready with applications
        // allowed and status RunAllowed.
        if (request.Status == RequestStatus.Approved && request.RunOnly)
        {
            lock (_store.StrictPolicyLock)
            {
                if (AwaitingProtection(request)) return;
                if (!Eligible(request, false)) { Fail(request, "运行批准已过期，或老人账户/云端配置已改变。"); return; }
                var policy = _allowRun(request);
                if (!policy.Success) { Fail(request, "运行许可未生效：" + policy.Message); return; }
                Publish(request, "Ready", "家属已同意，现在可以重新打开原软件。", null, true, RequestStatus.RunAllowed);
            }
            return;
        }
        // If an attempt result exists, work has already started. In that case this branch only
        // reports on it and never starts another attempt.
        var wizard = IsWizardPlan(request); var attempt = wizard ? _inspectWizard(request) : _inspect(request);
        var result = attempt.Result;
        // Cases are checked in order: completed; never started or flagged for review; worker gone
        // mid-run, which is treated as interrupted and sent for review; still running. A running
        // attempt shows Verifying once its exit code is a success code, otherwise WaitingForUser
        // for the wizard or Installing.
        if (result != null)
        {
            if (result.Completed)
            {
                // Only 0, 1641 and 3010 count as success. 1641 and 3010 publish RebootRequired,
                // and 0 publishes Ready. For example, exit code 1603 ends as NeedsReview with
                // status Failed.
                if (result.ExitCode is not (0 or 1641 or 3010))
                {
                    Publish(request, "NeedsReview", "安装结果的退出状态不完整，请家属核验；不会重复执行。", result.ExitCode, terminal: RequestStatus.Failed);
                    return;
                }
                // Even a successful exit is held for review when the installed programs were not
                // allowed to run.
                if (!result.ApplicationsAllowed)
                    Publish(request, "NeedsReview", result.Message + " 已安装程序尚未放行，请家属核验。", result.ExitCode, terminal: RequestStatus.Failed);
                else
                    Publish(request, result.ExitCode is 1641 or 3010 ? "RebootRequired" : "Ready", result.Message, result.ExitCode, true, RequestStatus.Installed);
            }
            else if (!result.Started || result.NeedsReview)
                Publish(request, result.NeedsReview ? "NeedsReview" : "Failed", result.Message, result.ExitCode, terminal: RequestStatus.Failed);
            else if (!attempt.WorkerRunning)
                Publish(request, "NeedsReview", wizard
                    ? "桌面向导安装曾中断，无法确认完成情况。请家属核验；不会自动重新安装。"
                    : "后台安装已中断，无法确认完成情况。请家属核验；不会自动重新安装。", result.ExitCode, terminal: RequestStatus.Failed);
            else
                Publish(request, result.ExitCode is 0 or 1641 or 3010 ? "Verifying" : wizard ? "WaitingForUser" : "Installing", result.Message, result.ExitCode);
            return;
        }
        // The eligibility check and starting or queueing the attempt both happen inside one hold
        // of the strict-policy lock.
        lock (_store.StrictPolicyLock)
        {
            // When protection is not ready, Queued is published and the request stays Approved for
            // a later pass.
            if (AwaitingProtection(request)) return;
            if (!Eligible(request, true)) { Fail(request, "批准已过期、预授权已撤销，或当前保护对象已改变。请家属检查后重新申请。"); return; }
            if (wizard)
            {
                if (attempt.Claimed)
                {
                    // A claim older than two minutes with no worker running is treated as
                    // abandoned and failed for review. A newer claim may still be starting, so it
                    // is reported as waiting.
                    if (!attempt.WorkerRunning && attempt.ClaimedAtUtc < DateTime.UtcNow.AddMinutes(-2))
                    {
                        Publish(request, "NeedsReview", "安装批准已领取，但向导执行结果不完整。请家属核验；不会重复执行。", terminal: RequestStatus.Failed);
                        return;
                    }
                    Publish(request, "WaitingForUser", "家属已同意，正在老人桌面继续安装向导。");
                }
                else
                {
                    // The start result only chooses the message. WaitingForSession asks the user
                    // to log in, and any other result reports that the wizard is opening.
                    var start = _startWizard(request);
                    if (start == CloudAutomaticWizardRunner.StartResult.WaitingForSession)
                        Publish(request, "WaitingForUser", "家属已同意，请登录老人账户以自动弹出安装向导。");
                    else
                        Publish(request, "WaitingForUser", "家属已同意，正在老人桌面打开安装向导，无需开通码。");
                }
                return;
            }
            else if (attempt.Claimed)
            {
                // A claimed attempt that is still queued is resumed. A stale claim with no worker
                // fails as in the wizard case. An unclaimed request is queued fresh, and a refused
                // queue fails the request.
                if (attempt.Queued)
                    _resume(request);
                else if (!attempt.WorkerRunning && attempt.ClaimedAtUtc < DateTime.UtcNow.AddMinutes(-2))
                {
                        Publish(request, "NeedsReview", "安装批准已领取，但执行结果不完整。请家属核验；不会重复执行。", terminal: RequestStatus.Failed);
                        return;
                }
            }
            else if (!_queue(request)) { Fail(request, "无法排队：请家属检查预授权任务和原始安装包后重新申请。"); return; }
            // Reached for a resumed, still-claimed or newly queued attempt alike.
            Publish(request, "Queued", "家属已同意，电脑正在准备自动安装，无需开通码。");
        }
    }

    /// <summary>
    /// Shared checks come first: cloud automation ready, strict mode enforced with no pending
    /// operation, matching protected user and machine, status Approved, active permit, and an
    /// unexpired approval. Run-only then needs no guardian install and no remote deployment. An
    /// install needs those flags set, plus an authorization id equal to the current generation, so
    /// a reissued authorization invalidates older approvals.
    /// </summary>
    private bool Eligible(InstallRequest request, bool installation)
    {
        if (!_store.Config.CloudAutomaticReady || !_store.StrictEnforced || _store.StrictProtection.HasPendingOperation ||
            _store.StrictProtection.UserSid != request.UserSid || request.ApprovalMachineId != _store.Config.MachineId ||
            request.Status is not RequestStatus.Approved || !request.IsPermitActive || request.CloudApprovalExpiresAtUtc is not { } expiresAt || expiresAt <= DateTime.UtcNow) return false;
        if (!installation) return request.RunOnly && !request.RequiresGuardianInstall && !request.RemoteDeployment;
        return request.RequiresGuardianInstall && !request.InstallAsOriginalUser && request.RemoteDeployment &&
               request.RemoteDeploymentApproved && !request.DirectDeployment && request.RemoteDeploymentAuthorizationId == _generation();
    }

    /// <summary>
    /// Returns true, after publishing Queued, only for a request that matches this machine and user
    /// while strict protection is in mode "error" or has a pending operation. The caller then ends
    /// the pass without failing the request.
    /// </summary>
    private bool AwaitingProtection(InstallRequest request)
    {
        if (!request.IsPermitActive || !_store.Config.CloudAutomaticReady || request.ApprovalMachineId != _store.Config.MachineId ||
            request.UserSid != _store.StrictProtection.UserSid || (_store.StrictProtection.Mode != "error" && !_store.StrictProtection.HasPendingOperation)) return false;
        Publish(request, "Queued", request.RunOnly ? "正在等待严格保护就绪，暂不改变运行许可。" : "正在等待严格保护就绪，暂不启动安装；恢复后会在批准有效期内继续。");
        return true;
    }

    private void Fail(InstallRequest request, string message) => Publish(request, "Failed", message, terminal: RequestStatus.Failed);

    private void Publish(InstallRequest request, string state, string message, int? exitCode = null, bool applicationsAllowed = false, RequestStatus? terminal = null)
    {
        lock (_store.RequestsLock)
        {
            // A request removed from the store since the snapshot is ignored.
            if (!_store.Requests.Contains(request)) return;
            var oldResult = request.CloudExecutionResult;
            var oldStatus = (request.Status, request.GuardianNote, request.ApprovalCode, request.InstalledAt);
            if (oldResult is not null && CloudApprovalContract.IsFinal(oldResult.State)) return;
            // Publishing the same state, message, exit code and allowance again is skipped, so
            // repeated passes do not save again.
            if (oldResult?.State == state && oldResult.Message == message && oldResult.ExitCode == exitCode && oldResult.ApplicationsAllowed == applicationsAllowed) return;
            // Messages are cut to 2000 characters, since exception text can make them long.
            if (message.Length > 2000) message = message[..2000];
            request.CloudExecutionResult = new CloudExecutionResult
            {
                RequestId = request.Id, MachineId = request.ApprovalMachineId, Sha256 = request.Sha256, FileSize = request.FileSize,
                ApprovalMode = request.ApprovalMode, RequestKind = CloudApprovalContract.Kind(request),
                TargetUserSid = request.UserSid, AuthorizationGeneration = request.RemoteDeploymentAuthorizationId,
                FileType = CloudApprovalContract.FileType(request), InstallationReview = request.InstallationReview,
                State = state, Message = message, ExitCode = exitCode, ApplicationsAllowed = applicationsAllowed, UpdatedAtUtc = DateTime.UtcNow
            };
            // A terminal status also copies the message into the guardian note and clears the
            // approval code. Installed also records local time in InstalledAt.
            if (terminal is not null) { request.Status = terminal.Value; request.GuardianNote = message; request.ApprovalCode = null; if (terminal == RequestStatus.Installed) request.InstalledAt = DateTime.Now; }
            // If saving throws, the previous result and status fields are restored before the
            // exception is rethrown.
            try { _store.SaveRequests(); }
            catch { request.CloudExecutionResult = oldResult; (request.Status, request.GuardianNote, request.ApprovalCode, request.InstalledAt) = oldStatus; throw; }
        }
    }
}

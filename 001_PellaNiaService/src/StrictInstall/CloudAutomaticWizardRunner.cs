/*
 * Starts a cloud-approved install wizard on the elderly user's active desktop, then allows the
 * programs that appeared between snapshots taken before and after it. TryStart validates the plan
 * and package, requires an active session and claims the approval with a file that can be created
 * only once. It then launches Run in the background, tracked in a static map. InspectAttempt
 * reports the claim, the running state and the last result. Run writes each stage to a per-request
 * result file.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using PellaNia.Core.Models;
using PellaNia.Service.Runtime;
using PellaNia.Service.StrictPolicy;

namespace PellaNia.Service.StrictInstall;

/// <summary>
/// 云端批准的向导安装：在老人当前桌面打开获批的安装向导（提权向导借用预授权管理员任务的令牌），
/// 结束后按安装前后的快照放行新增程序。每份批准只领取一次。
/// </summary>
internal sealed class CloudAutomaticWizardRunner
{
    internal enum StartResult { Started, WaitingForSession }

    /// <summary>
    /// Static, so it is shared across instances; Run removes its own entry when it ends, and
    /// InspectAttempt reads it to tell whether the task is still running.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task> Running = new();

    internal StartResult TryStart(StateStore store, InstallRequest request)
    {
        var plan = request.RemoteInstallPlan ?? throw new InvalidOperationException("云端批准缺少安装计划。");
        var sid = request.UserSid ?? throw new InvalidOperationException("云端批准缺少老人账户。");
        var deployment = new ControlledDeployment(store.RootPath);
        RemotePlanSecurity.Validate(plan, request.RemoteInstallPlanDigest ?? "", deployment.RemoteAuthorizationId(), sid, request.Sha256, request.FileSize, DateTime.UtcNow);
        RemotePlanSecurity.RequireExactPackagePath(store.RootPath, request);
        // Validation comes first, so a bad plan throws even with nobody logged in. With no active
        // session for the SID, nothing is claimed and the caller may try again later.
        if (!RemoteNativeProcess.Sessions().Any(session => session.UserSid == sid && session.Active)) return StartResult.WaitingForSession;

        var state = State(store);
        Directory.CreateDirectory(state);
        StrictDirectory.RequireTrusted(state);
        // 领取文件只能创建一次，服务重启后也不会再次执行同一份批准。
        try { using var claim = new FileStream(ClaimPath(store, request.Id), FileMode.CreateNew, FileAccess.Write, FileShare.Read); claim.Flush(true); }
        catch (IOException) when (File.Exists(ClaimPath(store, request.Id))) { throw new InvalidOperationException("这份批准已领取，不会重复执行。"); }
        // The result file is written before the task starts, so InspectAttempt shows a started
        // status as soon as TryStart returns.
        StrictInstallLauncher.WriteResult(ResultPath(store, request.Id), true, "正在老人桌面打开安装向导。", null);
        Running[request.Id] = Task.Run(() => Run(store, request, plan, sid, deployment));
        return StartResult.Started;
    }

    internal ControlledDeployment.Attempt InspectAttempt(StateStore store, InstallRequest request)
    {
        // The ID must be 32 hex digits without dashes before it is joined into the claim path.
        if (!Guid.TryParseExact(request.Id, "N", out _)) throw new InvalidDataException("申请编号无效。");
        var claim = ClaimPath(store, request.Id);
        var claimed = File.Exists(claim);
        var running = Running.TryGetValue(request.Id, out var task) && !task.IsCompleted;
        return new ControlledDeployment.Attempt(claimed, false, running, claimed ? File.GetCreationTimeUtc(claim) : null,
            StrictInstallLauncher.GetLaunchResult(store, request.Id));
    }

    private static void Run(StateStore store, InstallRequest request, RemoteInstallPlan plan, string sid, ControlledDeployment deployment)
    {
        var result = ResultPath(store, request.Id);
        try
        {
            using var package = new FileStream(request.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The package is hashed again inside Run and kept open with read-only sharing, so the
            // wizard reads the approved bytes even if time has passed since TryStart.
            if (package.Length != request.FileSize || !Convert.ToHexString(SHA256.HashData(package)).Equals(request.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("获批安装包已改变。");
            var roots = InstallationSnapshot.Roots(sid);
            // The before snapshot is taken before any process starts; Difference later compares it
            // with a fresh capture of the same roots.
            var before = InstallationSnapshot.Capture(roots);
            var msi = plan.Engine == InstallerEngine.WindowsInstaller;
            var command = new RemoteProcessCommand(
                msi ? Path.Combine(Environment.SystemDirectory, "msiexec.exe") : request.FilePath,
                msi ? "/i " + RemoteNativeProcess.Quote(request.FilePath) : "",
                Path.GetDirectoryName(request.FilePath)!, plan.Scope, plan.Presentation, sid, new Dictionary<string, string>());
            // Only an all-users plan borrows the administrator token. A current-user plan runs
            // under the user's own token and gets the journal and temporary package access
            // instead.
            using var administrator = plan.Scope == InstallScope.AllUsers ? BorrowAdministratorToken(deployment, request) : null;
            // 装在老人账户里的向导：和 ApprovedUserInstall 一样记录本次安装写入的程序，受保护目录以外只认这些。
            using var journal = plan.Scope == InstallScope.CurrentUser ? new InstallWriteJournal() : null;
            // 老人令牌运行的向导：和 ApprovedUserInstall 一样，安装期间让老人账户读取、执行暂存的安装包，单账户状态下临时放行它。
            var user = plan.Scope == InstallScope.CurrentUser;
            var policy = new StrictPolicyController(store.RootPath);
            var singleAccount = user && StrictPolicyController.IsSingleAccountState(store.RootPath);
            if (user) ApprovedUserInstall.SetAccess(request.FilePath, sid, execute: true);
            RemoteProcessResult process;
            try
            {
                if (singleAccount && policy.SetCodeInstallPath(sid, request.FilePath, true) is { Success: false } granted)
                    throw new InvalidOperationException(granted.Message);
                process = RemoteNativeProcess.Run(command, null, (pid, _) =>
                {
                    journal?.AddRoot(pid);
                    StrictInstallLauncher.WriteResult(result, true, "安装向导已在老人桌面打开。", pid);
                }, CancellationToken.None, administrator?.AccessToken);
            }
            finally
            {
                if (singleAccount && policy.SetCodeInstallPath(sid, request.FilePath, false) is { Success: false } revoked)
                    System.Diagnostics.Trace.TraceError("收回安装包的临时放行失败：{0}", revoked.Message);
                if (user) ApprovedUserInstall.SetAccess(request.FilePath, sid, execute: false, remove: true);
            }
            // For all-users installs there is no journal and the written set is empty.
            journal?.Drain();
            var written = journal?.Finish() ?? [];
            var success = process.ExitCode is 0 or 1641 or 3010;
            if (!success)
            {
                StrictInstallLauncher.WriteResult(result, true, InstallationProgress.FailureDetails(process.ExitCode, "安装向导没有报告成功。"), process.ProcessId, true, process.ExitCode);
                return;
            }
            // Outside the protected install roots, only files in the written set count. An empty
            // difference is reported for family review and nothing is allowed.
            var added = InstallationSnapshot.Difference(before, InstallationSnapshot.Capture(roots), request.Sha256,
                StrictDirectory.InstalledApplicationRoots, new HashSet<string>(written, StringComparer.OrdinalIgnoreCase));
            if (added.Count == 0)
            {
                StrictInstallLauncher.WriteResult(result, true, "安装已结束，但没有发现新增程序，请家属核对。", process.ProcessId, true, process.ExitCode, false, true);
                return;
            }
            InstallationSnapshot.SaveChanges(store.RootPath, request, added);
            var allowed = InstallationSnapshot.Allow(store.RootPath, request);
            StrictInstallLauncher.WriteResult(result, true, allowed.Message, process.ProcessId, true, process.ExitCode, allowed.Success, !allowed.Success);
        }
        catch (Exception ex)
        {
            StrictInstallLauncher.WriteResult(result, true, "安装向导未完成：" + ex.Message, null, false, null, false, true);
        }
        finally
        {
            Running.TryRemove(request.Id, out _);
        }
    }

    /// <summary>
    /// 通过预授权管理员任务移交令牌：任务连上本进程的命名管道后，以它的身份复制令牌。
    /// </summary>
    private static WindowsIdentity BorrowAdministratorToken(ControlledDeployment deployment, InstallRequest request)
    {
        // The returned SID is the only account whose token this method accepts.
        var administratorSid = deployment.VerifyRemoteAuthorizationAndTask(request.RemoteDeploymentAuthorizationId ?? "");
        var pipeName = ControlledDeployment.DonorPipePrefix + Guid.NewGuid().ToString("N");
        using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        try
        {
            deployment.RequestTokenDonor(request.Id, administratorSid, pipeName);
            // Waits at most 60 seconds for the task to connect; on timeout, the finally still
            // cleans up the donor request.
            if (!pipe.WaitForConnectionAsync().Wait(TimeSpan.FromSeconds(60)))
                throw new TimeoutException("预授权管理员任务没有响应。");
            // Reading a byte first is needed before RunAsClient can take the client's identity;
            // the byte written afterwards answers the donor once the token has been copied.
            pipe.ReadByte();
            WindowsIdentity? borrowed = null;
            pipe.RunAsClient(() =>
            {
                using var client = WindowsIdentity.GetCurrent(TokenAccessLevels.MaximumAllowed);
                borrowed = new WindowsIdentity(client.Token);
            });
            pipe.WriteByte(1);
            pipe.Flush();
            if (borrowed?.User?.Value != administratorSid)
            {
                borrowed?.Dispose();
                throw new UnauthorizedAccessException("移交的令牌不属于预授权管理员。");
            }
            return borrowed;
        }
        finally
        {
            deployment.CleanupTokenDonor(request.Id);
        }
    }

    private static string State(StateStore store) => Path.Combine(store.RootPath, "strict-install-state");
    private static string ClaimPath(StateStore store, string id) => Path.Combine(State(store), id + ".claim");
    private static string ResultPath(StateStore store, string id) => Path.Combine(State(store), id + ".result.json");
}

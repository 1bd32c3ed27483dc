/*
 * Runs a preauthorized administrator installation for an install request and records how it went.
 * RequestTokenDonor checks the scheduled task's identity, writes a donor record that expires after
 * two minutes and starts the task, and CleanupTokenDonor deletes that record. RunJob rechecks the
 * request, the protection state, any remote authorization and the package hash, then starts the
 * silent installer inside a job object and polls IsStillAuthorized while it runs. After a
 * successful remote install it tries to allow the new programs. Progress and outcome go to a
 * result file next to a worker evidence file, both named by request id.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
using PellaNia.Core.Models;
using PellaNia.Core.Security;
using PellaNia.Core.Store;
using PellaNia.Service.StrictPolicy;

namespace PellaNia.Service.StrictInstall;

internal sealed partial class ControlledDeployment
{
    /// <summary>
    /// The request id must be a 32-hex-digit GUID ("N" format), and the pipe name must start with
    /// DonorPipePrefix, compared ordinally so case matters. The SID returned by VerifyTask must
    /// equal administratorSid exactly. Otherwise it throws before anything is written.
    /// </summary>
    internal void RequestTokenDonor(string requestId, string administratorSid, string pipeName)
    {
        if (!Guid.TryParseExact(requestId, "N", out _) || !pipeName.StartsWith(DonorPipePrefix, StringComparison.Ordinal)) throw new InvalidDataException("令牌移交参数无效。");
        StrictDirectory.RequireTrusted(Root);
        // The lock is held until the method returns, so the directory checks, the donor write and
        // the task start all happen under it.
        using var stateLock = Lock();
        Directory.CreateDirectory(Jobs);
        StrictDirectory.RequireTrusted(Jobs);
        var task = GetTask(Scheduler().GetFolder("\\"));
        if (task is null) throw new InvalidOperationException("预授权的管理员安装任务不可用，请家属重新授权。");
        var current = VerifyTask(task);
        if (!string.Equals(current, administratorSid, StringComparison.Ordinal))
            throw new InvalidOperationException("预授权管理员任务身份已变化，请家属重新授权。");
        var path = Path.Combine(Jobs, $"donor-{requestId}.json");
        StrictDirectory.RequireTrustedFile(path); StrictDirectory.RequireTrustedFile(path + ".tmp");
        // The donor record is saved before task.Run. Its expiry is two minutes after now, in UTC.
        new JsonStore<TokenDonor>(path).Save(new TokenDonor(requestId, current, pipeName, DateTime.UtcNow.AddMinutes(2)));
        task.Run(null);
    }
    internal void CleanupTokenDonor(string requestId)
    {
        // An id that is not in "N" format returns at once without touching the disk.
        if (!Guid.TryParseExact(requestId, "N", out _)) return;
        try
        {
            var path = Path.Combine(Jobs, $"donor-{requestId}.json");
            if (File.Exists(path)) File.Delete(path);
        }
        catch (IOException)
        {
            // A stale donor expires after two minutes and cannot authorize another request.
        }
    }
    /// <summary>
    /// Any exception, including the validation throws below, is caught at the end and written as a
    /// failed result, so callers learn the outcome from the result file. Worker evidence is written
    /// first without an installer process id and rewritten after launch.
    /// </summary>
    private void RunJob(Job job, string workerSid)
    {
        var resultPath = Path.Combine(InstallState, job.RequestId + ".result.json");
        var workerPath = Path.Combine(InstallState, job.RequestId + ".worker.json");
        try
        {
            WriteWorkerEvidence(workerPath, new(job.RequestId, workerSid, Process.GetCurrentProcess().SessionId, Environment.ProcessId, null, WindowsIdentity.GetCurrent().IsSystem, DateTime.UtcNow, null, null));
            StrictDirectory.RequireTrustedFile(Path.Combine(Root, "requests.json"));
            // If the request is missing from requests.json, or the file deserializes to null,
            // request is null and the gate below rejects it.
            var request = JsonSerializer.Deserialize<List<InstallRequest>>(File.ReadAllText(Path.Combine(Root, "requests.json")))?.Find(item => item.Id == job.RequestId);
            var statePath = Path.Combine(Root, "strict-applocker-state.json"); StrictDirectory.RequireTrustedFile(statePath);
            var state = JsonSerializer.Deserialize<ProtectionState>(File.ReadAllText(statePath));
            // cloudApproved decides which extensions may run. Cloud requests may be .msi or .exe,
            // and all others only .msi. For example, a non-cloud "setup.EXE" lowercases to ".exe"
            // and is rejected.
            var cloudApproved = request?.ApprovalMode == RequestApprovalMode.CloudAutomatic;
            var ext = request is null ? "" : Path.GetExtension(request.FilePath).ToLowerInvariant();
            // The job, the request and the state must all name the same user SID. The worker must
            // run as the job's administrator, the state must be "enforced" with no pending policy,
            // and the hashes must match ignoring case. Remote jobs also need the stored
            // authorization generation to match the job on both the authorization and the request,
            // with the same administrator and an approved remote deployment.
            if (workerSid != job.AdministratorSid || request is null || !request.RequiresGuardianInstall || !request.IsPermitActive ||
                request.UserSid != job.UserSid || state is null || state.Mode != "enforced" || state.PendingPolicy is not null ||
                state.UserSid != job.UserSid || !string.Equals(request.Sha256, job.Hash, StringComparison.OrdinalIgnoreCase) ||
                (!cloudApproved && ext != ".msi") || (cloudApproved && ext is not (".msi" or ".exe")) ||
                job.Remote && (ReadRemoteAuthorization() is not { } authorization || authorization.Generation != job.RemoteAuthorizationId ||
                               request.RemoteDeploymentAuthorizationId != job.RemoteAuthorizationId ||
                               authorization.AdministratorSid != job.AdministratorSid || !request.RemoteDeployment || !request.RemoteDeploymentApproved))
                throw new InvalidOperationException("申请或当前严格保护状态已改变。");
            if (cloudApproved)
            {
                var configPath = Path.Combine(Root, "config.json"); StrictDirectory.RequireTrustedFile(configPath);
                var config = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(configPath));
                // A cloud approval also needs a ready config, the same machine id and an unexpired
                // approval. It must be neither a direct deployment nor an install as the original
                // user.
                if (config?.CloudAutomaticReady != true || request.ApprovalMachineId != config.MachineId ||
                    request.CloudApprovalExpiresAtUtc is not { } expires || expires <= DateTime.UtcNow || request.DirectDeployment || request.InstallAsOriginalUser)
                    throw new InvalidOperationException("云端安装绑定、时效或配置已经改变。");
                if (request.RemoteInstallPlan is { } cloudPlan)
                {
                    // Only background plans pass, because this job runs the installer with no
                    // window.
                    if (cloudPlan.Presentation != InstallPresentation.Background) throw new InvalidOperationException("此申请计划为桌面向导安装，不能由后台静默任务执行。");
                    RemotePlanSecurity.Validate(cloudPlan, request.RemoteInstallPlanDigest ?? "", job.RemoteAuthorizationId, job.UserSid, request.Sha256, request.FileSize, DateTime.UtcNow);
                    // The plan controls the installer engine and arguments. A valid approval for
                    // the same content-addressed object must not authorize executing it elsewhere.
                    RemotePlanSecurity.RequireExactPackagePath(Root, request);
                }
            }
            string packagePath;
            long expectedSize;
            if (job.Remote)
            {
                // A remote package is read from its canonical staging path and checked against the
                // request's size. A local one comes from the approval ledger entry for the hash.
                packagePath = CanonicalStagingPath(request);
                var directory = Path.GetDirectoryName(packagePath)!;
                StrictDirectory.RequireTrusted(directory); StrictDirectory.RequireTrustedFile(packagePath);
                expectedSize = request.FileSize;
            }
            else
            {
                // The original request may have been rejected or cancelled after consent. Authority then depends on
                // the offline approval ledger.
                var entry = ReadEntry(job.Hash) ?? throw new InvalidOperationException("家属已撤销此安装包授权。");
                if (entry.Size != request.FileSize) throw new InvalidDataException("登记的安装包大小不符。");
                packagePath = PackagePath(entry.Hash); StrictDirectory.RequireTrustedFile(packagePath); expectedSize = entry.Size;
            }
            // FileShare.Read refuses other writers while this stream is open. The stream lives
            // until the method ends, so the hashed bytes stay fixed through the install.
            using var input = new FileStream(packagePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The hash is read from the start of the fresh stream. The uppercase hex output is
            // compared to job.Hash ignoring case. The permit is checked again after hashing.
            if (input.Length != expectedSize || !Convert.ToHexString(SHA256.HashData(input)).Equals(job.Hash, StringComparison.OrdinalIgnoreCase) ||
                !request.IsPermitActive) throw new InvalidDataException("登记的安装包已变化或批准已过期。");
            if (job.Remote)
            {
                if (cloudApproved)
                {
                    // Cloud-approved remote packages go through ValidateRemotePackage.
                    // Phone-approved ones need a valid signature and MSI validation, and COM
                    // failures are rewrapped as InvalidDataException.
                    ValidateRemotePackage(packagePath);
                }
                else
                {
                    if (SignatureVerifier.Verify(packagePath).Status != SignatureStatus.Valid)
                        throw new InvalidDataException("手机审批安装要求 Windows 信任的有效数字签名。");
                    try { ValidateOfflineMsi(packagePath, true); }
                    catch (System.Runtime.InteropServices.COMException exception) { throw new InvalidDataException("无法打开 Windows Installer 数据库：" + exception.Message, exception); }
                }
                // Bind ownership, signature/MSI, consent and content immediately before launch.
                if (!request.IsPermitActive || ReadRemoteAuthorization()?.Generation != job.RemoteAuthorizationId)
                    throw new InvalidOperationException("手机审批安装授权已撤销或过期。");
            }
            // A legacy request has no cloud plan and falls back to the MSI command.
            var engine = request.RemoteInstallPlan?.Engine ?? InstallerEngine.WindowsInstaller;
            (var command, var args) = BuildSilentCommand(engine, packagePath);
            // Snapshots are taken only for cloud approvals. Other jobs get empty roots and a null
            // image, which later skips the snapshot-difference branch.
            var oldRoots = cloudApproved ? InstallationSnapshot.Roots(job.UserSid) : [];
            var oldImage = cloudApproved ? InstallationSnapshot.Capture(oldRoots) : null;
            // With no shell, each argument goes through ArgumentList separately, and the working
            // directory is the system directory.
            var startInfo = new ProcessStartInfo(command) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Environment.SystemDirectory };
            foreach (var arg in args) startInfo.ArgumentList.Add(arg);
            // The job object is declared before the process, so it is disposed after it. The
            // finally below also terminates every process still in the job.
            using var jobObject = CreateKillOnCloseJob();
            using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("安装程序未能启动。");
            try
            {
                AssignProcessToJobObject(jobObject, process.Handle);
                var identity = ReadInstallerIdentity(process);
                WriteWorkerEvidence(workerPath, new(job.RequestId, workerSid, Process.GetCurrentProcess().SessionId, Environment.ProcessId, process.Id, WindowsIdentity.GetCurrent().IsSystem, DateTime.UtcNow, identity.Evidence, identity.Elevated));
                // An interim success result is written before waiting, so a reader can see the
                // install has started.
                StrictInstallLauncher.WriteResult(resultPath, true, "已开始后台静默安装。", process.Id, false, null, false, false);
                var timeout = Stopwatch.StartNew();
                // Polls every two seconds. Each poll checks the timeout first and then
                // authorization. Either failure terminates every process in the job and throws
                // into the outer catch.
                while (!process.WaitForExit(2000))
                {
                    if (timeout.Elapsed >= SilentInstallTimeout) { TerminateJobObject(jobObject, 0xC000013A); throw new TimeoutException("后台静默安装超过 15 分钟未结束（安装包可能在后台弹出隐藏窗口或卡住），已停止进程。"); }
                    if (!IsStillAuthorized(job)) { TerminateJobObject(jobObject, 0xC000013A); throw new InvalidOperationException("安装授权已撤销或保护状态已变化，已停止后台安装。"); }
                }
                var code = process.ExitCode;
                // After the main installer exits, waits up to 60 seconds, polling every 250 ms,
                // for other job processes to finish, then terminates whatever remains.
                var drain = Stopwatch.StartNew();
                while (ActiveJobProcesses(jobObject) > 0 && drain.Elapsed < TimeSpan.FromSeconds(60)) Thread.Sleep(250);
                _ = TerminateJobObject(jobObject, 0);
                // Exit code 0 is plain success. 1641 and 3010 count as success with a restart
                // message, and any other code fails with the code in the message.
                var success = code is 0 or 1641 or 3010;
                var message = code switch { 0 => "安装成功。", 1641 or 3010 => "安装完成，需要重启。", _ => $"后台静默安装未成功（退出码 {code}）。" };
                var allowed = false;
                string? authorizationError = null;
                // Only successful remote installs try to allow the installed programs. An interim
                // result says checking is under way.
                if (success && job.Remote)
                {
                    StrictInstallLauncher.WriteResult(resultPath, true, "已完成安装，正在核验新增程序并放行。", process.Id, false, code, false, false);
                    try
                    {
                        StrictCommandResponse response;
                        if (cloudApproved && oldImage is not null)
                        {
                            // The new snapshot is diffed against the old one over the same roots.
                            // If an MSI yields no candidates, it falls back to verifying MSI
                            // payloads, and that fallback's failures are only traced.
                            var newImage = InstallationSnapshot.Capture(oldRoots);
                            var candidates = InstallationSnapshot.Difference(oldImage, newImage, request.Sha256,
                                StrictDirectory.InstalledApplicationRoots, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                            if (candidates.Count == 0 && ext == ".msi")
                            {
                                try { foreach (var pair in ControlledMsiApplications.VerifyPayloads(request, packagePath, false)) candidates[pair.Key] = pair.Value; }
                                catch (Exception exception) { Trace.TraceWarning("MSI payload fallback skipped for {0}: {1}", request.Id, exception.Message); }
                            }
                            // With UseHomeBackend the allow step runs through HomeAdminTransport
                            // with the request id, otherwise in process. Exit code 0 from either
                            // path means the programs were allowed.
                            if (candidates.Count > 0) { InstallationSnapshot.SaveChanges(Root, request, candidates); response = StrictCommandRunner.UseHomeBackend ? HomeAdminTransport.Invoke(Root, ["--strict-allow-snapshot-apps", request.Id]) : ToCommandResponse(InstallationSnapshot.Allow(Root, request)); }
                            else response = new StrictCommandResponse(1, "", "安装已结束，但未在受控目录检测到新增程序；可能已有相同版本或未安装到老人可用位置。");
                        }
                        else response = StrictCommandRunner.UseHomeBackend ? HomeAdminTransport.Invoke(Root, ["--strict-allow-controlled-apps", request.Id]) : ToCommandResponse(ControlledMsiApplications.Allow(Root, request, packagePath));
                        allowed = response.ExitCode == 0;
                        if (!allowed) { authorizationError = response.Error; Trace.TraceWarning("Automatic application authorization failed for {0}: {1}", request.Id, response.Error); }
                    }
                    catch (Exception exception) { authorizationError = exception.Message; Trace.TraceWarning("Automatic application authorization failed for {0}: {1}", request.Id, exception.Message); }
                    // For cloud approvals the next line overwrites this message, because it is
                    // assigned later.
                    if (!allowed && code == 0) message = "安装成功，但无法自动放行已装程序。";
                    if (!allowed && cloudApproved) message = $"安装已完成，但程序许可或打开入口尚未核验完成：{authorizationError ?? "没有可确认的程序结果。"} 请家属检查后再使用。";
                }
                // The final result marks completion with the same flag as success, and records
                // whether the programs were allowed.
                StrictInstallLauncher.WriteResult(resultPath, success, message, process.Id, success, code, allowed, false);
            }
            finally { try { TerminateJobObject(jobObject, 0xC000013A); } catch { } }
        }
        catch (Exception exception) { StrictInstallLauncher.WriteResult(resultPath, false, $"后台安装失败：{exception.Message}", null, false, null, false, false); }
    }
    /// <summary>
    /// Makes up to three attempts. IO, access and JSON errors on attempts 0 and 1 sleep 500 ms and
    /// retry, and the third such error returns false. Other exception types propagate. For example,
    /// a file locked twice and then readable gives a real answer after about one second.
    /// </summary>
    private bool IsStillAuthorized(Job job)
    {
        for (var attempt = 0; ; attempt++)
        {
            try {
                if (job.Remote && ReadRemoteAuthorization()?.Generation != job.RemoteAuthorizationId) return false;
                var state = JsonSerializer.Deserialize<ProtectionState>(File.ReadAllText(Path.Combine(Root, "strict-applocker-state.json")));
                if (state is null || state.Mode != "enforced" || state.PendingPolicy is not null || state.UserSid != job.UserSid) return false;
                // Periodic revalidation must include the application request ledger. A reject or
                // timeout cancels the request, so an active-file-only check would let an already
                // launched administrator installer continue in the background.
                var request = JsonSerializer.Deserialize<List<InstallRequest>>(File.ReadAllText(Path.Combine(Root, "requests.json")))?.Find(item => item.Id == job.RequestId);
                // Returns true only when the request is still Approved, so a missing request or a
                // later status revokes the install.
                return request?.Status == RequestStatus.Approved;
            }
            catch (Exception exception) when ((exception is IOException or UnauthorizedAccessException or JsonException) && attempt < 2) { Thread.Sleep(500); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { return false; }
        }
    }
    /// <summary>
    /// On failure throws Win32Exception with the last error. If setting limits fails, the handle is
    /// disposed first so it does not leak.
    /// </summary>
    private static SafeFileHandle CreateKillOnCloseJob()
    {
        var handle = CreateJobObject(nint.Zero, null);
        if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
        var limits = new RemoteNativeProcess.ExtendedLimits { Basic = new() { Flags = 0x2000 | 0x0008, ActiveProcesses = 128 } };
        if (!SetInformationJobObject(handle, 9, ref limits, (uint)Marshal.SizeOf<RemoteNativeProcess.ExtendedLimits>())) { handle.Dispose(); throw new Win32Exception(Marshal.GetLastWin32Error()); }
        return handle;
    }
    /// <summary>
    /// A failed query returns 0, which ends RunJob's drain loop at once.
    /// </summary>
    private static uint ActiveJobProcesses(SafeFileHandle job) => QueryInformationJobObject(job, 1, out var accounting, (uint)Marshal.SizeOf<RemoteNativeProcess.BasicAccounting>(), nint.Zero) ? accounting.Active : 0;

    /// <summary>
    /// Maps a policy result to exit code 0 with the message as output, or to 1 with the message as
    /// error.
    /// </summary>
    private static StrictCommandResponse ToCommandResponse(StrictPolicyResult result) => result.Success
        ? new(0, result.Message, "")
        : new(1, "", result.Message);
}

/*
 * Runs an approved installer in the elderly user's own session under that user's token. It allows
 * by hash only programs this install wrote into the user's install roots. Installs run one at a
 * time through the shared Serial semaphore. The user gets temporary read and execute access to the
 * staged package, plus a code-install permit in single-account state, and both are withdrawn in
 * finally whatever the outcome. Progress goes out through Write and RecordOutcome.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using PellaNia.Core.Models;
using PellaNia.Service.StrictPolicy;

namespace PellaNia.Service.StrictInstall;

internal sealed partial class ApprovedUserInstall
{
    /// <summary>
    /// 在老人自己的会话里以老人身份运行获批的原安装向导，记录安装写入的文件；
    /// 只有完全由本次安装写入、位于老人可用位置的程序才按哈希放行。
    /// </summary>
    private void Execute(InstallRequest request, string sid)
    {
        // Serial is released in the outer finally, so a failure at any step, including the package
        // check, frees the next install.
        Serial.Wait();
        try
        {
            // The package stays open with read-only sharing for the whole install, so it cannot be
            // rewritten between CheckPackage and the wizard reading it.
            using var package = new FileStream(request.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            CheckPackage(package, request);
            var roots = InstalledRoots(sid);
            // 老人账户只在安装期间能读取暂存的安装包。
            SetAccess(request.FilePath, sid, execute: true);
            // 单账户状态下向导用的是受 AppLocker 检查的老人令牌：像 StrictCodeInstall 一样，安装期间临时放行这个安装包。
            var policy = new StrictPolicyController(stateStore.RootPath);
            var singleAccount = StrictPolicyController.IsSingleAccountState(stateStore.RootPath);
            try
            {
                if (singleAccount && policy.SetCodeInstallPath(sid, request.FilePath, true) is { Success: false } granted)
                    throw new InvalidOperationException(granted.Message);
                using var journal = new InstallWriteJournal();
                var msi = Path.GetExtension(request.FilePath).Equals(".msi", StringComparison.OrdinalIgnoreCase);
                var command = new RemoteProcessCommand(
                    msi ? Path.Combine(Environment.SystemDirectory, "msiexec.exe") : request.FilePath,
                    msi ? "/i " + RemoteNativeProcess.Quote(request.FilePath) : "",
                    Path.GetDirectoryName(request.FilePath)!, InstallScope.CurrentUser, InstallPresentation.UserWizard,
                    sid, new Dictionary<string, string>());
                // Run reports the started process ID through this callback; it becomes the
                // journal's root and is shown to the user in the progress message.
                var result = RemoteNativeProcess.Run(command, null, (pid, _) =>
                {
                    journal.AddRoot(pid);
                    Write(request, true, "安装向导已在老人桌面打开，请按提示完成安装。", pid);
                }, CancellationToken.None);
                journal.Drain();
                var written = journal.Finish();
                // Only exit codes 0, 1641 and 3010 count as success; any other code records a
                // failed outcome with details and nothing is allowed.
                if (result.ExitCode is not (0 or 1641 or 3010))
                {
                    RecordOutcome(request, false);
                    Write(request, true, InstallationProgress.FailureDetails(result.ExitCode, null), result.ProcessId, exit: result.ExitCode);
                    return;
                }
                var files = new List<InstalledSoftwareInventory.CapturedFile>();
                foreach (var path in written.Where(path => IsInstalledPath(path, roots)))
                {
                    using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                    // One open stream feeds the coverage check, the SHA-256 and the AppLocker hash
                    // condition, and read-only sharing keeps the file from being rewritten between
                    // them.
                    journal.RequireCoverage(path, stream.Length);
                    var sha = Convert.ToHexString(SHA256.HashData(stream));
                    var condition = HomeAppLockerRules.FileHash(stream, path).ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
                    files.Add(new InstalledSoftwareInventory.CapturedFile(path, sha, stream.Length, condition));
                }
                // An install that wrote no executable into the roots is treated as an error, so
                // the catch records it for review rather than reporting success.
                if (files.Count == 0) throw new InvalidDataException("安装已结束，但没有发现本次安装写入的程序。");
                var snapshot = new InstalledSoftwareInventory.Snapshot(request.Id, sid, DateTime.UtcNow,
                    [new InstalledSoftwareInventory.Entry(request.Id, request.SoftwareName, files)]);
                // When grantForChecks is set it replaces the policy call; otherwise
                // StrictPolicyController adds the snapshot as existing software.
                var grant = (grantForChecks ?? (captured => new StrictPolicyController(stateStore.RootPath).AddExistingSoftware(captured, false, false)))(snapshot);
                if (!grant.Success) throw new InvalidOperationException(grant.Message);
                ApprovedApplications.Save(stateStore.RootPath, request, files.ToDictionary(file => file.Path, file => file.Sha256, StringComparer.OrdinalIgnoreCase));
                RecordOutcome(request, true);
                Write(request, true, "安装完成，新装程序已放行。", result.ProcessId, completed: true, exit: result.ExitCode, allowed: true);
            }
            finally
            {
                if (singleAccount && policy.SetCodeInstallPath(sid, request.FilePath, false) is { Success: false } revoked)
                    Trace.TraceError("收回安装包的临时放行失败：{0}", revoked.Message);
                SetAccess(request.FilePath, sid, execute: false, remove: true);
            }
        }
        catch (Exception ex)
        {
            RecordOutcome(request, false);
            Write(request, true, "安装未完成：" + ex.Message, null, needsReview: true);
        }
        finally
        {
            Serial.Release();
        }
    }
}

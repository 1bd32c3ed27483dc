/*
 * Runs one privileged command from an argument array and returns an exit code with either output
 * or an error message. The caller must be an administrator, and when called from the service it
 * must also be SYSTEM. Commands are tried in a fixed order: the desktop ACL change, remote
 * deployment, emergency recovery and inventory scans come first. On a home backend or
 * single-account state, non-SYSTEM callers are then handed to HomeAdminTransport, and what remains
 * runs through StrictPolicyController and the install helpers. Every exception becomes a failure
 * response, so callers only ever see a response.
 */
using PellaNia.Core.Models;
using PellaNia.Core.Store;
using PellaNia.Service.Runtime;
using PellaNia.Service.StrictInstall;
using PellaNia.Service.StrictPolicy;
using Microsoft.Win32;
using System.IO;
using System.Security.Principal;
using System.Text.Json;

namespace PellaNia.Service.StrictPolicy;

internal static class StrictCommandRunner
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, and ReadHomeStatus
    /// relies on this to read the JSON sent back by the delegated status command.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// This is evaluated on every access, reading the registry each time. It is true only on build
    /// 22000 or later when the EditionID value is a string starting with "Core", compared
    /// case-insensitively.
    /// </summary>
    internal static bool UseHomeBackend =>
        OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000) &&
        Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "EditionID", null) is string edition &&
        edition.StartsWith("Core", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// This is the same edition check as UseHomeBackend but limited to Windows builds below 22000,
    /// so at most one of the two properties is true on a given machine.
    /// </summary>
    internal static bool IsWin10Home =>
        OperatingSystem.IsWindows() && !OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000) &&
        Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "EditionID", null) is string edition &&
        edition.StartsWith("Core", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The fromService flag tightens the identity rule and unlocks the commands that only the
    /// service may run. Each branch checks the exact argument count, and a command that matches no
    /// branch ends in an ArgumentException or a Fail response.
    /// </summary>
    internal static StrictCommandResponse Execute(string[] args, bool fromService = false)
    {
        try
        {
            using var current = WindowsIdentity.GetCurrent();
            var administrator = new WindowsPrincipal(current).IsInRole(WindowsBuiltInRole.Administrator);
            // A non-administrator is always refused. When fromService is set, an administrator
            // that is not SYSTEM is also refused.
            if (!administrator || (fromService && !current.IsSystem)) throw new UnauthorizedAccessException("请通过 Windows 管理员授权打开家属设置。");
            // An empty array throws here, and the catch at the end turns that into a Fail
            // response.
            var command = args[0];
            // The desktop ACL command returns before the data root is created or the lock file is
            // opened.
            if (command == "--strict-desktop-acl" && args.Length == 3 && args[2] is "add" or "remove")
            {
                InteractiveAdminSession.ApplyLocalSessionDesktopAcl(args[1], args[2] == "add");
                return Ok();
            }

            var root = DataPaths.Root;
            Directory.CreateDirectory(root);
            // The file stays open until Execute returns. Because it is shared for read and write,
            // it only blocks another opener that asks for exclusive access while a command runs.
            using var transitionLock = new FileStream(Path.Combine(root, "upgrade.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);

            if (command.StartsWith("--strict-deploy-", StringComparison.Ordinal))
            {
                // Deployment commands refuse SYSTEM, so the identity passed to Enroll,
                // EnableRemote and RunJobs is always an interactive administrator.
                if (current.IsSystem) throw new UnauthorizedAccessException("后台安装必须使用家属授权的管理员身份。");
                var deployment = new ControlledDeployment(root);
                if (command == "--strict-deploy-enroll" && args.Length == 2) return Ok(deployment.Enroll(args[1], current));
                if (command == "--strict-deploy-list" && args.Length == 1) return Ok(deployment.List());
                if (command == "--strict-deploy-clear" && args.Length == 1) { deployment.Clear(); return Ok(); }
                if (command == "--strict-deploy-enable-remote" && args.Length == 1)
                {
                    // The directory and the config file are checked before the config is read, so
                    // the push readiness flags come from checked storage.
                    StrictDirectory.RequireTrusted(root);
                    StrictDirectory.RequireTrustedFile(DataPaths.ConfigFile);
                    var config = StateStore.LoadOnly().Config;
                    // Remote deployment is enabled only when at least one of the two push channels
                    // is marked ready.
                    if (!config.DirectPushReady && !config.CloudAutomaticReady) return Fail("请先在家人控制台配置 Server酱或 PushPlus，并确认能收到测试推送。");
                    return Ok(deployment.EnableRemote(current));
                }
                if (command == "--strict-deploy-disable-remote" && args.Length == 1) { deployment.DisableRemote(); return Ok(); }
                if (command == "--strict-deploy-remote-status" && args.Length == 1) return Ok(deployment.RemoteStatus());
                if (command == "--strict-deploy-worker" && args.Length == 1) { deployment.RunJobs(current); return Ok(); }
                // A deploy-prefixed command with an unknown name or a wrong argument count stops
                // here and never reaches the later branches.
                return Fail("后台安装参数无效。");
            }

            if (command == "--strict-emergency-recover" && args.Length is >= 1 and <= 2)
            {
                // SYSTEM may trigger recovery only through the service path. An administrator may
                // always trigger it.
                if (current.IsSystem && !fromService) throw new UnauthorizedAccessException("应急恢复必须由本机 Windows 管理员主动触发。");
                if (UseHomeBackend || StrictPolicyController.IsSingleAccountState(root))
                {
                    if (!current.IsSystem)
                    {
                        // If the delegated attempt fails with a non-zero exit code, execution
                        // falls through and runs the recovery locally in this process.
                        var delegated = HomeAdminTransport.Invoke(root, args);
                        if (delegated.ExitCode == 0) return delegated;
                    }
                }
                // The reset flag counts only as the second argument and only when spelled exactly.
                var resetPassword = args.Length == 2 && args[1] == "--reset-password";
                var report = RunEmergencyRecovery(root, resetPassword);
                return Ok(report);
            }

            // Restoring with no state file is treated as an immediate success, before any
            // delegation or trust checks.
            if (command == "--strict-restore" && args.Length == 1 && !StrictPolicyController.HasState(root)) return Ok();

            // The edition check is read once here, so the later branches all see the same value.
            var home = UseHomeBackend;
            var singleAccount = home || StrictPolicyController.IsSingleAccountState(root);

            // The inventory scan comes before the delegation block, so it always runs locally.
            // Arguments after the first are passed on as a range.
            if (command == "--strict-inventory-scan" && args.Length >= 2)
                return Ok(JsonSerializer.Serialize(InstalledSoftwareInventory.Scan(root, args[1], args[2..]), Json));

            var installerLifecycle = command is "--install-approved" or "--strict-install-state" or "--strict-install-candidates";
            // Installer lifecycle commands are never delegated. Other commands go to the transport
            // for non-SYSTEM callers in single-account mode, and setup preview and quick enable
            // are always sent there.
            if (!current.IsSystem && !installerLifecycle && (singleAccount || command is "--strict-setup-preview" or "--strict-quick-enable"))
            {
                if (home && command == "--strict-audit") return Fail("家庭版请在家属设置向导中开始试用检查。");
                var delegated = HomeAdminTransport.Invoke(root, args);
                // The delegated result is returned when it succeeded, when the command is quick
                // enable, or in single-account mode unless this is restore on a non-home backend.
                // For example, a failed delegated restore in non-home single-account state falls
                // through and runs locally, and a failed setup preview outside single-account mode
                // also runs locally.
                if (delegated.ExitCode == 0 || (singleAccount && (home || command != "--strict-restore") || command == "--strict-quick-enable")) return delegated;
            }

            if (command == "--strict-setup-preview" && args.Length == 1)
                return Ok(JsonSerializer.Serialize(StrictSetupCommands.Preview(), Json));

            var controller = new StrictPolicyController(root);
            if (command == "--strict-status" && args.Length == 1)
            {
                var view = controller.GetStatus();
                // Status reports exit code 1 when the view's mode is "error", but the JSON is
                // still returned as output.
                return new StrictCommandResponse(view.Mode == "error" ? 1 : 0, JsonSerializer.Serialize(view, Json), "");
            }

            // Every branch below requires the data root to pass the trust check first.
            StrictDirectory.RequireTrusted(root);
            if (command == "--strict-backups" && args.Length == 1)
                return Ok(JsonSerializer.Serialize(controller.ListBackups(), Json));
            if (command == "--strict-backup-diff" && args.Length == 2)
                return Ok(controller.PreviewBackupRestore(args[1]));
            if (command is "--strict-backup-save" or "--strict-backup-restore" or "--strict-recover-pending")
            {
                // Each case checks its own argument count, and any other combination throws.
                // Restoring a backup also needs the literal overwrite confirmation as its third
                // argument.
                StrictPolicyResult result = command switch
                {
                    "--strict-backup-save" when args.Length == 1 => controller.SavePolicyBackup(),
                    "--strict-backup-restore" when args.Length == 3 && args[2] == "--confirm-overwrite" => controller.RestorePolicyBackup(args[1], true),
                    "--strict-recover-pending" when args.Length == 2 && args[1] is "accept" or "rollback" => controller.RecoverPending(args[1] == "rollback"),
                    _ => throw new ArgumentException("策略恢复参数无效。")
                };
                return new StrictCommandResponse(result.Success ? 0 : 1, result.Message, "");
            }
            if (command == "--strict-updates" && args.Length == 2 && args[1] is "enable" or "disable")
            {
                var result = controller.SetOfficialUpdates(args[1] == "enable");
                return new StrictCommandResponse(result.Success ? 0 : 1, result.Message, "");
            }
            if (command == "--strict-quick-enable" && args.Length is >= 1 and <= 2)
            {
                var result = StrictSetupCommands.QuickEnable(root, args.Length == 2 ? args[1] : null);
                // Quick enable returns its message as output, and on failure also as the error
                // text.
                return new StrictCommandResponse(result.Success ? 0 : 1, result.Message, result.Success ? "" : result.Message);
            }
            if (command == "--strict-inventory-apply" && args.Length >= 4)
            {
                // Arguments after the first three are the selection, and the three false flags are
                // passed through unchanged.
                var applyResult = StrictSetupCommands.AddInventory(root, args[1], args[2], args[3..], false, false, false);
                return new StrictCommandResponse(applyResult.Success ? 0 : 1, applyResult.Message, "");
            }
            if (command == "--strict-inventory-revoke" && args.Length >= 4)
            {
                // The snapshot and the selection are loaded by the same two identifiers, so the
                // revoke works against the scan they came from.
                var snapshot = InstalledSoftwareInventory.LoadSnapshot(root, args[1], args[2]);
                var selection = InstalledSoftwareInventory.LoadSelection(root, args[1], args[2], args[3..]);
                var revoked = controller.RevokeExistingSoftware(selection, snapshot);
                return new StrictCommandResponse(revoked.Success ? 0 : 1, revoked.Message, "");
            }
            // The temporary state file and the lock file are checked before any command that can
            // change the AppLocker policy.
            StrictDirectory.RequireTrustedFile(Path.Combine(root, "strict-applocker-state.json.tmp"));
            StrictDirectory.RequireTrustedFile(Path.Combine(root, "strict-applocker.lock"));
            // This runs only from the service on a home backend, with an id in the 32-hex-digit
            // GUID format that has no separators.
            if (command == "--strict-allow-controlled-apps" && args.Length == 2 && home && fromService && Guid.TryParseExact(args[1], "N", out var installId))
            {
                StrictDirectory.RequireTrustedFile(DataPaths.RequestsFile);
                var requests = StateStore.LoadOnly();
                var request = requests.FindRequest(args[1]);
                // Every condition must hold. The request must be approved and marked for
                // guardian-installed remote deployment, and its launch must have started but not
                // completed with one of the listed exit codes.
                if (request is null || !request.RemoteDeployment || !request.RemoteDeploymentApproved
                    || !request.RequiresGuardianInstall
                    || request.Status is not RequestStatus.Approved
                    || StrictInstallLauncher.GetLaunchResult(requests, request.Id) is not { Started: true, Completed: false, ExitCode: 0 or 1641 or 3010 })
                    return Fail("这份申请没有获得后台安装授权。");
                // The application path comes from the request's canonical staging location, not
                // from the arguments.
                var appPath = new ControlledDeployment(root).CanonicalStagingPath(request);
                var result = ControlledMsiApplications.Allow(root, request, appPath);
                return result.Success ? Ok(result.Message) : Fail(result.Message);
            }
            if (command == "--strict-allow-snapshot-apps" && args.Length == 2 && home && fromService && Guid.TryParseExact(args[1], "N", out installId))
            {
                StrictDirectory.RequireTrustedFile(DataPaths.RequestsFile);
                var requests = StateStore.LoadOnly();
                var request = requests.FindRequest(args[1]);
                // This has the same checks as the controlled-apps branch, plus a requirement that
                // the request was approved in cloud automatic mode.
                if (request is null || request.ApprovalMode != RequestApprovalMode.CloudAutomatic
                    || !request.RemoteDeployment || !request.RemoteDeploymentApproved
                    || !request.RequiresGuardianInstall
                    || request.Status is not RequestStatus.Approved
                    || StrictInstallLauncher.GetLaunchResult(requests, request.Id) is not { Started: true, Completed: false, ExitCode: 0 or 1641 or 3010 })
                    return Fail("这份申请没有获得快照放行授权。");
                var result = InstallationSnapshot.Allow(root, request);
                return result.Success ? Ok(result.Message) : Fail(result.Message);
            }
            if (command == "--strict-audit-findings" && args.Length == 1)
                return Ok(JsonSerializer.Serialize(controller.ReadAuditFindings()));

            if (installerLifecycle || command == "--strict-allow-installed")
            {
                // At least a request id is required. SYSTEM may never run the lifecycle commands
                // and may run allow-installed only from the service.
                if (args.Length < 2 || current.IsSystem && (installerLifecycle || !fromService))
                    throw new UnauthorizedAccessException("严格安装需要守护人在本机授权。");
                // On a home backend a non-SYSTEM caller reads status through the transport,
                // because the local controller is not used there.
                var status = home && !current.IsSystem ? ReadHomeStatus(root) : controller.GetStatus();
                // Strict protection must be enforced with a known user SID, because every launcher
                // call below is scoped to that SID.
                if (status is not { Mode: "enforced", UserSid: not null }) throw new InvalidOperationException("严格保护未通过状态检查。");
                foreach (var name in new[] { "strict-install-staging", "strict-install-state" })
                {
                    var directory = Path.Combine(root, name);
                    // Staging and state directories are checked only if they already exist, so a
                    // first install is not blocked.
                    if (Directory.Exists(directory)) StrictDirectory.RequireTrusted(directory);
                }
                StrictDirectory.RequireTrustedFile(DataPaths.RequestsFile);
                var requests = StateStore.LoadOnly();
                if (command == "--strict-install-state" && args.Length == 2)
                    return Ok(JsonSerializer.Serialize(StrictInstallLauncher.GetWindowState(requests, args[1], status.UserSid), Json));
                if (command == "--install-approved" && (args.Length == 2 || args.Length == 3 && args[2] == "--wait"))
                {
                    var waitForCompletion = args.Length == 3;
                    var startResult = StrictInstallLauncher.Install(requests, args[1], status.UserSid, waitForCompletion);
                    // With --wait the exit code shows completion, and without it only whether the
                    // launch started.
                    return new StrictCommandResponse(waitForCompletion ? startResult.Completed ? 0 : 1 : startResult.Started ? 0 : 1, startResult.Message, "");
                }
                // Candidate listing and allowing both need a completed request owned by the status
                // SID. Otherwise the call throws and becomes a failure.
                var request = StrictInstallLauncher.RequireCompletedRequest(requests, args[1], status.UserSid);
                if (command == "--strict-install-candidates" && args.Length == 2)
                    return Ok(JsonSerializer.Serialize(StrictInstallLauncher.FindInstalledCandidates(request.CreatedAt)));
                if (command == "--strict-allow-installed" && args.Length >= 3)
                {
                    var result = controller.AllowInstalled(request, args[2..]);
                    // The request is marked as having its applications allowed only after the
                    // controller succeeds.
                    if (result.Success) StrictInstallLauncher.RecordApplicationsAllowed(requests, request.Id);
                    return new StrictCommandResponse(result.Success ? 0 : 1, result.Message, "");
                }
                throw new ArgumentException("严格安装参数无效。");
            }

            StrictPolicyResult command_result = command switch
            {
                "--strict-audit" when args.Length == 3 && !home => controller.Audit(args[1], Path.GetFullPath(args[2])),
                "--strict-setup-audit" when args.Length >= 2 => StrictSetupCommands.Audit(root, args[1], args[2..]),
                "--strict-enforce" when args.Length == 1 => controller.Enforce(),
                "--strict-restore" when args.Length == 1 => controller.Restore(),
                _ => throw new ArgumentException("严格保护参数无效。")
            };
            return new StrictCommandResponse(command_result.Success ? 0 : 1, command_result.Message, "");
        }
        catch (Exception exception)
        {
            // Any thrown exception, including authorization errors and bad arguments, becomes exit
            // code 1 with only the exception message.
            return Fail(exception.Message);
        }
    }

    /// <summary>
    /// The backup is taken before the pause file is deleted or any restore is tried, so the
    /// previous state can still be inspected. The report text is both logged and returned.
    /// </summary>
    private static string RunEmergencyRecovery(string root, bool resetPassword)
    {
        // Timestamps resolve to the second, so two recoveries in the same second share one folder,
        // and copies overwrite earlier copies.
        var timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var backup = Path.Combine(root, "backups", $"emergency-recover-{timestamp}");
        Directory.CreateDirectory(backup);
        foreach (var file in new[] { "strict-applocker-state.json", "config.json", "maintenance-pause.json" })
        {
            var source = Path.Combine(root, file);
            if (File.Exists(source)) File.Copy(source, Path.Combine(backup, file), true);
        }

        var report = new List<string>();
        var pauseFile = Path.Combine(root, "maintenance-pause.json");
        if (File.Exists(pauseFile)) File.Delete(pauseFile);
        var controller = new StrictPolicyController(root);
        try
        {
            // A normal restore that returns failure is reported as is. Only an exception triggers
            // the fallback below.
            if (StrictPolicyController.HasState(root))
            {
                var restored = controller.Restore();
                report.Add(restored.Success ? "已安全恢复 AppLocker 策略。" : $"常规恢复返回：{restored.Message}");
            }
            else
            {
                report.Add("未发现活动的严格保护状态文件。");
            }
        }
        catch (Exception exception)
        {
            try
            {
                if (UseHomeBackend)
                {
                    // The fallback applies an empty AppLocker policy, either through the home
                    // store or through PowerShell.
                    HomeAppLockerStore.Apply("<AppLockerPolicy Version=\"1\" />");
                }
                else
                {
                    var emptyPolicy = Path.Combine(backup, "empty-applocker.xml");
                    File.WriteAllText(emptyPolicy, "<AppLockerPolicy Version=\"1\" />");
                    // Single quotes in the path are doubled so it stays inside the PowerShell
                    // single-quoted string, and the call is given a 20000 ms limit.
                    StrictPolicyController.PowerShell($"Set-AppLockerPolicy -XmlPolicy '{emptyPolicy.Replace("'", "''")}'", false, 20000);
                }

                var activeState = Path.Combine(root, "strict-applocker-state.json");
                // The state file is removed only after the empty policy has been applied without
                // throwing.
                if (File.Exists(activeState)) File.Delete(activeState);
                report.Add("检测到策略状态文件异常，已执行兜底清理并恢复系统默认放行。");
            }
            catch (Exception fallbackException)
            {
                // If both restore and fallback fail, both messages are kept in the report instead
                // of being thrown.
                report.Add($"兜底清理未完成：{exception.Message} / {fallbackException.Message}");
            }
        }

        if (resetPassword)
        {
            var store = StateStore.LoadOnly();
            // An empty hash is stored so that the main window offers to set a new password.
            store.Config.GuardianPasswordHash = "";
            store.SaveConfig();
            report.Add("已清空守护人管理密码，下次打开主界面可重新设置。");
        }

        var logs = Path.Combine(root, "logs");
        Directory.CreateDirectory(logs);
        // Each recovery appends one line recording the reset flag, the backup folder and the
        // joined report.
        File.AppendAllText(Path.Combine(logs, "emergency-recovery.log"),
            $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] ResetPassword={resetPassword} Backup={backup} Result={string.Join(" ", report)}{Environment.NewLine}");
        return $"应急恢复已完成（备份位于 {backup}）：" + string.Join(" ", report);
    }

    /// <summary>
    /// This asks the delegated side for status. A non-zero exit becomes an error view carrying the
    /// transport's error text, and a null deserialization becomes an error view with no details.
    /// </summary>
    private static PellaNia.Core.Protocol.StrictPolicyView ReadHomeStatus(string root)
    {
        var response = HomeAdminTransport.Invoke(root, ["--strict-status"]);
        if (response.ExitCode != 0)
        {
            return new PellaNia.Core.Protocol.StrictPolicyView("error", null, response.Error, false, false);
        }

        return System.Text.Json.JsonSerializer.Deserialize<PellaNia.Core.Protocol.StrictPolicyView>(response.Output, Json)
               ?? new PellaNia.Core.Protocol.StrictPolicyView("error", null, null, false, false);
    }

    /// <summary>
    /// Success puts text only in the output field, and failure puts it only in the error field,
    /// each with a fixed exit code.
    /// </summary>
    private static StrictCommandResponse Ok(string output = "") => new(0, output, "");
    private static StrictCommandResponse Fail(string message) => new(1, "", message);
}

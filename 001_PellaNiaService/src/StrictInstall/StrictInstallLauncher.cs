/*
 * Runs a guardian-approved installer once, as an elevated administrator, for one user's request,
 * and tracks each attempt as files in a "strict-install-state" folder under the store root. A
 * ".claim" file marks that a launch was tried, and a ".result.json" file holds the latest outcome.
 * GetWindowState combines those files with the stored request to decide whether a launch may
 * begin. Install checks the request and the package, creates the claim, starts the installer, and
 * records the start and, when waiting, the exit code. Confirming the install and recording allowed
 * applications both require a completed result.
 */
using PellaNia.Core.Models;
using PellaNia.Core.Protocol;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using PellaNia.Service.Runtime;

namespace PellaNia.Service.StrictInstall;

public static class StrictInstallLauncher
{
    /// <summary>
    /// Returns null for a requestId that is not a GUID, and for a missing or unreadable result
    /// file. Any GUID spelling maps to the same file through the lowercase "N" form, so
    /// "3F2504E0-4F89-11D3-9A0C-0305E82C3301" and "3f2504e04f8911d39a0c0305e82c3301" both read
    /// "3f2504e04f8911d39a0c0305e82c3301.result.json".
    /// </summary>
    public static InstallResult? GetLaunchResult(StateStore store, string requestId)
    {
        if (!Guid.TryParse(requestId, out var id))
        {
            return null;
        }

        var path = Path.Combine(store.RootPath, "strict-install-state", id.ToString("N") + ".result.json");
        return ReadExistingResult(path);
    }

    internal static InstallationStateView GetWindowState(StateStore store, string requestId, string userSid)
    {
        if (!Guid.TryParse(requestId, out var id)) throw new InvalidOperationException("申请编号无效，请重新选择申请。");
        // Requests are looked up by the hyphen-free "N" form of the GUID.
        var request = store.FindRequest(id.ToString("N"));
        if (request is null || !request.RequiresGuardianInstall || request.UserSid != userSid)
        {
            throw new InvalidOperationException("找不到对应老人账户的安装申请，请返回控制台重新选择。");
        }

        var result = GetLaunchResult(store, request.Id);
        // Checking for the claim and result files separately from the parsed result means that a
        // corrupt or unreadable result file still blocks a new launch.
        var claimed = File.Exists(Path.Combine(store.RootPath, "strict-install-state", request.Id + ".claim"));
        var resultFile = File.Exists(Path.Combine(store.RootPath, "strict-install-state", request.Id + ".result.json"));
        // An approval is current only while its expiry is present and not yet passed in local
        // time. An Approved request with no expiry is never current.
        var currentApproval = request.Status is RequestStatus.Approved
            && request.PermitExpiresAt is { } expiry
            && expiry >= DateTime.Now;
        // Approved requests that are not current are shown as Expired. Every other status is shown
        // unchanged.
        var displayedStatus = currentApproval
            ? request.Status
            : request.Status is RequestStatus.Approved ? RequestStatus.Expired : request.Status;
        // A launch needs all of the following: an approval that is not cloud-automatic, a request
        // that does not install as the original user, a current approval, and no result or claim
        // on disk.
        var canLaunch = request.ApprovalMode != RequestApprovalMode.CloudAutomatic
            && !request.InstallAsOriginalUser
            && currentApproval
            && result is null
            && !claimed
            && !resultFile;
        // NeedsReview is also raised when no readable result exists but a claim, a result file, or
        // an Installed or Failed status does. For example, a claim with no result file gives
        // NeedsReview true.
        return new InstallationStateView(
            displayedStatus,
            canLaunch,
            result?.Started,
            result?.Completed ?? false,
            result?.ExitCode,
            result?.ApplicationsAllowed ?? false,
            result?.Message ?? request.CloudExecutionResult?.Message ?? "",
            result?.NeedsReview == true || (result is null && (claimed || resultFile || request.Status is RequestStatus.Installed or RequestStatus.Failed)),
            request.InstallAsOriginalUser,
            request.ApprovalMode == RequestApprovalMode.CloudAutomatic,
            request.CloudExecutionResult?.State);
    }

    /// <summary>
    /// Returns false for a requestId that is not a GUID. Otherwise it returns true if either the
    /// claim file or the result file exists.
    /// </summary>
    internal static bool HasRecordedAttempt(StateStore store, string requestId)
        => Guid.TryParse(requestId, out var id) && (
            File.Exists(Path.Combine(store.RootPath, "strict-install-state", id.ToString("N") + ".claim")) ||
            File.Exists(Path.Combine(store.RootPath, "strict-install-state", id.ToString("N") + ".result.json")));

    /// <summary>
    /// Expired is accepted as a status, so a permit that lapses after the installer finished can
    /// still be confirmed. The SID must match exactly under ordinal comparison.
    /// </summary>
    public static InstallRequest RequireCompletedRequest(StateStore store, string requestId, string userSid)
    {
        if (!Guid.TryParse(requestId, out var id) || string.IsNullOrWhiteSpace(userSid))
        {
            throw new InvalidOperationException("申请或老人账户无效。");
        }

        var request = store.FindRequest(id.ToString("N"));
        if (request is null || !request.RequiresGuardianInstall || request.InstallAsOriginalUser ||
            !StringComparer.Ordinal.Equals(request.UserSid, userSid) ||
            request.Status is not RequestStatus.Approved and not RequestStatus.Expired and not RequestStatus.Installed)
        {
            throw new InvalidOperationException("这个申请还没有可确认的安装结果。");
        }
        // Completed is set only by a waited Install whose exit code counted as success.
        if (GetLaunchResult(store, requestId) is not { Completed: true })
        {
            throw new InvalidOperationException("这个申请还没有可确认的安装结果。");
        }
        return request;
    }

    /// <summary>
    /// 家属在本机以管理员身份运行获批的安装包（--install-approved）。每份批准只能启动一次；
    /// wait 时等安装程序结束并记下退出码。
    /// </summary>
    public static InstallResult Install(StateStore store, string requestId, string userSid, bool wait)
    {
        // Elevation is checked before anything is read or written.
        if (!HasElevatedAdministratorToken()) throw new UnauthorizedAccessException("请以管理员身份运行获批的安装包。");
        // Throws for an invalid id or a user mismatch, so the FindRequest call below always finds
        // the request.
        var view = GetWindowState(store, requestId, userSid);
        if (!view.CanStart) throw new InvalidOperationException("这份批准已使用、已过期或不能由家属直接安装。");
        var request = store.FindRequest(Guid.Parse(requestId).ToString("N"))!;
        var state = Path.Combine(store.RootPath, "strict-install-state");
        Directory.CreateDirectory(state);
        // The folder is created first so that the trust check has a directory to inspect.
        PellaNia.Service.StrictPolicy.StrictDirectory.RequireTrusted(state);
        var result = Path.Combine(state, request.Id + ".result.json");
        // The package path is rejected if it is missing or is itself a reparse point.
        if (!IsSafeRegularFile(request.FilePath)) throw new InvalidDataException("获批安装包不存在或不是普通文件。");
        // The package handle stays open until Install returns. Its FileShare.Read setting keeps
        // other writers out while the hash is checked and the installer runs.
        using var package = new FileStream(request.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // HashData reads the whole stream. ToHexString yields uppercase hex, so the comparison
        // ignores case.
        if (package.Length != request.FileSize ||
            !Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(package)).Equals(request.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("获批安装包已改变，请重新申请。");
        // 领取文件只能创建一次，同一份批准不会被再次启动。
        using (var claim = new FileStream(Path.Combine(state, request.Id + ".claim"), FileMode.CreateNew, FileAccess.Write, FileShare.Read)) claim.Flush(true);
        // A ".msi" package runs as "msiexec.exe /i <path>" from the system directory. Any other
        // package runs directly, with its own folder as the working directory.
        var msi = Path.GetExtension(request.FilePath).Equals(".msi", StringComparison.OrdinalIgnoreCase);
        var start = new System.Diagnostics.ProcessStartInfo(msi ? Path.Combine(Environment.SystemDirectory, "msiexec.exe") : request.FilePath)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(request.FilePath)!,
        };
        if (msi) { start.ArgumentList.Add("/i"); start.ArgumentList.Add(request.FilePath); }
        System.Diagnostics.Process? process;
        // When the start fails, a result with Started false is written while the claim file
        // remains. The approval therefore cannot be retried.
        try { process = System.Diagnostics.Process.Start(start); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return WriteResult(result, false, "安装程序未能启动：" + ex.Message, null);
        }
        if (process is null) return WriteResult(result, false, "安装程序未能启动。", null);
        using (process)
        {
            // The started result is written before waiting, so an interrupted wait leaves a
            // started but not completed record.
            var started = WriteResult(result, true, "安装程序已启动，请按向导完成安装。", process.Id);
            if (!wait) return started;
            process.WaitForExit();
            var code = process.ExitCode;
            // Exit codes 0, 1641 and 3010 count as success. For example, 3010 gives Completed
            // true, while 1603 gives Completed false and a message from FailureDetails.
            var success = code is 0 or 1641 or 3010;
            return WriteResult(result, true,
                success ? "安装程序已结束，请选择要放行的已装程序。" : InstallationProgress.FailureDetails(code, null),
                process.Id, completed: success, exitCode: code);
        }
    }

    /// <summary>
    /// Updates the result only when it is already completed. It keeps the message, process id and
    /// exit code, sets ApplicationsAllowed and clears NeedsReview. Guid.Parse throws for an invalid
    /// id.
    /// </summary>
    public static void RecordApplicationsAllowed(StateStore store, string requestId)
    {
        var path = Path.Combine(store.RootPath, "strict-install-state", Guid.Parse(requestId).ToString("N") + ".result.json");
        var current = ReadExistingResult(path);
        if (current?.Completed == true)
        {
            WriteResult(path, true, current.Message, current.ProcessId,
                completed: true, exitCode: current.ExitCode, applicationsAllowed: true, needsReview: false);
        }
    }

    /// <summary>
    /// Scans up to five levels of subfolders under each installation root, skipping reparse points
    /// and system files. The 20,000 cap applies before the date filter, so files beyond it are
    /// never considered. The newest 100 files by creation time that were written or created at or
    /// after since are kept, excluding names that start with "unins".
    /// </summary>
    public static IReadOnlyList<PellaNia.Service.StrictPolicy.StrictSetupCommands.SetupApplication> FindInstalledCandidates(DateTime since)
    {
        var options = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            RecurseSubdirectories = true,
            MaxRecursionDepth = 5,
            AttributesToSkip = FileAttributes.ReparsePoint | FileAttributes.System
        };
        var files = PellaNia.Service.StrictPolicy.StrictDirectory.InstalledApplicationRoots
            .Where(Directory.Exists)
            .SelectMany(root => new DirectoryInfo(root).EnumerateFiles("*.exe", options))
            .Take(20_000)
            .Where(file => file.LastWriteTime >= since || file.CreationTime >= since)
            .Where(file => !file.Name.StartsWith("unins", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(file => file.CreationTime)
            .Take(100);
        var candidates = new List<PellaNia.Service.StrictPolicy.StrictSetupCommands.SetupApplication>();
        foreach (var file in files)
        {
            try
            {
                // Files that OpenInstalledExecutable rejects with the caught exceptions are
                // skipped without notice. The stream only serves as that check.
                using var stream = PellaNia.Service.StrictPolicy.StrictDirectory.OpenInstalledExecutable(file.FullName);
                var description = System.Diagnostics.FileVersionInfo.GetVersionInfo(file.FullName).FileDescription;
                candidates.Add(new PellaNia.Service.StrictPolicy.StrictSetupCommands.SetupApplication(
                    string.IsNullOrWhiteSpace(description) ? file.Name : description,
                    file.FullName));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { }
        }
        return candidates;
    }

    /// <summary>
    /// Every call rewrites every field, so callers must pass earlier values to keep them. The
    /// timestamp is stored in the file but is not returned.
    /// </summary>
    internal static InstallResult WriteResult(string path, bool started, string message, int? pid,
        bool completed = false, int? exitCode = null, bool applicationsAllowed = false, bool needsReview = false)
    {
        // Writing to a uniquely named temporary file and then moving it over the target means
        // readers see either the whole old file or the whole new one.
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(
            temporaryPath,
            JsonSerializer.Serialize(new LaunchResult(started, message, pid, DateTime.Now, completed, exitCode, applicationsAllowed, needsReview)));
        File.Move(temporaryPath, path, overwrite: true);
        return new InstallResult(started, message, pid, completed, exitCode, applicationsAllowed, needsReview);
    }

    private static InstallResult? ReadExistingResult(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }
        try
        {
            // Sharing read, write and delete keeps this reader from blocking a concurrent move
            // that replaces the file.
            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            // A JSON "null" body, malformed JSON and read failures all return null, the same as a
            // missing file.
            var result = JsonSerializer.Deserialize<LaunchResult>(stream);
            return result is null ? null : new InstallResult(
                result.Started,
                result.Message,
                result.ProcessId,
                result.Completed,
                result.ExitCode,
                result.ApplicationsAllowed,
                result.NeedsReview);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static bool IsSafeRegularFile(string path)
        => File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0;

    private static bool HasElevatedAdministratorToken()
        => PellaNia.Core.Security.WindowsAdministrator.IsElevated;

    public sealed record InstallResult(bool Started, string Message, int? ProcessId = null,
        bool Completed = false, int? ExitCode = null, bool ApplicationsAllowed = false, bool NeedsReview = false);
    /// <summary>
    /// This is the on-disk shape, with a recorded time. InstallResult is the returned shape without
    /// it.
    /// </summary>
    private sealed record LaunchResult(bool Started, string Message, int? ProcessId, DateTime At,
        bool Completed = false, int? ExitCode = null, bool ApplicationsAllowed = false, bool NeedsReview = false);
}

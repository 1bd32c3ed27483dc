/*
 * Runs guardian-approved silent software installs through a preregistered Windows scheduled task,
 * with all state kept as files under Root. Enroll copies a reviewed offline MSI into the catalog,
 * keyed by its SHA-256. It also registers the task. TryQueue checks a request against either that
 * catalog entry or a remote authorization and a staged file. It then writes a one-time claim and a
 * job file and starts the task. Clear removes the remote authorization, the task, catalog files
 * and job files. Enroll, Clear and TryQueue each hold Lock() while they change these files.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.Versioning;
using PellaNia.Core.Models;
using PellaNia.Core.Store;

namespace PellaNia.Service.StrictInstall;
internal sealed partial class ControlledDeployment
{
    private string Catalog => Path.Combine(Root, "strict-deploy-catalog");
    private string Jobs => Path.Combine(Root, "strict-deploy-jobs");
    private string InstallState => Path.Combine(Root, "strict-install-state");
    private string RemoteAuthorizationPath => Path.Combine(Root, "strict-deploy-remote.json");

        /// <summary>
        /// Maps an installer engine to the executable and arguments for an unattended run. MSI
        /// packages run through the system's msiexec with the package passed after /i; the other
        /// engines run the package itself with their own silent switches. Any other engine throws,
        /// telling the caller to use the interactive wizard instead.
        /// </summary>
        internal static (string File, string[] Args) BuildSilentCommand(InstallerEngine engine, string package)
        {
                switch (engine)
                {
                        case InstallerEngine.WindowsInstaller:
                                return (Path.Combine(Environment.SystemDirectory, "msiexec.exe"), new[] { "/i", package, "/qn", "/norestart", "ALLUSERS=1" });
                        case InstallerEngine.InnoSetup:
                                return (package, new[] { "/VERYSILENT", "/SUPPRESSMSGBOXES", "/NORESTART" });
                        case InstallerEngine.Nsis:
                                return (package, new[] { "/S" });
                        case InstallerEngine.OneDrive:
                                return (package, new[] { "/allusers", "/silent" });
                        default:
                                throw new InvalidOperationException("此安装包没有静默后台命令，需按原计划走交互向导。");
                }
        }

    private readonly string Root;
    private const string TaskName = "PellaNia-ControlledDeployment";
    private const string WorkerArgument = "--strict-deploy-worker";
    /// <summary>
    /// SDDL for a protected DACL that grants full file access to SYSTEM and built-in
    /// Administrators.
    /// </summary>
    private const string TaskSecurity = "D:P(A;;FA;;;SY)(A;;FA;;;BA)";
    internal const string DonorPipePrefix = "PellaNia-AdminDonor-";

    public ControlledDeployment(string root)
    {
        Root = root;
    }

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateJobObject(nint sa, string? name);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetInformationJobObject(Microsoft.Win32.SafeHandles.SafeFileHandle job, int cls, ref RemoteNativeProcess.ExtendedLimits info, uint len);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AssignProcessToJobObject(Microsoft.Win32.SafeHandles.SafeFileHandle job, nint process);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool QueryInformationJobObject(Microsoft.Win32.SafeHandles.SafeFileHandle job, int cls, out RemoteNativeProcess.BasicAccounting info, uint len, nint ret);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool TerminateJobObject(Microsoft.Win32.SafeHandles.SafeFileHandle job, uint exitCode);
    [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, uint access, out Microsoft.Win32.SafeHandles.SafeAccessTokenHandle token);
    /// <summary>
    /// Requires a guardian identity and no active remote authorization. The checks run in order, so
    /// a path or extension error is only reported after those two checks pass.
    /// </summary>
    internal string Enroll(string source, WindowsIdentity identity)
    {
        RequireGuardian(identity);
        if (ReadRemoteAuthorization() is not null) throw new InvalidOperationException("请先撤销远程受控部署，再重新登记安装包。");
        // The extension is compared in lower case, so "D:\pkg\Setup.MSI" is accepted but a
        // relative path or an .exe is not.
        if (!Path.IsPathFullyQualified(source) || Path.GetExtension(source).ToLowerInvariant() != ".msi")
            throw new ArgumentException("请选择家属已审核的离线 MSI 安装包。");
        StrictPolicy.StrictDirectory.RequireTrusted(Root);
        Directory.CreateDirectory(Catalog);
        StrictPolicy.StrictDirectory.RequireTrusted(Catalog);
        using var _ = Lock();
        // The staging copy gets a random name inside the catalog itself, so the later Move stays
        // within one trusted directory.
        var staging = Path.Combine(Catalog, Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
            using (var output = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                    // Flush(true) pushes the copy to disk before it is validated and hashed.
                    input.CopyTo(output); output.Flush(true);
            }
            try { ValidateOfflineMsi(staging, false); }
            catch (System.Runtime.InteropServices.COMException ex) { throw new InvalidDataException("无法打开 Windows Installer 数据库：" + ex.Message, ex); }
            // The hash is taken from the staged copy, so changes to the source file after copying
            // cannot affect what gets registered.
            var entry = new Entry(Path.GetFileName(source), Hash(staging), input.Length);
            var packagePath = PackagePath(entry.Hash);
            // The task is registered before the package is moved in. If registration fails, the
            // finally block removes the staging file and the catalog is left unchanged.
            try { RegisterTask(identity.User!.Value); }
            catch (System.Runtime.InteropServices.COMException ex) { throw new InvalidOperationException("无法注册 Windows 后台安装任务：" + ex.Message, ex); }
            // If a package with the same hash already exists, the existing file is verified and
            // the staging copy is discarded by the finally block.
            if (!File.Exists(packagePath)) File.Move(staging, packagePath);
            else VerifyPackage(entry, packagePath);
            var store = new JsonStore<Entry>(EntryPath(entry.Hash));
            StrictPolicy.StrictDirectory.RequireTrustedFile(store.Path);
            // The store's path with ".tmp" appended must also pass the trust check before the
            // entry is saved.
            StrictPolicy.StrictDirectory.RequireTrustedFile(store.Path + ".tmp");
            store.Save(entry);
            return $"已登记 {entry.Name}（SHA-256 {entry.Hash}）。";
        }
        finally { File.Delete(staging); }
    }
    internal string List()
    {
        StrictPolicy.StrictDirectory.RequireTrusted(Root);
        if (!Directory.Exists(Catalog)) return "尚未登记受控安装包。";
        StrictPolicy.StrictDirectory.RequireTrusted(Catalog);
        // Entries that ReadEntry returns as null are skipped. Each row shows the name and the
        // first 12 characters of the hash, e.g. hash "0123456789ABCDEF..." becomes
        // "[0123456789AB]".
        var rows = Directory.EnumerateFiles(Catalog, "*.json").Select(path => ReadEntry(Path.GetFileNameWithoutExtension(path)))
            .Where(entry => entry is not null).Select(entry => entry!.Name + "  [" + entry.Hash[..12] + "]").ToArray();
        return rows.Length == 0 ? "尚未登记受控安装包。" : string.Join(Environment.NewLine, rows);
    }
    internal void Clear()
    {
        StrictPolicy.StrictDirectory.RequireTrusted(Root);
        using var _ = Lock();
        // The remote authorization is removed first, even when no catalog exists.
        File.Delete(RemoteAuthorizationPath);
        if (!Directory.Exists(Catalog)) return;
        StrictPolicy.StrictDirectory.RequireTrusted(Catalog);
        dynamic scheduler = Scheduler(); dynamic root = scheduler.GetFolder("\\");
        object? task = GetTask(root);
        if (task is not null)
        {
            int state = (int)((dynamic)task).State;
            // Task Scheduler states 2 and 4 mean queued and running. Throwing here leaves the
            // catalog intact, but the remote authorization is already gone.
            if (state is 2 or 4) throw new InvalidOperationException("正在后台安装，请等安装结束后再撤销授权。");
            root.DeleteTask(TaskName, 0);
        }
        foreach (var file in Directory.EnumerateFiles(Catalog)) File.Delete(file);
        if (!Directory.Exists(Jobs)) return;
        StrictPolicy.StrictDirectory.RequireTrusted(Jobs);
        // Only job JSON files are removed; claim files under the install-state folder are
        // untouched.
        foreach (var file in Directory.EnumerateFiles(Jobs, "*.json")) File.Delete(file);
    }
    internal bool TryQueue(InstallRequest request, string sid)
    {
        // The request must be an active guardian install from the same SID. An .msi is allowed in
        // any approval mode, but an .exe only when approval is cloud-automatic.
        if (!request.RequiresGuardianInstall || !request.IsPermitActive || request.UserSid != sid
            || Path.GetExtension(request.FilePath).ToLowerInvariant() is not (".msi" or ".exe")
            || Path.GetExtension(request.FilePath).Equals(".exe", StringComparison.OrdinalIgnoreCase) && request.ApprovalMode != RequestApprovalMode.CloudAutomatic) return false;
        StrictPolicy.StrictDirectory.RequireTrusted(Root);
        using var _ = Lock();
        bool remote = request.RemoteDeployment;
        if (!remote && !Directory.Exists(Catalog)) return false;
        if (!remote) StrictPolicy.StrictDirectory.RequireTrusted(Catalog);
        var authorization = remote ? ReadRemoteAuthorization() : null;
        // A remote request needs a stored authorization, the approved flag, and an authorization
        // id equal to its generation under an exact ordinal comparison.
        if (remote && (authorization is null || !request.RemoteDeploymentApproved || !string.Equals(request.RemoteDeploymentAuthorizationId, authorization.Generation, StringComparison.Ordinal))) return false;
        if (request.ApprovalMode == RequestApprovalMode.CloudAutomatic && request.RemoteInstallPlan is { } approved)
        {
            // A cloud-approved plan is accepted only for background presentation, and is then
            // validated against its digest, the generation, the SID, the hash, the size and the
            // current UTC time.
            if (approved.Presentation != InstallPresentation.Background) return false;
            RemotePlanSecurity.Validate(approved, request.RemoteInstallPlanDigest ?? "", authorization!.Generation, sid, request.Sha256, request.FileSize, DateTime.UtcNow);
            RemotePlanSecurity.RequireExactPackagePath(Root, request);
        }
        Entry entry;
        if (remote)
        {
            var staging = CanonicalStagingPath(request);
            StrictPolicy.StrictDirectory.RequireTrusted(Path.GetDirectoryName(staging)!);
            StrictPolicy.StrictDirectory.RequireTrustedFile(staging);
            // The staged file is re-measured and rehashed at queue time. A size or hash mismatch,
            // compared case-insensitively, declines the request rather than throwing.
            if (!File.Exists(staging) || new FileInfo(staging).Length != request.FileSize || !Hash(staging).Equals(request.Sha256, StringComparison.OrdinalIgnoreCase)) return false;
            entry = new Entry(request.OriginalFileName ?? Path.GetFileName(staging), request.Sha256.ToUpperInvariant(), request.FileSize);
        }
        else entry = ReadEntry(request.Sha256)!;
        // For local requests, a null entry means the hash was never enrolled; either way the
        // recorded size must equal the requested size.
        if (entry is null || entry.Size != request.FileSize) return false;
        // The id must be 32 hex digits without hyphens, because it is used directly in claim and
        // job file names.
        if (!Guid.TryParseExact(request.Id, "N", out Guid _)) throw new InvalidDataException("安装申请编号无效。");
        dynamic scheduler = Scheduler(); dynamic task = GetTask(scheduler.GetFolder("\\")) ?? throw new InvalidOperationException("预授权的安装任务不可用，请家属重新登记。");
        string taskSid = VerifyTask(task);
        // For remote runs, the SID that VerifyTask reads from the task must match the
        // administrator recorded in the authorization.
        if (remote && !string.Equals(taskSid, authorization!.AdministratorSid, StringComparison.Ordinal))
            throw new InvalidOperationException("远程授权对应的管理员任务已变化，请家属重新授权。");
        Directory.CreateDirectory(Jobs); Directory.CreateDirectory(InstallState);
        StrictPolicy.StrictDirectory.RequireTrusted(Jobs);
        StrictPolicy.StrictDirectory.RequireTrusted(InstallState);
        string claim = ClaimPath(request.Id);
        // FileMode.CreateNew makes the claim a one-time marker, so a second attempt with the same
        // id hits the existing file. Cloud-automatic requests treat that as already queued and
        // return true; other requests throw.
        try { using var claimStream = new FileStream(claim, FileMode.CreateNew, FileAccess.Write, FileShare.Read); claimStream.Flush(true); }
        catch (IOException) when (File.Exists(claim))
        {
            if (request.ApprovalMode == RequestApprovalMode.CloudAutomatic) return true;
            throw new InvalidOperationException("这份批准已用于安装。如需再试，请重新提交申请。");
        }
        var jobPath = Path.Combine(Jobs, request.Id + ".json");
        try
        {
            // The job file is written before the task runs, which lets the worker find it under
            // the request id.
            new JsonStore<Job>(jobPath).Save(new Job(request.Id, sid, entry.Hash, taskSid, remote, authorization?.Generation));
            task.Run(null);
            return true;
        }
        catch
        {
            // Only non-cloud requests roll back both files, so they can be retried after a
            // failure; the original exception is rethrown in every case.
            if (request.ApprovalMode != RequestApprovalMode.CloudAutomatic)
            {
                File.Delete(jobPath);
                File.Delete(claim);   // remote (write-once) claim must be KEPT even on failure
            }
            throw;
        }
    }
}

/*
 * Records which executables left by an approved install a standard user may launch, and reads that
 * list back only while it still matches the request. ApprovedUserInstall starts installs that run
 * in the requesting user's account: Queue checks the request as SYSTEM, claims it once with a
 * marker file, clears the approval code, writes a started result and runs Execute in the
 * background. RecoverInterrupted uses the same claim files and launch results to close runs that
 * never reported an outcome. The shared state is the strict-install-state folder under the store
 * root and the request list guarded by RequestsLock.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Text.Json;
using PellaNia.Core.Approval;
using PellaNia.Core.Models;
using PellaNia.Core.Protocol;
using PellaNia.Core.Store;
using PellaNia.Service.Runtime;
using PellaNia.Service.StrictPolicy;
using Microsoft.Win32;

namespace PellaNia.Service.StrictInstall;

internal static class ApprovedApplications
{
    /// <summary>
    /// Only a 32-hex-digit GUID without dashes becomes a file name, so an id cannot carry
    /// separators or "..".
    /// </summary>
    private static string FileName(string root, string id) =>
        Guid.TryParseExact(id, "N", out _)
            ? Path.Combine(root, "strict-install-state", id + ".applications.json")
            : throw new InvalidDataException("申请编号无效。");
    internal static void Save(string root, InstallRequest request, IReadOnlyDictionary<string,string> hashes)
    {
        var applications = new List<ApprovedApplicationView>();
        // Shallower paths come first, then shorter ones, then case-insensitive order. For example,
        // C:\A\app.exe (two separators) precedes C:\A\bin\helper.exe (three), so the 24-entry cap
        // keeps top-level programs.
        foreach (var item in hashes.OrderBy(p => p.Key.Count(c => c == Path.DirectorySeparatorChar)).ThenBy(p => p.Key.Length).ThenBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
        {
            // Executables whose manifest demands elevation are skipped, since a standard user
            // could not open them directly.
            if (RemoteInstallerInspector.ReadExecutionLevel(item.Key) == "requireAdministrator") continue;
            var name = Path.GetFileNameWithoutExtension(item.Key);
            try
            {
                // A product name turns "player" into "Foo Player (player)". A Win32Exception keeps
                // the bare file name.
                var product = FileVersionInfo.GetVersionInfo(item.Key).ProductName;
                if (!string.IsNullOrWhiteSpace(product)) name = product + " (" + name + ")";
            }
            catch (Win32Exception) { }
            // Non-.exe files, excluded paths, the installer package itself (its hash equals
            // request.Sha256) and entries past the 24th are dropped.
            if (!Path.GetExtension(item.Key).Equals(".exe", StringComparison.OrdinalIgnoreCase) ||
                InstallationSnapshot.Excluded(item.Key) || item.Value.Equals(request.Sha256, StringComparison.OrdinalIgnoreCase) ||
                applications.Count >= 24) continue;
            applications.Add(new ApprovedApplicationView(item.Key, item.Value, name));
        }
        // The manifest is never written empty, which matches Read's requirement of at least one
        // entry.
        if (applications.Count == 0) throw new InvalidDataException("已装程序没有可供普通用户直接打开的入口，请家属核验运行权限。");
        var file = FileName(root, request.Id);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // The folder, the manifest and its .tmp sibling name are all checked before JsonStore
        // writes.
        StrictDirectory.RequireTrusted(Path.GetDirectoryName(file)!);
        StrictDirectory.RequireTrustedFile(file);
        StrictDirectory.RequireTrustedFile(file + ".tmp");
        new JsonStore<Manifest>(file).Save(new Manifest(request.Id, request.UserSid, request.Sha256, applications));
    }
    /// <summary>
    /// Any mismatch, or any I/O, access, JSON or argument failure, yields an empty list instead of
    /// an exception. Callers therefore cannot tell a missing manifest from a rejected one.
    /// </summary>
    internal static List<ApprovedApplicationView> Read(string root, InstallRequest request)
    {
        try
        {
            var file = FileName(root, request.Id);
            if (!File.Exists(file)) return [];
            StrictDirectory.RequireTrustedFile(file);
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var manifest = JsonSerializer.Deserialize<Manifest>(stream);
            // The manifest must name this request id, user SID and package hash, and hold 1 to 24
            // entries.
            if (manifest is null || manifest.RequestId != request.Id || manifest.UserSid != request.UserSid ||
                !string.Equals(manifest.PackageSha256, request.Sha256, StringComparison.OrdinalIgnoreCase) ||
                manifest.Applications is not { Count: > 0 and <= 24 }) return [];
            // One bad entry rejects the whole list. Each entry needs a fully qualified .exe path
            // under one of the user's roots, a 64-hex-digit hash and a non-blank name. The root is
            // matched with a trailing separator, so C:\Apps2\x.exe does not match the root
            // C:\Apps.
            return manifest.Applications.Any(a => a is null || !Path.IsPathFullyQualified(a.FilePath) || !Path.GetExtension(a.FilePath).Equals(".exe", StringComparison.OrdinalIgnoreCase) ||
                !InstallationSnapshot.Roots(request.UserSid).Any(r => Path.GetFullPath(a.FilePath).StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) ||
                a.Sha256 is null || a.Sha256.Length != 64 || !a.Sha256.All(Uri.IsHexDigit) || string.IsNullOrWhiteSpace(a.DisplayName))
                ? [] : manifest.Applications;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or JsonException or ArgumentException) { return []; }
    }
    internal sealed record Manifest(string RequestId, string UserSid, string PackageSha256, List<ApprovedApplicationView> Applications);
}

internal sealed partial class ApprovedUserInstall
{
    /// <summary>
    /// Static, so every instance shares this single slot.
    /// </summary>
    private static readonly SemaphoreSlim Serial = new(1, 1);
    private readonly StateStore stateStore;
    private readonly Func<InstalledSoftwareInventory.Snapshot, StrictPolicyResult>? grantForChecks;
    public ApprovedUserInstall(StateStore store, Func<InstalledSoftwareInventory.Snapshot, StrictPolicyResult>? grantForChecks = null) { stateStore = store; this.grantForChecks = grantForChecks; }
    private string State => Path.Combine(stateStore.RootPath, "strict-install-state");
    private string Result(string id) => Path.Combine(State, id + ".result.json");

    /// <summary>
    /// Only claimed original-user requests are examined. Results that completed, never started or
    /// need review are kept. Runs that started without finishing, or that have no result, are
    /// rewritten as not started, with the last known process id.
    /// </summary>
    internal void RecoverInterrupted()
    {
        if (!Directory.Exists(State)) return;
        StrictDirectory.RequireTrusted(State);
        // The lock stays held for the whole loop, so the request list cannot change while it is
        // enumerated.
        lock (stateStore.RequestsLock)
            foreach (var request in stateStore.Requests.Where(r => r.InstallAsOriginalUser && Guid.TryParseExact(r.Id, "N", out _) && File.Exists(Path.Combine(State, r.Id + ".claim"))))
            {
                var state = StrictInstallLauncher.GetLaunchResult(stateStore, request.Id);
                if (state is not null && (state.Completed || !state.Started || state.NeedsReview)) continue;
                Write(request, false, "电脑或守护服务曾中断，本次安装结果尚未核验，临时通行已收回。请检查软件是否装好；需要继续时重新申请，不能重复使用旧码。", state?.ProcessId);
            }
    }

    internal void Queue(InstallRequest request, string sid)
    {
        using var identity = WindowsIdentity.GetCurrent();
        // Only the SYSTEM account may queue an install.
        if (!identity.IsSystem) throw new UnauthorizedAccessException("安装只能由系统守护服务启动。");
        Validate(request, sid, DateTime.UtcNow);
        StrictDirectory.RequireTrusted(stateStore.RootPath);
        Directory.CreateDirectory(State);
        StrictDirectory.RequireTrusted(State);
        var claim = Path.Combine(State, request.Id + ".claim");
        // CreateNew makes the claim atomic: a second Queue for the same id gets an IOException,
        // which becomes the "already used" error because the file exists. Flush(true) forces the
        // byte to disk, so the claim survives a crash and RecoverInterrupted can see it.
        try { using var cf = new FileStream(claim, FileMode.CreateNew, FileAccess.Write, FileShare.Read); cf.WriteByte(1); cf.Flush(true); }
        catch (IOException) when (File.Exists(claim)) { throw new InvalidOperationException("这份批准已用于启动安装，不能重复使用。需要再试时请重新申请。"); }
        // The code is cleared right after the claim, so it cannot be reused even if the install
        // later fails.
        lock (stateStore.RequestsLock) { request.ApprovalCode = null; stateStore.SaveRequests(); }
        Write(request, true, "审批通过，正在准备老人账户中的原安装向导。", null);
        // Fire-and-forget: Queue returns once the started result is written.
        _ = Task.Run(() => Execute(request, sid));
    }
    internal static void Validate(InstallRequest request, string sid, DateTime utcNow)
    {
        // Every condition must hold. A user code expiring exactly at utcNow fails because of <=,
        // while a permit expiring exactly then passes because only < rejects it. A null
        // PermitExpiresAt makes the comparison false and is caught by the null check after it.
        if (!request.InstallAsOriginalUser || !request.RequiresGuardianInstall || request.RunOnly || request.RemoteDeployment || request.UserSid != sid ||
            !Guid.TryParseExact(request.Id, "N", out _) || request.Status != RequestStatus.Approved || request.PermitExpiresAt?.ToUniversalTime() < utcNow ||
            request.PermitExpiresAt is null || request.UserInstallCodeExpiresUtc is null || request.UserInstallCodeExpiresUtc <= utcNow ||
            request.Sha256.Length != 64 || !request.Sha256.All(char.IsAsciiHexDigit) || request.FileSize <= 0)
        {
            throw new InvalidOperationException("这份安装批准无效、已过期或不属于当前老人账户，请重新申请。");
        }
    }
    private void Write(InstallRequest request, bool started, string message, int? pid, bool completed = false, int? exit = null, bool allowed = false, bool needsReview = false) => StrictInstallLauncher.WriteResult(Result(request.Id), started, message, pid, completed, exit, allowed, needsReview);
    /// <summary>
    /// An outcome is applied only while the status is still Approved, so a later second outcome is
    /// ignored. Save failures are traced rather than thrown.
    /// </summary>
    private void RecordOutcome(InstallRequest request, bool installed) { lock (stateStore.RequestsLock) { if (request.Status != RequestStatus.Approved) return; if (installed) ApprovalFlow.MarkInstalled(request, DateTime.Now); else ApprovalFlow.MarkFailed(request, DateTime.Now); try { stateStore.SaveRequests(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Trace.TraceError("保存安装申请索引失败，独立结果文件仍保留：{0}", ex.Message); } } }
    internal static void CheckPackage(FileStream stream, InstallRequest request)
    {
        // The stream is rewound so the hash covers the whole file. A size mismatch short-circuits
        // before any hashing.
        stream.Position = 0;
        if (stream.Length != request.FileSize || !Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).Equals(request.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("获批安装包已改变，请重新申请。另一个文件不能使用本次开通码。");
    }
    /// <summary>
    /// Every explicit rule for the SID is purged first, so rules never pile up. With remove set,
    /// the SID is left with no explicit rule.
    /// </summary>
    internal static void SetAccess(string path, string sid, bool execute, bool remove = false)
    {
        var info = new FileInfo(path);
        var acl = info.GetAccessControl();
        var id = new SecurityIdentifier(sid);
        acl.PurgeAccessRules(id);
        if (!remove) acl.AddAccessRule(new FileSystemAccessRule(id, execute ? FileSystemRights.ReadAndExecute : FileSystemRights.Read, AccessControlType.Allow));
        info.SetAccessControl(acl);
    }

    private static string[] InstalledRoots(string sid)
    {
        // The profile folder comes from the SID's ProfileList entry with environment variables
        // expanded. Without it, only the shared roots apply.
        var raw = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + sid, "ProfileImagePath", null) as string;
        return StrictDirectory.InstalledApplicationRoots.Concat(raw == null ? [] :
        [Path.Combine(Environment.ExpandEnvironmentVariables(raw), "AppData", "Local"), Path.Combine(Environment.ExpandEnvironmentVariables(raw), "AppData", "Roaming")]).ToArray();
    }

    /// <summary>
    /// A path must sit under a root followed by a separator and not inside AppData\Local\Temp.
    /// Names starting with "unins", such as unins000.exe, are rejected.
    /// </summary>
    private static bool IsInstalledPath(string path, string[] roots) => roots.Any(root => path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) &&
        !path.Contains(@"\AppData\Local\Temp\", StringComparison.OrdinalIgnoreCase) && !Path.GetFileName(path).StartsWith("unins", StringComparison.OrdinalIgnoreCase);
}

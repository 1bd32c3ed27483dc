/*
 * Checks a remote install plan against the supplied package, account and digest, and fixes the one
 * staging path where a request's package may live. StrictCodeInstall gives one user temporary
 * read/execute access and a code-install policy entry for a single staged package. Prepare
 * verifies the request and the file hash, writes a one-shot claim file and then a lease file, and
 * only then applies the policy and the ACL. Complete and Sweep read lease files to undo those
 * grants. Prepare, Complete and Sweep all run under one lock.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using PellaNia.Core.Models;
namespace PellaNia.Service.StrictInstall;
/// <summary>
/// Separate remote installation security boundary.
/// </summary>
internal static class RemotePlanSecurity
{
    /// <summary>
    /// Any mismatch throws InvalidDataException, so a caller only continues past this call with a
    /// plan that fits the given package, user, authorization and time.
    /// </summary>
    internal static void Validate(RemoteInstallPlan plan, string digest, string authorization, string sid, string packageHash, long packageSize, DateTime nowUtc)
    {
        // Expiry is exclusive: a plan whose ExpiresUtc equals now is rejected, and the plan's time
        // must be marked UTC. The hash comparison ignores case, but the supplied hash must also be
        // exactly 64 hex characters.
        if (plan.SchemaVersion != 1 ||
            !Enum.IsDefined(plan.Scope) ||
            !Enum.IsDefined(plan.Engine) ||
            !Enum.IsDefined(plan.Presentation) ||
            plan.ExpiresUtc.Kind != DateTimeKind.Utc ||
            plan.ExpiresUtc <= nowUtc.ToUniversalTime() ||
            plan.UserSid != sid ||
            plan.AuthorizationId != authorization ||
            !string.Equals(plan.PackageSha256, packageHash, StringComparison.OrdinalIgnoreCase) ||
            packageHash.Length != 64 ||
            !packageHash.All(Uri.IsHexDigit) ||
            plan.PackageSize != packageSize ||
            packageSize <= 0)
        {
            throw new InvalidDataException("安装计划、原包、账户或有效期不匹配，请重新申请。");
        }

        // Both digests are decoded to bytes so that hex case does not matter, and so that a
        // malformed digest is reported as invalid data rather than as a format error.
        byte[] planned;
        byte[] provided;
        try
        {
            planned = Convert.FromHexString(plan.Digest());
            provided = Convert.FromHexString(digest);
        }
        catch (FormatException exception)
        {
            throw new InvalidDataException("安装计划指纹无效。", exception);
        }
        // FixedTimeEquals also returns false when the lengths differ, so a truncated digest fails
        // here.
        if (!CryptographicOperations.FixedTimeEquals(planned, provided))
            throw new InvalidDataException("安装范围或方式已变化，请家属重新审批。");

        var identity = new SecurityIdentifier(sid);
        // Only account SIDs pass, so well-known group or service SIDs cannot be install targets.
        if (!identity.IsAccountSid())
            throw new InvalidDataException("安装目标必须是受保护的普通账户。");

        // Allowed combinations: a user wizard needs CurrentUser scope, an elevated wizard and
        // OneDrive need AllUsers scope, and an InteractiveExe engine cannot run in the background.
        if (plan.Presentation == InstallPresentation.UserWizard && plan.Scope != InstallScope.CurrentUser)
            throw new InvalidDataException("交互安装向导必须使用老人自己的普通账户权限。");
        if (plan.Presentation == InstallPresentation.ElevatedWizard && plan.Scope != InstallScope.AllUsers)
            throw new InvalidDataException("提权安装向导必须采用管理员安装范围。");
        if (plan.Engine == InstallerEngine.InteractiveExe && plan.Presentation == InstallPresentation.Background)
            throw new InvalidDataException("此 EXE 没有已验证的后台安装接口。");
        if (plan.Engine == InstallerEngine.OneDrive && plan.Scope != InstallScope.AllUsers)
            throw new InvalidDataException("OneDrive 的远程安装采用全用户范围，避免安装到家属账户。");
    }

    /// <summary>
    /// For example, a 32-hex-digit id with WindowsInstaller gives &lt;full
    /// root&gt;\strict-install-staging\&lt;id&gt;.msi, and any other engine gives .exe. Ids with
    /// dashes or braces are rejected.
    /// </summary>
    internal static string CanonicalPackage(string root, string requestId, InstallerEngine engine)
    {
        if (!Guid.TryParseExact(requestId, "N", out _))
            throw new InvalidDataException("安装任务编号无效。");
        return Path.Combine(Path.GetFullPath(root), "strict-install-staging", requestId + (engine == InstallerEngine.WindowsInstaller ? ".msi" : ".exe"));
    }

    internal static void RequireExactPackagePath(string root, InstallRequest request)
    {
        // The request path is made absolute before the comparison, so relative forms and ".."
        // segments cannot match by accident. A request with no remote plan always fails.
        if (request.RemoteInstallPlan is null ||
            !string.Equals(Path.GetFullPath(request.FilePath), CanonicalPackage(root, request.Id, request.RemoteInstallPlan.Engine), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("安装包必须来自对应申请的受保护暂存文件。");
    }
}
internal sealed class StrictCodeInstall
{
    private readonly string _eldersRoot;
    /// <summary>
    /// Serializes claim, lease and ACL changes within this instance, so two calls cannot race on
    /// the same lease files.
    /// </summary>
    private readonly object _gate = new();
    private readonly PellaNia.Service.StrictPolicy.StrictPolicyController _policy;

    public StrictCodeInstall(string root) { _eldersRoot = root; _policy = new(_eldersRoot); }

    private string Staging => Path.Combine(_eldersRoot, "strict-install-staging");
    private string State => Path.Combine(_eldersRoot, "strict-install-state");

    /// Grants only this exact file, and only while the approval is still active.
    internal string Prepare(InstallRequest request, string sid)
    {
        lock (_gate)
        {
            // The file name must equal the request id. The extension check is case-sensitive, so
            // ".EXE" maps to type "Msi" and then fails IsStagedPath.
            if (!request.RequiresGuardianInstall ||
                request.UserSid != sid ||
                !request.IsPermitActive ||
                !Guid.TryParseExact(request.Id, "N", out _) ||
                Path.GetFileNameWithoutExtension(request.FilePath) != request.Id ||
                !IsStagedPath(_eldersRoot, request.FilePath, Path.GetExtension(request.FilePath) == ".exe" ? "Exe" : "Msi"))
            {
                throw new InvalidOperationException("无法验证这份安装申请，请重新提交。");
            }

            PellaNia.Service.StrictPolicy.StrictDirectory.RequireTrusted(_eldersRoot);
            PellaNia.Service.StrictPolicy.StrictDirectory.RequireTrusted(Staging);
            PellaNia.Service.StrictPolicy.StrictDirectory.RequireTrustedFile(request.FilePath);
            // The state directory is created if it is missing and checked for trust only
            // afterwards, because RequireTrusted needs it to exist.
            Directory.CreateDirectory(State);
            PellaNia.Service.StrictPolicy.StrictDirectory.RequireTrusted(State);
            // FileShare.Read blocks writers while the file is hashed. The stream stays open until
            // the lock block ends, which also covers the grant below.
            using var package = new FileStream(request.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The permit is checked again because hashing a large file takes time.
            if (package.Length != request.FileSize ||
                !string.Equals(Convert.ToHexString(SHA256.HashData(package)), request.Sha256, StringComparison.OrdinalIgnoreCase) ||
                !request.IsPermitActive)
            {
                throw new InvalidOperationException("暂存的安装包已变化或批准已过期，请重新申请。");
            }

            var hasLease = Path.Combine(State, request.Id + ".claim");
            try
            {
                // CreateNew makes the claim one-shot: the claim file stays after success, so a
                // second Prepare for the same id fails.
                using var claim = new FileStream(hasLease, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
                claim.Flush(true);
            }
            catch (IOException) when (File.Exists(hasLease))
            {
                throw new InvalidOperationException("这份批准已用于启动安装。如需再试，请重新提交申请。");
            }
            var marker = LeasePath(request.Id);
            var lease = new Lease(sid, request.FilePath, request.PermitExpiresAt!.Value.ToUniversalTime());
            try
            {
                // The lease is written and flushed before any grant, so Sweep can find and undo a
                // grant that was only partly applied.
                using (var stream = new FileStream(marker, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    System.Text.Json.JsonSerializer.Serialize(stream, lease);
                    stream.Flush(true);
                }
                var granted = _policy.SetCodeInstallPath(sid, request.FilePath, true);
                if (!granted.Success) throw new InvalidOperationException(granted.Message);
                // The permit is checked once more after the policy grant. If it has expired, the
                // catch block revokes the grant.
                if (!request.IsPermitActive) throw new InvalidOperationException("安装批准已过期。");
                SetReadAccess(lease, true);
            }
            catch
            {
                // If the revoke clears the marker, the claim is deleted so the request can be
                // retried. If the marker remains, the claim also stays and keeps blocking reuse.
                if (File.Exists(marker)) Revoke(marker, lease);
                if (!File.Exists(marker)) File.Delete(hasLease);
                throw;
            }
            return request.FilePath;
        }
    }

    internal void Complete(string requestId, string sid)
    {
        // An id that is not a valid N-format GUID is ignored silently. A lease is revoked only for
        // the SID it was written for.
        if (!Guid.TryParseExact(requestId, "N", out _)) return;
        lock (_gate)
        {
            var marker = LeasePath(requestId);
            var lease = ReadLease(marker);
            if (lease is { } && lease.UserSid == sid) Revoke(marker, lease);
        }
    }

    /// <summary>
    /// With all set to true, every lease is revoked. Otherwise only leases whose UTC expiry is at
    /// or before now are revoked.
    /// </summary>
    internal void Sweep(bool all = false)
    {
        lock (_gate)
        {
            if (!Directory.Exists(State)) return;
            PellaNia.Service.StrictPolicy.StrictDirectory.RequireTrusted(State);
            foreach (var marker in Directory.EnumerateFiles(State, "*.code-lease"))
            {
                var lease = ReadLease(marker);
                if (lease is { } && (all || lease.ExpiresAtUtc <= DateTime.UtcNow)) Revoke(marker, lease);
            }
        }
    }

    /// <summary>
    /// Returns null for a missing file, and the file's trust is checked before its JSON is parsed.
    /// </summary>
    private Lease? ReadLease(string file)
    {
        if (!File.Exists(file)) return null;
        PellaNia.Service.StrictPolicy.StrictDirectory.RequireTrustedFile(file);
        return System.Text.Json.JsonSerializer.Deserialize<Lease>(File.ReadAllText(file));
    }

    private void Revoke(string marker, Lease lease)
    {
        // The path comes from disk, so it is validated again before any ACL or policy change.
        var type = Path.GetExtension(lease.Path) == ".exe" ? "Exe" : "Msi";
        if (!IsStagedPath(_eldersRoot, lease.Path, type))
            throw new InvalidDataException("安装许可路径无效。");
        if (File.Exists(lease.Path)) SetReadAccess(lease, false);
        // The marker is deleted only when the policy removal succeeds, so a failed removal stays
        // on disk for a later Sweep.
        if (_policy.SetCodeInstallPath(lease.UserSid, lease.Path, false).Success) File.Delete(marker);
    }

    private void SetReadAccess(Lease lease, bool allow)
    {
        PellaNia.Service.StrictPolicy.StrictDirectory.RequireTrusted(Staging);
        PellaNia.Service.StrictPolicy.StrictDirectory.RequireTrustedFile(lease.Path);
        var file = new FileInfo(lease.Path);
        var acl = file.GetAccessControl(AccessControlSections.Access);
        var rule = new System.Security.AccessControl.FileSystemAccessRule(new SecurityIdentifier(lease.UserSid), System.Security.AccessControl.FileSystemRights.ReadAndExecute, System.Security.AccessControl.AccessControlType.Allow);
        // RemoveAccessRuleSpecific removes only a rule that matches exactly: same SID, same
        // ReadAndExecute rights, Allow type.
        if (allow) acl.AddAccessRule(rule);
        else acl.RemoveAccessRuleSpecific(rule);
        file.SetAccessControl(acl);
    }

    private string LeasePath(string requestId) => Path.Combine(State, requestId + ".code-lease");

    /// <summary>
    /// The comparison uses the path string as given, without resolving it. For example,
    /// root\strict-install-staging\&lt;32 hex&gt;.exe with type "Exe" passes, while a subfolder or
    /// a different root fails.
    /// </summary>
    internal static bool IsStagedPath(string root, string path, string type) =>
        path is not null &&
        type is "Exe" or "Msi" &&
        Path.GetExtension(path) == (type == "Exe" ? ".exe" : ".msi") &&
        Guid.TryParseExact(Path.GetFileNameWithoutExtension(path), "N", out _) &&
        string.Equals(path, Path.Combine(root, "strict-install-staging", Path.GetFileName(path)), StringComparison.OrdinalIgnoreCase);

    /// Lease written to disk before policy application, so a sweep can clean it.
    private sealed record Lease(string UserSid, string Path, DateTime ExpiresAtUtc);
}

/*
 * Finds executables an installation added by hashing every .exe under the application roots before
 * and after it, then turns that set into hash-based allow rules. Difference keeps new or changed
 * files that are in protected roots or attributed to the user, and SaveChanges writes them to a
 * per-request JSON file. Allow reloads that file, checks it against the request's approval,
 * rehashes each file through open handles and passes the paths to StrictPolicyController in
 * batches.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using PellaNia.Core.Cloud;
using PellaNia.Core.Models;
using PellaNia.Core.Store;
using PellaNia.Service.StrictPolicy;
namespace PellaNia.Service.StrictInstall;

static class InstallationSnapshot
{
    /// <summary>
    /// Combines the fixed installed-application roots with the user's application root and its
    /// sibling Roaming folder. If resolving the user root throws InvalidDataException, only the
    /// fixed roots are returned; duplicates are removed ignoring case.
    /// </summary>
    internal static string[] Roots(string sid)
    {
        List<string> roots = [.. StrictDirectory.InstalledApplicationRoots];
        try
        {
            var home = RemoteInstallerInspector.UserApplicationRoot(sid);
            roots.Add(home);
            roots.Add(Path.Combine(Path.GetDirectoryName(home)!, "Roaming"));
        }
        catch (InvalidDataException) { }
        return roots.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }
    internal static bool Excluded(string path, bool directory = false) => path.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
        .Any(p => p.Equals("Temp", StringComparison.OrdinalIgnoreCase) ||
                  p.Equals("Tmp", StringComparison.OrdinalIgnoreCase) ||
                  p.Equals("Downloads", StringComparison.OrdinalIgnoreCase) ||
                  p.Equals("Desktop", StringComparison.OrdinalIgnoreCase))
        || !directory && Path.GetFileNameWithoutExtension(path).StartsWith("unins", StringComparison.OrdinalIgnoreCase);
    internal sealed record Image(Dictionary<string, string> Files, string[] Unreadable);
    /// <summary>
    /// 各根目录下全部 EXE 的 SHA-256；读不了的文件或目录记入 Unreadable，比较时整体跳过。
    /// </summary>
    internal static Image Capture(IReadOnlyList<string> roots)
    {
        var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var unreadable = new List<string>();
        // Depth-first walk with an explicit stack; roots that do not exist are dropped up front.
        var pending = new Stack<string>(roots.Where(Directory.Exists));
        while (pending.Count > 0)
        {
            var directory = pending.Pop();
            try
            {
                foreach (var child in Directory.EnumerateDirectories(directory))
                    if (!Excluded(child, true) && (File.GetAttributes(child) & FileAttributes.ReparsePoint) == 0) pending.Push(child);
                foreach (var file in Directory.EnumerateFiles(directory, "*.exe"))
                {
                    if (Excluded(file)) continue;
                    try
                    {
                        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                        // Keys are full paths, so both images and the saved state compare the same
                        // form.
                        files[Path.GetFullPath(file)] = Convert.ToHexString(SHA256.HashData(stream));
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { unreadable.Add(Path.GetFullPath(file)); }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { unreadable.Add(Path.GetFullPath(directory)); }
        }
        return new Image(files, [.. unreadable]);
    }
    internal static Dictionary<string, string> Difference(Image before, Image after, string packageSha256,
        IReadOnlyList<string> protectedRoots, IReadOnlySet<string> attributedUserFiles)
    {
        var added = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var previous = new Dictionary<string, string>(before.Files, StringComparer.OrdinalIgnoreCase);
        // Only files in the after image are checked, so deleted executables never appear in the
        // result.
        foreach (var file in after.Files)
        {
            var full = Path.GetFullPath(file.Key);
            if (Excluded(full) || file.Value.Equals(packageSha256, StringComparison.OrdinalIgnoreCase)) continue;
            if (previous.TryGetValue(full, out var old) && old.Equals(file.Value, StringComparison.OrdinalIgnoreCase)) continue;
            // A file under any unreadable path from either image is left out. The added separator
            // means C:\A matches C:\A\b.exe but not C:\AB\c.exe.
            var unstable = before.Unreadable.Concat(after.Unreadable)
                .Any(p => full.Equals(p, StringComparison.OrdinalIgnoreCase) ||
                          full.StartsWith(p.TrimEnd(Path.DirectorySeparatorChar) +
                              Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
            // Parsed as unstable || (outside every protected root && not attributed). A readable
            // new file is therefore kept if it is under a protected root or listed in
            // attributedUserFiles.
            if (unstable || !protectedRoots.Any(root => full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) &&
                !attributedUserFiles.Contains(full))
                continue;
            added.Add(full, file.Value);
        }
        // More than 512 additions aborts instead of returning a partial set; Allow applies the
        // same bound.
        if (added.Count > 512)
            throw new InvalidDataException("新增运行组件超过512个，请家属检查，未自动放行。");
        return added;
    }
    internal sealed record Changes(
        string RequestId,
        string UserSid,
        string PackageSha256,
        string PlanDigest,
        DateTime CapturedAtUtc,
        Dictionary<string, string> Files);
    internal static void SaveChanges(
        string root,
        InstallRequest request,
        Dictionary<string, string> files)
    {
        // The state file sits in strict-install-state under root, one per request Id, and Allow
        // reads the same path.
        var directory = Path.Combine(root, "strict-install-state");
        Directory.CreateDirectory(directory);
        StrictDirectory.RequireTrusted(directory);
        var path = Path.Combine(
            directory,
            request.Id + ".snapshot-changes.json");
        StrictDirectory.RequireTrustedFile(path);
        StrictDirectory.RequireTrustedFile(path + ".tmp");
        new JsonStore<Changes>(path).Save(new Changes(
            request.Id,
            request.UserSid,
            request.Sha256,
            request.RemoteInstallPlanDigest ?? "",
            DateTime.UtcNow,
            files));
    }
    internal static StrictPolicyResult Allow(string root, InstallRequest request)
    {
        // Parsed as: not CloudAutomatic, or deployment not approved, or a review exists that is
        // invalid or has a different PlanDigest. A request with no review passes this check.
        if (request.ApprovalMode != RequestApprovalMode.CloudAutomatic ||
            !request.RemoteDeploymentApproved ||
            request.InstallationReview is not null &&
                (!request.InstallationReview.IsValid ||
                 request.RemoteInstallPlanDigest != request.InstallationReview.PlanDigest))
            throw new InvalidDataException("快照放行没有对应的家属批准。");
        var statePath = Path.Combine(
            root,
            "strict-install-state",
            request.Id + ".snapshot-changes.json");
        StrictDirectory.RequireTrustedFile(statePath);
        var changes = JsonSerializer.Deserialize<Changes>(
            File.ReadAllText(statePath));
        var reviewed = request.RemoteInstallPlanDigest ?? "";
        // The saved state must match this request's Id, SID, package hash (ignoring case) and plan
        // digest, and must hold 1 to 512 files.
        if (changes is null || changes.RequestId != request.Id ||
            changes.UserSid != request.UserSid ||
            !changes.PackageSha256.Equals(request.Sha256, StringComparison.OrdinalIgnoreCase) ||
            changes.PlanDigest != reviewed || changes.Files.Count is 0 or > 512)
            throw new InvalidDataException("安装已结束，但未确认新增运行程序；可能已有相同版本、安装被取消或没有安装到老人可用的位置。请家属核对安装器结果。");
        // Each opened stream stays open through the policy and ApprovedApplications writes. It is
        // disposed in finally on every exit path, including throws.
        var handles = new List<FileStream>();
        try
        {
            foreach (var file in changes.Files)
            {
                // Stored paths are checked again for exclusion and the package hash because the
                // state file is read back from disk.
                if (Excluded(file.Key) || file.Value.Equals(
                    request.Sha256,
                    StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("安装包、临时文件或卸载器不能永久放行。");
                var stream = StrictDirectory.OpenSnapshotExecutable(
                    file.Key,
                    request.UserSid);
                handles.Add(stream);
                // Any hash mismatch on the freshly opened stream aborts before any policy change.
                if (!Convert.ToHexString(SHA256.HashData(stream))
                    .Equals(file.Value, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("安装核验期间文件改变，未自动放行。");
            }
            var controller = new StrictPolicyController(root);
            // Batches hold at most 24 paths, so 50 files give calls of 24, 24 and 2. A failing
            // batch returns at once, which leaves earlier batches applied and ApprovedApplications
            // unsaved.
            foreach (var group in changes.Files.Chunk(24))
            {
                var hashes = group.ToDictionary(
                    p => p.Key,
                    p => p.Value,
                    StringComparer.OrdinalIgnoreCase);
                var paths = hashes.Keys.ToArray();
                var result = controller.AllowInstalled(
                    request,
                    paths,
                    hashes);
                if (!result.Success) return result;
            }
            ApprovedApplications.Save(root, request, changes.Files);
            return new StrictPolicyResult(
                true,
                "安装完成，已按文件哈希放行运行组件。",
                new PellaNia.Core.Protocol.StrictPolicyView(
                    "enforced",
                    request.UserSid,
                    null,
                    false,
                    false,
                    null));
        }
        finally
        {
            foreach (var handle in handles)
                handle.Dispose();
        }
    }
}

/*
 * Manages remote-install authorization and the catalog checks around it. EnableRemote takes the
 * deploy lock, keeps the existing scheduled task's owner or registers a task for the caller's SID,
 * and saves a fresh authorization whose generation it returns. DisableRemote deletes that record,
 * and RemoteStatus reports whether it can be read. Catalog entries and packages are named by
 * uppercase SHA-256 hex, and VerifyPackage rechecks a package's size and hash against its entry.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using PellaNia.Core.Models;
using PellaNia.Core.Store;
using PellaNia.Service.StrictPolicy;

namespace PellaNia.Service.StrictInstall;

internal sealed partial class ControlledDeployment
{
    internal string EnableRemote(WindowsIdentity identity)
    {
        RequireGuardian(identity);
        StrictDirectory.RequireTrusted(Root);

        using var _ = Lock();
        Directory.CreateDirectory(Catalog);
        StrictDirectory.RequireTrusted(Catalog);
        dynamic folder = Scheduler().GetFolder("\\");
        dynamic? existing = GetTask(folder);
        // An existing task's owner comes from VerifyTask; only when no task exists does the
        // caller's SID become the owner of a newly registered one.
        dynamic owner = existing is not null ? VerifyTask(existing) : identity.User!.Value;
        if (existing is null)
        {
            RegisterTask(owner);
        }

        // Each call stores a new random 32-hex-digit generation, replacing the previous record, so
        // an earlier generation no longer matches.
        RemoteAuthorization authorization = new RemoteAuthorization(owner, Guid.NewGuid().ToString("N"), DateTime.UtcNow);
        var store = new JsonStore<RemoteAuthorization>(RemoteAuthorizationPath);
        StrictDirectory.RequireTrustedFile(store.Path);
        StrictDirectory.RequireTrustedFile(store.Path + ".tmp");
        store.Save(authorization);
        return authorization.Generation;
    }

    internal void DisableRemote()
    {
        StrictDirectory.RequireTrusted(Root);
        using var _ = Lock();
        // File.Delete does not throw when the file is already absent, so disabling twice still
        // succeeds.
        File.Delete(RemoteAuthorizationPath);
    }

    internal string RemoteStatus() => ReadRemoteAuthorization() is null ? "disabled" : "enabled";

    private RemoteAuthorization? ReadRemoteAuthorization()
    {
        if (!File.Exists(RemoteAuthorizationPath))
        {
            return null;
        }

        StrictDirectory.RequireTrustedFile(RemoteAuthorizationPath);
        return JsonSerializer.Deserialize<RemoteAuthorization>(File.ReadAllText(RemoteAuthorizationPath));
    }

    internal string CanonicalStagingPath(InstallRequest request)
    {
        if (!Guid.TryParseExact(request.Id, "N", out _))
        {
            throw new InvalidDataException("安装申请编号无效。");
        }
        string root = Path.GetFullPath(Path.Combine(Root, "strict-install-staging"));
        // The extension comes from OriginalFileName when it is set, otherwise from FilePath. For
        // example, "Setup.EXE" gives ".exe" and the path Root\strict-install-staging\<id>.exe,
        // which the full FilePath must equal, ignoring case.
        string extension = Path.GetExtension(request.OriginalFileName ?? request.FilePath).ToLowerInvariant();
        if (extension is not (".exe" or ".msi"))
        {
            throw new InvalidDataException("不支持的安装包类型。");
        }
        string canonical = Path.Combine(root, request.Id + extension);
        string actual = Path.GetFullPath(request.FilePath);
        if (!string.Equals(canonical, actual, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("远程安装包必须来自受保护的原始暂存文件。");
        }
        return canonical;
    }

    private FileStream Lock()
    {
        string path = Path.Combine(Root, "strict-deploy.lock");
        StrictDirectory.RequireTrustedFile(path);
        var clock = Stopwatch.StartNew();
        while (true)
        {
            try
            {
                return File.Open(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException ex) when ((ex.HResult & 0xFFFF) == 32 && clock.Elapsed < TimeSpan.FromSeconds(5))
            {
                Thread.Sleep(50);
            }
        }
    }

    private Entry? ReadEntry(string hash)
    {
        // A SHA-256 hex digest is 64 characters, so any other input returns null before the file
        // system is touched.
        if (hash.Length != 64 || !hash.All(Uri.IsHexDigit))
        {
            return null;
        }
        string path = EntryPath(hash);
        if (!File.Exists(path))
        {
            return null;
        }
        StrictDirectory.RequireTrustedFile(path);
        var entry = JsonSerializer.Deserialize<Entry>(File.ReadAllText(path));
        // The stored Hash must match the file name's digest, ignoring case; otherwise the entry is
        // treated as missing.
        return entry?.Hash.Equals(hash, StringComparison.OrdinalIgnoreCase) == true ? entry : null;
    }
    private string EntryPath(string hash) => Path.Combine(Catalog, hash.ToUpperInvariant() + ".json");
    private string PackagePath(string hash) => Path.Combine(Catalog, hash.ToUpperInvariant() + ".msi");
    private string ClaimPath(string id) => Path.Combine(InstallState, id + ".claim");

    private static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    private static void VerifyPackage(Entry entry, string path)
    {
        StrictDirectory.RequireTrustedFile(path);
        // The hash comparison is ordinal, so entry.Hash must be in the uppercase form that
        // Convert.ToHexString produces.
        if (new FileInfo(path).Length != entry.Size || Hash(path) != entry.Hash)
        {
            throw new InvalidDataException("已登记的安装包内容不符。");
        }
    }
}

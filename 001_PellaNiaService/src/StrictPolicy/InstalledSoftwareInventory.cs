using System.Security.Cryptography;
using System.Text.Json;

namespace PellaNia.Service.StrictPolicy;

/// <summary>
/// 本机已装软件的清单。扫描时就记下每个程序文件的哈希与 AppLocker 哈希条件，
/// 之后按清单放行的正是扫描时看到的文件。
/// </summary>
public static class InstalledSoftwareInventory
{
    public sealed record CapturedFile(string Path, string Sha256, long Length, string Condition);

    /// <summary>打包应用（appx:）按发布者与包名放行。</summary>
    public sealed record PackageIdentity(string Publisher, string Name);

    public sealed record Entry(string Id, string Name, List<CapturedFile> Files, PackageIdentity? Package = null);

    public sealed record Snapshot(string ScanId, string UserSid, DateTime CapturedAtUtc, List<Entry> Entries);

    public sealed record ApplicationView(string Id, string Name, string Path);

    public sealed record ScanResult(string ScanId, List<ApplicationView> Applications);

    private static string Folder(string root) => Path.Combine(root, "strict-inventory");

    /// <summary>扫描本机软件（外加调用方给出的 EXE），保存清单并返回可选的程序。</summary>
    public static ScanResult Scan(string root, string sid, IReadOnlyList<string>? extra = null)
    {
        var preview = StrictSetupCommands.Preview(inventory: true);
        if (!preview.Supported && preview.Applications.Count == 0) throw new InvalidOperationException(preview.Message);
        var candidates = preview.Applications
            .Where(app => !app.Path.StartsWith(StrictSetupCommands.PackagePrefix, StringComparison.OrdinalIgnoreCase))
            .Select(app => (app.Name, app.Path))
            .Concat((extra ?? []).Select(path => (Name: System.IO.Path.GetFileNameWithoutExtension(path), Path: System.IO.Path.GetFullPath(path))))
            .DistinctBy(app => app.Path, StringComparer.OrdinalIgnoreCase)
            .Take(StrictSetupCommands.MaxSelections);
        var entries = new List<Entry>();
        foreach (var (name, path) in candidates)
        {
            if (!System.IO.Path.GetExtension(path).Equals(".exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) continue;
            try { entries.Add(new Entry(Guid.NewGuid().ToString("N"), name, [Capture(path)])); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or System.ComponentModel.Win32Exception) { }
        }
        var families = preview.Applications.Where(app => app.Path.StartsWith(StrictSetupCommands.PackagePrefix, StringComparison.OrdinalIgnoreCase))
            .ToDictionary(app => app.Path[StrictSetupCommands.PackagePrefix.Length..], app => app.Name, StringComparer.OrdinalIgnoreCase);
        foreach (var package in Packages(families.Keys))
            entries.Add(new Entry(Guid.NewGuid().ToString("N"), families[package.Family], [], new PackageIdentity(package.Publisher, package.Name)));
        var snapshot = new Snapshot(Guid.NewGuid().ToString("N"), sid, DateTime.UtcNow, entries);
        Directory.CreateDirectory(Folder(root));
        StrictDirectory.RequireTrusted(Folder(root));
        var file = SnapshotPath(root, snapshot.ScanId);
        StrictDirectory.RequireTrustedFile(file);
        File.WriteAllText(file, JsonSerializer.Serialize(snapshot));
        return new ScanResult(snapshot.ScanId, entries.Select(entry => new ApplicationView(entry.Id, entry.Name,
            entry.Package is { } package ? StrictSetupCommands.PackagePrefix + package.Name : entry.Files[0].Path)).ToList());
    }

    public static Snapshot LoadSnapshot(string root, string sid, string scanId)
    {
        if (!Guid.TryParseExact(scanId, "N", out _)) throw new ArgumentException("软件清单编号无效。");
        var file = SnapshotPath(root, scanId);
        StrictDirectory.RequireTrustedFile(file);
        if (!File.Exists(file)) throw new InvalidOperationException("软件清单已失效，请重新扫描。");
        var snapshot = JsonSerializer.Deserialize<Snapshot>(File.ReadAllText(file)) ?? throw new InvalidDataException("软件清单无效。");
        if (!string.Equals(snapshot.UserSid, sid, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("软件清单不属于所选账户。");
        return snapshot;
    }

    /// <summary>清单中被选中的程序；有任何一项不在清单中就拒绝。</summary>
    public static Snapshot LoadSelection(string root, string sid, string scanId, IReadOnlyList<string> selections)
    {
        var snapshot = LoadSnapshot(root, sid, scanId);
        var chosen = selections.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var entries = snapshot.Entries.Where(entry => chosen.Contains(entry.Id, StringComparer.OrdinalIgnoreCase)).ToList();
        if (entries.Count != chosen.Length) throw new InvalidOperationException("所选软件不在扫描清单中，请重新扫描。");
        return snapshot with { Entries = entries };
    }

    /// <summary>打开扫描时记录的文件，并确认它没有被换掉。</summary>
    public static Stream OpenCapturedFile(CapturedFile file)
    {
        var stream = new FileStream(file.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            if (stream.Length != file.Length || !Convert.ToHexString(SHA256.HashData(stream)).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("扫描后文件已改变：" + file.Path);
            stream.Position = 0;
            return stream;
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    private sealed record InstalledPackage(string Name, string Publisher, string Family);

    /// <summary>已安装打包应用的发布者与包名。</summary>
    private static List<InstalledPackage> Packages(IEnumerable<string> families)
    {
        var list = string.Join(",", families.Select(StrictPolicyController.QuotePowerShell));
        if (list.Length == 0) return [];
        var output = StrictPolicyController.PowerShell($$"""
            $rows = @(Get-AppxPackage -AllUsers -PackageTypeFilter Main | Where-Object { $_.PackageFamilyName -in @({{list}}) } |
                Sort-Object PackageFamilyName -Unique | ForEach-Object { [pscustomobject]@{ Name = $_.Name; Publisher = $_.Publisher; Family = $_.PackageFamilyName } })
            [Console]::Write((ConvertTo-Json -InputObject $rows -Compress))
            """, false, 20000);
        return JsonSerializer.Deserialize<List<InstalledPackage>>(string.IsNullOrWhiteSpace(output) ? "[]" : output) ?? [];
    }

    private static CapturedFile Capture(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var sha = Convert.ToHexString(SHA256.HashData(stream));
        var condition = HomeAppLockerRules.FileHash(stream, path);
        return new CapturedFile(path, sha, stream.Length, condition.ToString(System.Xml.Linq.SaveOptions.DisableFormatting));
    }

    private static string SnapshotPath(string root, string scanId) => Path.Combine(Folder(root), scanId + ".json");
}

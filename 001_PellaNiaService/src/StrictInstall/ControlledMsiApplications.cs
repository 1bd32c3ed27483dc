/*
 * Finds the programs a controlled MSI install put on disk from the package's own tables. The
 * package is first rehashed against the request. Each component whose key file is an .exe is
 * resolved to its installed path through the Windows Installer COM object, and each file found is
 * hashed. Allow passes the path-to-hash pairs to StrictPolicyController and records them as
 * approved applications only when that succeeds.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using PellaNia.Core.Models;
using PellaNia.Service.StrictPolicy;

namespace PellaNia.Service.StrictInstall;

/// <summary>
/// 受控 MSI 安装之后，按安装包自己的组件表找出装好的程序（组件的关键文件），核验后按哈希放行。
/// </summary>
internal static class ControlledMsiApplications
{
    internal static StrictPolicyResult Allow(string root, InstallRequest request, string packagePath)
    {
        var payloads = VerifyPayloads(request, packagePath, true);
        var result = new StrictPolicyController(root).AllowInstalled(request, [.. payloads.Keys], payloads);
        if (!result.Success) return result;
        ApprovedApplications.Save(root, request, payloads);
        return result;
    }

    /// <summary>
    /// 返回“安装路径 → SHA-256”。requireAll 时，包里任何一个 EXE 关键文件没有装到受保护目录都会拒绝。
    /// 安装包须与申请的大小和 SHA-256 一致，读取组件表期间不能被改写。
    /// </summary>
    internal static Dictionary<string, string> VerifyPayloads(InstallRequest request, string packagePath, bool requireAll)
    {
        using var package = new FileStream(packagePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (package.Length != request.FileSize || !Convert.ToHexString(SHA256.HashData(package)).Equals(request.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("获批安装包已改变，不能据它放行程序。");
        var type = Type.GetTypeFromProgID("WindowsInstaller.Installer") ?? throw new InvalidOperationException("Windows Installer 不可用。");
        dynamic installer = Activator.CreateInstance(type)!;
        // The database is read while package is still held with read-only sharing, so the tables
        // come from the bytes just hashed.
        dynamic database = installer.OpenDatabase(packagePath, 0);
        try
        {
            List<string> productCodes = ControlledDeployment.ReadColumn<string>(database, "SELECT `Value` FROM `Property` WHERE `Property`='ProductCode'", (Func<dynamic, string>)(record => (string)record.StringData(1)));
            // Single throws unless the Property table has exactly one ProductCode row.
            var productCode = productCodes.Single();
            List<(string Component, string Name)> keyFiles = ControlledDeployment.ReadColumn<(string Component, string Name)>(database,
                "SELECT `Component`.`ComponentId`, `File`.`FileName` FROM `Component`, `File` WHERE `Component`.`KeyPath` = `File`.`File`",
                (Func<dynamic, (string, string)>)(record => ((string)record.StringData(1), (string)record.StringData(2))));
            var payloads = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (component, name) in keyFiles)
            {
                // FileName 列是“短名|长名”。
                var longName = name.Split('|')[^1];
                // Keeps only components with a non-empty ComponentId whose key file is an .exe:
                // e.g. "APP~1.EXE|App.exe" is kept and "readme.txt" is skipped.
                if (!Path.GetExtension(longName).Equals(".exe", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(component)) continue;
                string path = installer.ComponentPath(productCode, component);
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    // With requireAll, a component not found on disk rejects the whole package;
                    // Allow always passes true.
                    if (requireAll) throw new InvalidDataException("安装包中的程序没有装到预期位置：" + longName);
                    continue;
                }
                using var stream = StrictDirectory.OpenInstalledExecutable(path);
                // Paths are normalised and compared case-insensitively, so two components
                // resolving to one file give a single entry.
                payloads[Path.GetFullPath(path)] = Convert.ToHexString(SHA256.HashData(stream));
            }
            if (payloads.Count == 0) throw new InvalidDataException("安装包里没有可放行的程序。");
            return payloads;
        }
        finally
        {
            Marshal.FinalReleaseComObject(database);
            Marshal.FinalReleaseComObject(installer);
        }
    }
}

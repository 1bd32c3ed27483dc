/*
 * Reads facts about a file and the running process. These are the file's self-described product
 * and company from its version resource, whether the current Windows identity holds the
 * Administrator role, and a lowercase SHA-256 of the file's bytes. Each member is a stateless
 * static call.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Principal;

namespace PellaNia.Core.Security;

/// <summary>一个程序文件自述的身份（来自版本资源，可伪造）。</summary>
public sealed record InstallerIdentity(string FilePath, string FileName, string? ProductName, string? CompanyName);

public static class FileIdentityReader
{
    /// <summary>读取文件的版本资源；没有版本资源的文件只带路径与文件名。</summary>
    public static InstallerIdentity Read(string path)
    {
        // The path is resolved first so FilePath is absolute and FileName comes from it; a
        // relative "..\setup.exe" yields its full location and "setup.exe".
        var full = Path.GetFullPath(path);
        var info = FileVersionInfo.GetVersionInfo(full);
        return new InstallerIdentity(full, Path.GetFileName(full), Blank(info.ProductName), Blank(info.CompanyName));
    }

    /// <summary>
    /// Empty or whitespace-only fields become null, so callers test a single case; kept values lose
    /// surrounding spaces.
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

public static class WindowsAdministrator
{
    /// <summary>当前进程是否以提升后的管理员令牌运行。</summary>
    public static bool IsElevated
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return false;
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}

public static class CryptoUtil
{
    /// <summary>文件的 SHA-256，小写十六进制。</summary>
    public static string Sha256FileSync(string path)
    {
        using var stream = File.OpenRead(path);
        // Lowercased because Convert.ToHexString emits uppercase digits.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
}

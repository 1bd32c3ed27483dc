using System.Text.RegularExpressions;

namespace PellaNia.Core.Watchdog;

/// <summary>
/// Normalises versioned / Unicode-suffixed installer filenames to a stable key
/// so that "TencentSoftMgr_4020048_x64_通用.exe" and "TencentSoftMgr_4020048_x86_通用.exe"
/// collapse to the same whitelist entry.
/// </summary>
public static partial class FilenameNormalizer
{
    /// <summary>
    /// Returns a normalised key by removing:
    ///   - digit runs (with optional dotted decimals)
    ///   - common arch markers: x64, x86, arm64, win10, win11
    ///   - common release-suffix tokens: 官方版, 正式版, 最新版, 绿色版, 中文版
    /// </summary>
    public static string Normalize(string fileName)
    {
        var n = Path.GetFileNameWithoutExtension(fileName);
        n = VersionNoiseRegex().Replace(n, "");
        return n.ToLowerInvariant().Trim();
    }

    [GeneratedRegex(@"[\d]+(\.[\d]+)*|x64|x86|arm64|win\d+|官方版|正式版|最新版|绿色版|中文版", RegexOptions.IgnoreCase)]
    private static partial Regex VersionNoiseRegex();
}

/*
 * Recognises uninstaller executables, either by file name or by sitting under an "\Uninstall\"
 * folder, and gives them a readable label ending in "（卸载程序）". FormatSoftwareDisplayName first
 * checks IsUninstaller, and returns the name unchanged for anything else. For an uninstaller, it
 * falls back in turn from the given name to the first segment of versionInfo, then to the parent
 * folder name, and finally to a generic label. The same generated regex is reused to reject
 * uninstaller-like names at each step.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace PellaNia.Core.Analysis;

/// <summary>识别安装路径下的卸载程序，并在本地摘要/验证材料中给出更友好的软件名。</summary>
public static partial class UninstallerDetector
{
    /// <summary>
    /// Matches the whole file name only. "unins000.exe" and "remove2.exe" match, but
    /// "uninstaller.exe" does not, because only digits may follow the stem before ".exe".
    /// </summary>
    [GeneratedRegex(@"^(unins|uninst|uninstall|remove)(\d+)?\.exe$", RegexOptions.IgnoreCase)]
    private static partial Regex UninstallerFileRegex();

    /// <summary>是否为常见卸载器（unins*.exe、Uninstall\*.exe 等）。</summary>
    public static bool IsUninstaller(string? fileNameOrPath)
    {
        if (string.IsNullOrWhiteSpace(fileNameOrPath))
            return false;

        var fileName = Path.GetFileName(fileNameOrPath.Trim());
        if (UninstallerFileRegex().IsMatch(fileName))
            return true;

        // Second path: any .exe whose path contains an "\Uninstall\" folder segment, such as
        // "C:\App\Uninstall\setup.exe", even if the file name itself is ordinary.
        return fileNameOrPath.Contains(@"\Uninstall\", StringComparison.OrdinalIgnoreCase)
               && fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 将卸载程序名（如 unins000）转为「XXX（卸载程序）」形式；非卸载器原样返回。
    ///
    /// <paramref name="softwareName"/> 可能是描述值或原始显示名。
    /// 方法会检测描述值是否为卸载器名（如 "unins000"），并依次回退到版本信息、
    /// 安装目录名兜底。如果最终都无法得到有意义的名字，返回「已安装软件（卸载程序）」而非 "uninst" 等噪音。
    /// </summary>
    public static string FormatSoftwareDisplayName(string? softwareName, string? filePath, string? versionInfo = null)
    {
        var name = (softwareName ?? "").Trim();
        // When filePath is null, the name itself is tested. Non-uninstallers come back trimmed,
        // and a null name comes back as "".
        if (!IsUninstaller(filePath ?? name))
            return name;

        // 描述值经常是 "unins000" 这种卸载器名，此时不能当成真实软件名。
        bool nameIsJunk = string.IsNullOrWhiteSpace(name)
                          || name.Equals("uninstall", StringComparison.OrdinalIgnoreCase)
                          || name.Equals("uninst", StringComparison.OrdinalIgnoreCase)
                          || UninstallerFileRegex().IsMatch(name)
                          || UninstallerFileRegex().IsMatch(name + ".exe");

        string inner = name; // 去掉「卸载」后缀的基础名

        // 描述是噪音时，先用版本信息（如原始 DisplayName）提取真实名称
        if (nameIsJunk && !string.IsNullOrWhiteSpace(versionInfo))
        {
            // Only the first non-empty, trimmed segment before a '/' is used. For example,
            // "Example App / 1.2" gives "Example App".
            var vi = versionInfo.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(vi)
                && !vi.Equals("uninstall", StringComparison.OrdinalIgnoreCase)
                && !UninstallerFileRegex().IsMatch(vi)
                && !UninstallerFileRegex().IsMatch(vi + ".exe"))
            {
                inner = vi;
                nameIsJunk = false;
            }
        }

        // 仍然只剩噪音 → 用安装目录名作为最终兜底（如 "微信"）
        if (nameIsJunk && !string.IsNullOrWhiteSpace(filePath))
        {
            // Generic folder names such as Uninstall, bin and the staging folder are skipped,
            // because they say nothing about the software.
            var dir = Path.GetDirectoryName(filePath.Trim());
            var folderName = string.IsNullOrWhiteSpace(dir) ? null : Path.GetFileName(dir);
            if (!string.IsNullOrWhiteSpace(folderName)
                && !folderName.Equals("Uninstall", StringComparison.OrdinalIgnoreCase)
                && !folderName.Equals("bin", StringComparison.OrdinalIgnoreCase)
                && !folderName.Equals("strict-install-staging", StringComparison.OrdinalIgnoreCase))
            {
                inner = folderName;
            }
        }

        // 万一以上步骤都没产出有意义的名字，用中文通名
        if (string.IsNullOrWhiteSpace(inner)
            || inner.Equals("uninstall", StringComparison.OrdinalIgnoreCase)
            || UninstallerFileRegex().IsMatch(inner)
            || UninstallerFileRegex().IsMatch(inner + ".exe"))
        {
            // A final check so that a noise name coming from any earlier step is never shown.
            inner = "已安装软件";
        }

        return inner.Contains("卸载", StringComparison.Ordinal)
            ? inner
            : $"{inner}（卸载程序）";
    }
}

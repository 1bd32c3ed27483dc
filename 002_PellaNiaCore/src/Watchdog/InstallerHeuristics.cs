using System.Text.RegularExpressions;
using PellaNia.Core.Analysis;
using PellaNia.Core.Models;
using PellaNia.Core.Security;

namespace PellaNia.Core.Watchdog;

/// <summary>
/// 安装程序识别与白名单比对。文件名、版本资源都可伪造，只用于归类与提示；
/// 放行仍要求签名有效且签名者与白名单相符。
/// </summary>
public static partial class InstallerHeuristics
{
    public sealed record WhitelistMatchResult(WhitelistEntry? Entry);

    [GeneratedRegex(@"setup|(?<!un)install|安装", RegexOptions.IgnoreCase)]
    private static partial Regex InstallerWords();

    [GeneratedRegex(@"[\s_\-.]*(setup|installer|install|安装程序|安装包|安装)[\s_\-.]*|[\s_\-.]*(v?\d+(\.\d+)*|x64|x86|arm64|win\d+|官方版|正式版|最新版|绿色版|中文版)(?=[\s_\-.]|$)", RegexOptions.IgnoreCase)]
    private static partial Regex NameNoise();

    /// <summary>Windows Installer 包，或文件名、产品名自称安装/升级程序（卸载程序除外）。</summary>
    public static bool IsInstaller(InstallerIdentity identity)
    {
        var extension = Path.GetExtension(identity.FileName);
        if (extension.Equals(".msi", StringComparison.OrdinalIgnoreCase) || extension.Equals(".msp", StringComparison.OrdinalIgnoreCase))
            return true;
        if (UninstallerDetector.IsUninstaller(identity.FilePath)) return false;
        return InstallerWords().IsMatch(Path.GetFileNameWithoutExtension(identity.FileName))
               || (identity.ProductName is { } product && InstallerWords().IsMatch(product));
    }

    /// <summary>没有产品名时，从文件名里去掉版本号、架构和“安装”之类的字样猜软件名。</summary>
    public static string GuessSoftwareName(InstallerIdentity identity)
    {
        var baseName = Path.GetFileNameWithoutExtension(identity.FileName);
        var guess = NameNoise().Replace(baseName, " ").Trim(' ', '_', '-', '.');
        return guess.Length > 0 ? guess : baseName;
    }

    /// <summary>按安装包文件名、进程名、安装路径、厂商关键词依次比对，返回第一个命中的条目。</summary>
    public static WhitelistMatchResult MatchWhitelist(InstallerIdentity identity, List<WhitelistEntry> whitelist)
    {
        foreach (var entry in whitelist)
        {
            if (entry.InstallerNamePatterns.Any(p => Glob(p, identity.FileName)) ||
                entry.ProcessNames.Any(p => p.Equals(identity.FileName, StringComparison.OrdinalIgnoreCase)) ||
                entry.PathPatterns.Any(p => Glob(p, identity.FilePath)) ||
                entry.PublisherKeywords.Any(k => Contains(identity.ProductName, k) || Contains(identity.CompanyName, k)))
                return new WhitelistMatchResult(entry);
        }
        return new WhitelistMatchResult(null);
    }

    /// <summary>命中白名单，且签名有效、签名者含条目的签名关键词（条目未列关键词时签名有效即可）。</summary>
    public static bool IsAutoAllowEligible(WhitelistMatchResult match, InstallerIdentity identity)
    {
        if (match.Entry is not { } entry) return false;
        var signature = SignatureVerifier.Verify(identity.FilePath);
        return signature.Status == SignatureStatus.Valid &&
               (entry.SignerKeywords.Count == 0 || entry.SignerKeywords.Any(k => Contains(signature.Signer, k)));
    }

    /// <summary>已安装软件（卸载项）与白名单比对：显示名、发布者、安装位置。</summary>
    public static WhitelistMatchResult MatchInstalledSoftware(string displayName, string? publisher, string? installLocation, List<WhitelistEntry> whitelist)
    {
        var location = string.IsNullOrWhiteSpace(installLocation) ? null : installLocation.TrimEnd('\\', '/') + "\\";
        foreach (var entry in whitelist)
        {
            if (Contains(displayName, entry.Name) ||
                entry.PublisherKeywords.Any(k => Contains(displayName, k) || Contains(publisher, k)) ||
                (location is not null && entry.PathPatterns.Any(p => Glob(p, location))))
                return new WhitelistMatchResult(entry);
        }
        return new WhitelistMatchResult(null);
    }

    private static bool Contains(string? text, string keyword) =>
        !string.IsNullOrWhiteSpace(keyword) && text?.Contains(keyword, StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>* 匹配任意字符（含路径分隔符），? 匹配一个字符，不区分大小写。</summary>
    private static bool Glob(string pattern, string text)
    {
        if (string.IsNullOrWhiteSpace(pattern)) return false;
        var regex = "^" + Regex.Escape(pattern.Replace('/', '\\')).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
        return Regex.IsMatch(text.Replace('/', '\\'), regex, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}

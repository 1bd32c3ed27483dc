/*
 * Reads the Zone.Identifier alternate data stream that sits beside a downloaded file and turns its
 * key=value lines into a download URL and a source site. ReadSource and ReadDetailedSources each
 * open the stream by appending the stream suffix to the path, then pass the whole text to a
 * parser. ParseZoneIdentifierContent builds on ParseZoneIdentifierDetails. It then decides whether
 * the host or the referrer names the site, using SoftwareAnalyzer's official-domain check and a
 * local list of download portals. Read failures give all-null tuples instead of exceptions.
 */
using System;
using System.IO;
using System.Linq;

namespace PellaNia.Core.Analysis;

/// <summary>
/// 读取文件的"下载来源"（NTFS Alternate Data Stream: Zone.Identifier）。
/// 这份数据由 Windows 在用户从网上下载时自动写入，被网页浏览器、邮件客户端、聊天工具普遍采用，
/// 是可信度最高的一份来源证据（但它可以被用户手动删除）。
/// </summary>
public static class MarkOfTheWeb
{
    /// <summary>
    /// Appended straight onto the file path: on NTFS, "name.exe:Zone.Identifier" names the
    /// alternate stream, so an ordinary FileStream can open it. Files without the stream, such as
    /// copies from FAT-formatted media, make the open fail.
    /// </summary>
    private const string ZoneIdentifierStream = ":Zone.Identifier";

    /// <summary>
    /// 返回 (下载地址, 来源站点)。任一项缺失返回 null。
    /// 规则：HostUrl（下载直链的 host）优先——因为它就是实际交付文件的来源；
    /// 但若 HostUrl 不是官方域名而 ReferrerUrl 是已知第三方下载门户（如 onlinedown.net），
    /// 则 host 取 ReferrerUrl（用户真正在哪里找的这软件）。
    /// </summary>
    public static (string? url, string? host) ReadSource(string filePath)
    {
        try
        {
            // Any IOException, which includes a missing stream, or an access denial returns (null,
            // null). Other exception types still propagate to the caller.
            using var fs = new FileStream(filePath + ZoneIdentifierStream, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var sr = new StreamReader(fs);
            var content = sr.ReadToEnd();
            return ParseZoneIdentifierContent(content);
        }
        catch (Exception ex) when (ex is FileNotFoundException or IOException or UnauthorizedAccessException)
        {
            // 没有 Zone.Identifier（可能是 USB / 硬盘直接拷贝进来的）也是合理情况
            return (null, null);
        }
    }

    /// <summary>
    /// 读取并分别返回 HostUrl 和 ReferrerUrl，用于 UI 层做"下载直链"与"下载页门户"的拆分展示。
    /// </summary>
    public static (string? hostUrl, string? hostDomain, string? referrerUrl, string? referrerDomain) ReadDetailedSources(string filePath)
    {
        try
        {
            // Opens the stream the same way as ReadSource but returns all four parsed values, so
            // the caller can show the host and the referrer separately.
            using var fs = new FileStream(filePath + ZoneIdentifierStream, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var sr = new StreamReader(fs);
            var content = sr.ReadToEnd();
            return ParseZoneIdentifierDetails(content);
        }
        catch (Exception ex) when (ex is FileNotFoundException or IOException or UnauthorizedAccessException)
        {
            return (null, null, null, null);
        }
    }

    /// <summary>
    /// 完整解析 Zone.Identifier 内容，返回 4 个值：hostUrl, hostDomain, referrerUrl, referrerDomain。
    /// </summary>
    public static (string? hostUrl, string? hostDomain, string? referrerUrl, string? referrerDomain) ParseZoneIdentifierDetails(string content)
    {
        // Empty or whitespace-only text yields four nulls without scanning.
        if (string.IsNullOrWhiteSpace(content)) return (null, null, null, null);

        string? hostUrl = null, hostDomain = null;
        string? referrerUrl = null, referrerDomain = null;

        using (var reader = new StringReader(content))
        {
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                var idx = line.IndexOf('=');
                if (idx <= 0) continue;
                var key = line[..idx].Trim();
                var value = line[(idx + 1)..].Trim();

                // The first HostUrl that parses as an http or https URL wins. A non-web value
                // leaves hostUrl null, so a later valid HostUrl line can still be taken. Valid
                // duplicates after the first are ignored, and the same rules apply to ReferrerUrl.
                if (key.Equals("HostUrl", StringComparison.OrdinalIgnoreCase) && hostUrl is null
                    && TryParseHttpHost(value, out var hd))
                {
                    hostUrl = value;
                    hostDomain = hd;
                }
                else if (key.Equals("ReferrerUrl", StringComparison.OrdinalIgnoreCase) && referrerUrl is null
                         && TryParseHttpHost(value, out var rd))
                {
                    referrerUrl = value;
                    referrerDomain = rd;
                }
            }
        }

        return (hostUrl, hostDomain, referrerUrl, referrerDomain);
    }

    /// <summary>
    /// 解析 MOTW zone.identifier 文本并返回 (下载地址, 来源站点)。
    /// </summary>
    public static (string? url, string? host) ParseZoneIdentifierContent(string content)
    {
        // Domains come back already extracted by TryParseHttpHost, so the checks below compare
        // bare host names.
        var (hostUrl, hostDomain, referrerUrl, referrerDomain) = ParseZoneIdentifierDetails(content);

        // 如果 HostUrl 不是官方域名，而 ReferrerUrl 是已知第三方下载门户/文件镜像站，
        // 则以 ReferrerUrl 为"来源站点"（用户真正在哪里下载的这软件才是有意义的来源）。
        if (hostUrl is not null && referrerUrl is not null)
        {
            var hostIsOfficial = SoftwareAnalyzer.IsOfficialDomainHost(hostDomain);
            var referrerIsThirdParty = IsKnownThirdPartyPortal(referrerDomain);
            // The referrer's site replaces the host only when both URLs exist, the host is not
            // official and the referrer is a listed portal; the download address stays HostUrl.
            if (!hostIsOfficial && referrerIsThirdParty)
            {
                return (hostUrl, referrerDomain);
            }
        }

        // Fallback order: the host pair if HostUrl parsed, otherwise the referrer pair, otherwise
        // nulls. A file with only a ReferrerUrl therefore reports the referrer as both URL and
        // site.
        if (hostUrl is not null) return (hostUrl, hostDomain);
        if (referrerUrl is not null) return (referrerUrl, referrerDomain);
        return (null, null);
    }

    /// <summary>
    /// Only absolute http or https URLs with a non-empty host succeed. On any failure, host is left
    /// as "" and the method returns false.
    /// </summary>
    private static bool TryParseHttpHost(string? value, out string host)
    {
        host = "";
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return false;
        if (string.IsNullOrWhiteSpace(uri.Host)) return false;
        host = uri.Host;
        return true;
    }

    /// <summary>用于辅助判断 ReferrerUrl 是否指向第三方下载门户。
    /// 匹配则视为"http://dl.onlinedown.net" 这类文件镜像站，而非官方门户。</summary>
    private static readonly string[] KnownThirdPartyPortals =
    {
        "onlinedown.net", "pconline.com.cn", "zol.com.cn", "skycn.com", "pc6.com",
        "crsky.com", "downza.cn", "duote.com", "xitongzhijia.net", "downcc.com",
        "mydown.com", "ddooo.com", "softpedia.com", "2345.com", "3dmgame.com",
        "ali213.net", "pcsoft.com.cn", "winwin7.com", "3987.com", "99danji.com",
    };

    /// <summary>
    /// The host is cleaned first, then matched exactly or as a dot-suffix. For example,
    /// "dl.portal.example" matches a listed "portal.example", but "myportal.example" does not,
    /// because the match requires the preceding dot.
    /// </summary>
    private static bool IsKnownThirdPartyPortal(string? host)
    {
        var clean = SoftwareAnalyzer.ExtractCleanHost(host);
        if (string.IsNullOrEmpty(clean)) return false;
        return KnownThirdPartyPortals.Any(d =>
            clean.Equals(d, StringComparison.OrdinalIgnoreCase) || clean.EndsWith("." + d, StringComparison.OrdinalIgnoreCase));
    }
}

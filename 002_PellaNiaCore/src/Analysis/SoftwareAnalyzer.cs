/*
 * Assembles a SoftwareReport for one file from its signature, its Zone.Identifier source, its
 * version info and a whitelist signer match. ComputeConclusion then walks an ordered rule chain:
 * the first rule that fires sets Conclusion and ConclusionReason and returns. ComputeConclusion
 * reads only fields already on the report, so it can run again after VirusTotal results are
 * stored, through RecomputeWithVirusTotal. The host helpers here are shared with MarkOfTheWeb for
 * domain matching. The only state is static readonly lookup arrays.
 */
using System.Linq;
using PellaNia.Core.Models;
using PellaNia.Core.Security;
using PellaNia.Core.Watchdog;

namespace PellaNia.Core.Analysis;

/// <summary>
/// 把所有检测结果收拢成一份《软件检测报告》，并给出"推荐 / 谨慎 / 不推荐"的结论。
///
/// 规则（按优先级）：
/// 1) 签名校验失败 → 不推荐（文件被动过手脚）；
/// 2) 多个杀毒引擎命中恶意 → 不推荐；
/// 3) 签名有效，但签名公司与白名单条目要求不符 → 疑似冒名，不推荐；
/// 4) 签名有效且（公司匹配白名单，或是知名厂商）→ 推荐；
/// 5) 其它（杀毒引擎未报毒、无签名、下载来自第三方站点等）→ 谨慎确认。
/// 该结论只是参考，最终交给用户——这是"人决策"，不是"机器代决"。
/// </summary>
public static class SoftwareAnalyzer
{
    /// <summary>
    /// Matched case-insensitively against the start of the signer's common name, up to a word
    /// boundary, so "Google LLC" covers "CN=Google LLC, O=…" but "CN=Fans of Google LLC" does not match.
    /// </summary>
    private static readonly string[] KnownTrustedPublishers =
    {
        "Microsoft Corporation", "Microsoft Windows",
        "Google LLC", "Google Inc",
        "Apple Inc.",
        "Mozilla Corporation",
        "Kakao Corp",
        "VideoLAN",
        "Igor Pavlov",
        "Tencent Technology", "Alibaba",
        "Kingsoft Office", "Zhuhai Kingsoft Office",
        "JetBrains", "GitHub, Inc.", "Adobe Inc", "Adobe Systems",
        "NVIDIA Corporation", "Intel Corporation", "Advanced Micro Devices", "Realtek Semiconductor",
        "Zoom Video Communications", "Huawei", "Lenovo", "HP Inc", "Dell Inc", "Logitech",
        "Oracle America", "Valve Corp", "Discord Inc", "Spotify",
        "OpenJS Foundation", "Python Software Foundation", "Docker Inc",
        "Notepad++", "ByteDance", "NetEase", "Beijing Baidu Netcom"
    };

    /// <summary>
    /// Steps run in order because the whitelist check reuses the signature result from step 1.
    /// Analyze does not fill VirusTotal, so the VirusTotal rules only see data placed on the report
    /// later.
    /// </summary>
    public static SoftwareReport Analyze(string filePath, InstallerIdentity identity, InstallerHeuristics.WhitelistMatchResult? whitelistMatch, string? downloadHostHint = null)
    {
        var report = new SoftwareReport();

        // 1) 数字签名
        var sig = SignatureVerifier.Verify(filePath);
        report.Signature = sig.Status;
        report.Signer = sig.Signer;

        // 2) 下载来源（Zone.Identifier），以及调用方提供的下载页 host
        var (url, host) = MarkOfTheWeb.ReadSource(filePath);
        report.DownloadUrl = url;
        report.DownloadHost = host;
        // The caller's hint is used only when Zone.Identifier gave no site. It must be at most 240
        // characters and be recognised by Uri.CheckHostName as a DNS name or IP address. For
        // example, "example.com" becomes "example.com（下载标记，仅供参考）", and ExtractCleanHost later
        // strips that marker back to "example.com".
        if (string.IsNullOrEmpty(report.DownloadHost) && downloadHostHint is { Length: > 0 } hint
            && hint.Length <= 240 && System.Uri.CheckHostName(hint) != System.UriHostNameType.Unknown)
        {
            report.DownloadHost = hint + "（下载标记，仅供参考）";
        }

        // 3) 自述信息
        report.VersionProduct = identity.ProductName;
        report.VersionCompany = identity.CompanyName;

        // 4) 白名单比对
        var entry = whitelistMatch?.Entry;
        // SignerMatchesWhitelist is assigned only when the entry lists signer keywords; otherwise
        // it keeps its default. Rule c in ComputeConclusion fires only on an explicit false.
        if (entry != null && entry.SignerKeywords is { Count: > 0 })
        {
            // A keyword may appear anywhere in the full signer string, case-insensitively, not
            // just in CN. Any signature status other than Valid makes the result false.
            report.SignerMatchesWhitelist = sig.Status == SignatureStatus.Valid
                                            && sig.Signer is not null
                                            && entry.SignerKeywords.Any(k => sig.Signer.Contains(k, System.StringComparison.OrdinalIgnoreCase));
        }

        // 5) 综合结论
        ComputeConclusion(report, whitelistMatch);
        return report;
    }

    /// <summary>判断签名者是否为知名软件厂商（供白名单外的可执行文件/安装程序复用）。</summary>
    public static bool IsKnownTrustedPublisher(string? signer)
    {
        if (string.IsNullOrWhiteSpace(signer)) return false;
        // Takes the first CN= value that starts the string or follows a comma; a quoted value may
        // contain commas. When no CN is found, the whole signer string is used. For example,
        // "CN=Example Soft Ltd, O=X" gives "Example Soft Ltd", which matches the prefix "Example
        // Soft" because the next character is a space, but "Example Softworks" would not match.
        var match = System.Text.RegularExpressions.Regex.Match(signer, @"(?:^|,)\s*CN=(""[^""]*""|[^,]*)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        var cn = (match.Success ? match.Groups[1].Value : signer).Trim().Trim('"');
        return KnownTrustedPublishers.Any(p => cn.StartsWith(p, System.StringComparison.OrdinalIgnoreCase)
                                               && (cn.Length == p.Length || !char.IsLetterOrDigit(cn[p.Length])));
    }

    /// <summary>按当前已填好的告警维度重算一次综合结论（VirusTotal 异步回填后调用）。</summary>
    public static void ComputeConclusion(SoftwareReport report, InstallerHeuristics.WhitelistMatchResult? whitelistMatch)
    {
        // a) 签名被篡改 —— 最强负面信号
        if (report.Signature == SignatureStatus.Invalid)
        {
            Set(report, ConclusionLevel.Reject, "签名验证失败：文件内容与签名不符（被篡改过）");
            return;
        }

        // b) 已知恶意（有多个引擎认定），无视任何其它信号
        if (report.VirusTotal is { } vt && vt.Malicious >= 3)
        {
            // The threshold is three engines. For example, Malicious = 2 falls through to the
            // later rules, while 3 rejects regardless of signature or whitelist.
            Set(report, ConclusionLevel.Reject, $"VirusTotal {vt.Malicious}/{vt.TotalEngines} 引擎报毒");
            return;
        }

        // c) 疑似冒名：文件长得像某软件（带了白名单要求），但签名者不对
        if (whitelistMatch?.Entry is { } entry
            && report.SignerMatchesWhitelist is false
            && report.Signature == SignatureStatus.Valid)
        {
            // An Invalid signature has already returned at rule a, so only a Valid signer that
            // fails the whitelist keywords reaches this rejection.
            Set(report, ConclusionLevel.Reject, $"疑似冒名：文件像“{entry.Name}”，但签名公司是“{TrimSigner(report.Signer)}”");
            return;
        }

        // d) 签名有效且符合白名单要求 → 推荐
        if (report.Signature == SignatureStatus.Valid && report.SignerMatchesWhitelist == true)
        {
            Set(report, ConclusionLevel.Approve, $"官方签名验证通过（{TrimSigner(report.Signer)}）");
            return;
        }

        // e) 签名有效，且签署者是知名厂商 → 推荐
        if (report.Signature == SignatureStatus.Valid && IsKnownTrustedPublisher(report.Signer))
        {
            Set(report, ConclusionLevel.Approve, $"知名厂商官方签名有效（{TrimSigner(report.Signer)}）");
            return;
        }

        // f) 杀软零报警 且 签名有效（非罕见样本）-> 谨慎确认
        if (report.VirusTotal is { Malicious: 0, Suspicious: 0, UnknownSample: false }
            && report.Signature == SignatureStatus.Valid)
        {
            // Reached only by a Valid signature that neither matched the whitelist nor belongs to
            // a known publisher. This rule also needs a VirusTotal result with zero malicious and
            // zero suspicious hits on a known sample.
            Set(report, ConclusionLevel.Caution, $"签名有效（{TrimSigner(report.Signer)}），杀毒引擎未报毒");
            return;
        }

        // g) 其它：签名有但非白名单/未知 → 谨慎确认；无签名 → 谨慎确认；
        //    查不到 hash（新软件/罕见样本）单独指出。
        var reason = report.Signature == SignatureStatus.None
            ? "无数字签名"
            : $"签名有效（{TrimSigner(report.Signer)}），请核实软件用途";

        // At this point, Signature is None or Valid, since Invalid returned at rule a. The clauses
        // below append to whichever base reason was chosen.
        if (report.VirusTotal?.UnknownSample == true)
        {
            reason += "，且威胁情报库无此文件（罕见样本）";
        }
        // Any non-empty site outside the official list counts here, not only the listed portals.
        // For example, an unsigned file from "example.com" ends as
        // "无数字签名，来自第三方下载站（example.com）——不确定就拒绝".
        if (!string.IsNullOrEmpty(report.DownloadHost) && IsThirdPartyDownloadSite(report.DownloadHost))
        {
            var cleanHost = ExtractCleanHost(report.DownloadHost);
            reason += $"，来自第三方下载站（{cleanHost}）";
        }
        Set(report, ConclusionLevel.Caution,
            report.Signature == SignatureStatus.None ? reason + "——不确定就拒绝" : reason);
    }

    /// <summary>VirusTotal 异步查好之后调用：按新数据重算结论。</summary>
    public static void RecomputeWithVirusTotal(SoftwareReport report)
    {
        // With a null whitelistMatch, rule c is skipped. Rules d to g then work from fields stored
        // by Analyze, including SignerMatchesWhitelist and the newly filled VirusTotal data.
        ComputeConclusion(report, whitelistMatch: null);
        // 签名有效但与白名单不符、且结论为冒名时，降级为谨慎确认。
        if (report.Signature == SignatureStatus.Valid
            && report.SignerMatchesWhitelist == false
            && report.Conclusion == ConclusionLevel.Reject
            && report.ConclusionReason.Contains("冒名"))
        {
            Set(report, ConclusionLevel.Caution, "签名有效但与白名单软件的官方签名者不符");
        }
    }

    /// <summary>从可能含中文描述的原始文本中提取干净的 host（如 "test.com (官方测试下载站页面)" -> "test.com"）。</summary>
    public static string ExtractCleanHost(string? rawHost)
    {
        // Cuts at the first full-width parenthesis, then at the first ASCII one, then trims and
        // drops trailing dots. For example, "example.com. (note)" gives "example.com". Null or
        // whitespace gives "".
        if (string.IsNullOrWhiteSpace(rawHost)) return "";
        var trimmed = rawHost.Trim();
        var cnParen = trimmed.IndexOf('（', System.StringComparison.Ordinal);
        if (cnParen >= 0) trimmed = trimmed[..cnParen];
        var enParen = trimmed.IndexOf('(', System.StringComparison.Ordinal);
        if (enParen >= 0) trimmed = trimmed[..enParen];
        return trimmed.Trim().TrimEnd('.');
    }

    /// <summary>已知官方/大厂域名白名单，匹配则信任。</summary>
    private static readonly string[] OfficialDomains =
    {
        "weixin.qq.com", "qq.com", "tencent.com",
        "aliyun.com", "taobao.com", "alibaba.com", "dingtalk.com",
        "baidu.com", "bdstatic.com",
        "kingsoft.com", "wps.cn", "wps.com",
        "netease.com", "163.com", "iqiyi.com", "qiyi.com", "sogou.com",
        "mozilla.org", "google.com", "microsoft.com",
        "oray.com", "todesk.cn",
        "360.cn", "360safe.com", "huorong.cn"
    };

    /// <summary>判断 host 是否匹配官方域名白名单。</summary>
    public static bool IsOfficialDomainHost(string? host)
    {
        // Matches exactly or by dot-suffix, case-insensitively, so "dl.example.com" matches a
        // listed "example.com".
        var clean = ExtractCleanHost(host);
        if (string.IsNullOrEmpty(clean)) return false;
        return OfficialDomains.Any(d =>
            clean.Equals(d, System.StringComparison.OrdinalIgnoreCase)
            || clean.EndsWith("." + d, System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>host 不属于官方域名白名单即为第三方下载站。</summary>
    public static bool IsThirdPartyDownloadSite(string? host)
    {
        // An empty or missing site returns false, so an unknown source is not reported as a
        // third-party site.
        var clean = ExtractCleanHost(host);
        if (string.IsNullOrEmpty(clean)) return false;
        return !IsOfficialDomainHost(clean);
    }

    private static void Set(SoftwareReport r, ConclusionLevel level, string reason)
    {
        r.Conclusion = level;
        r.ConclusionReason = reason;
    }

    private static string TrimSigner(string? signer)
    {
        // Prefers the first comma-separated part starting with CN=, falling back to the whole
        // string, and returns "未知" for null or empty input. A name longer than 40 characters is
        // cut to its first 40 plus "…".
        if (string.IsNullOrEmpty(signer)) return "未知";
        // signer 形如 "CN=Tencent Technology (Shenzhen) Company Limited, OU=... , O=..., L=..., S=..., C=..."
        var firstCn = signer.Split(',').FirstOrDefault(p => p.Trim().StartsWith("CN=", System.StringComparison.OrdinalIgnoreCase)) ?? signer;
        var cn = firstCn.Replace("CN=", "", System.StringComparison.OrdinalIgnoreCase).Trim();
        return cn.Length > 40 ? cn[..40] + "…" : cn;
    }
}

/*
 * Collects the evidence about one installer (signature, signer, download origin, version fields
 * and VirusTotal result) plus a rule-based conclusion that stands without AI. Read-only properties
 * turn these into display text. ConclusionText pairs the level label with ConclusionReason.
 * Summary renders four lines, using SignerNote, a signer name shortened by FriendlySigner, and
 * VirusTotalResult.SummaryText.
 */
using PellaNia.Core.Security;


namespace PellaNia.Core.Models;


/// <summary>

/// 一份完整的软件"体检报告"：AI 拿到它做"解释 + 制衡"。

/// 报告足够结构化，AI 不需要凭空猜测。

/// </summary>

public sealed class SoftwareReport

{

    public SignatureStatus Signature { get; set; }

    public string? Signer { get; set; }

    /// <summary>
    /// Null means no whitelist comparison was made, and SignerNote then adds nothing.
    /// </summary>
    public bool? SignerMatchesWhitelist { get; set; }

    public string? DownloadHost { get; set; }

    public string? DownloadUrl { get; set; }

    public string? VersionProduct { get; set; }

    public string? VersionCompany { get; set; }

    public VirusTotalResult? VirusTotal { get; set; }



    /// <summary>确定性结论（兜底，不依赖 AI 可用性）。展示时带图标前缀。</summary>

    public ConclusionLevel Conclusion { get; set; } = ConclusionLevel.Caution;



    public string ConclusionReason { get; set; } = "未知软件，请人工判断";



    /// <summary>
    /// Any level other than Approve or Reject, including the Caution default, gets the cautious
    /// label.
    /// </summary>
    public string ConclusionText => Conclusion switch

    {

        ConclusionLevel.Approve => "✅ 建议放行",

        ConclusionLevel.Reject => "🔴 建议拒绝",

        _ => "⚠️ 谨慎判断"

    } + "——" + ConclusionReason;



    /// <summary>

    /// 签名者与官方白名单关键词（SignerKeywords）比对结果的提示。签名有效 ≠ 软件合法：

    /// 签名者匹配预期官方签名者 → 后缀提示；签名者不符（可疑/假冒）→ 后缀告警。

    /// </summary>

    public string SignerNote

    {

        get

        {

            // The note appears only for a valid signature with a known comparison result; invalid
            // or missing signatures already get their own wording in Summary.
            if (Signature == SignatureStatus.Valid && SignerMatchesWhitelist is { } ok)

                return ok

                    ? " ✔ 与官方签名者相符"

                    : " ⚠ 签名公司可疑（与软件名应有的官方签名者不符）";

            return "";

        }

    }



    public string Summary

    {

        get

        {

            // Blank version fields are dropped, so if both are blank the row shows 无 instead of an
            // empty join.
            var versionParts = new[] { VersionProduct, VersionCompany }.Where(s => !string.IsNullOrWhiteSpace(s)).ToList();

            var signerLine = Signature switch

            {

                SignatureStatus.Valid => "有效（" + FriendlySigner(Signer) + "）",

                SignatureStatus.Invalid => "⚠ 存在但验证失败（可能被篡改）",

                _ => "无签名"

            };

            var rows = new[]

            {

                $"签名：{signerLine}{SignerNote}",

                $"下载来源：{(DownloadHost ?? "未知/本机生成")}",

                $"版本信息(可伪造)：{(versionParts.Count > 0 ? string.Join(" / ", versionParts) : "无")}",

                $"威胁情报：{VirusTotal?.SummaryText ?? "未查询（未配置或超时）"}"

            };

            return string.Join("\n", rows);

        }

    }



    /// <summary>

    /// 把原始"主体名/证书名"提炼成一眼可读的单个短名：

    /// 取第一个 O=（组织）或 CN=（常用名）字段的值。

    /// 都没有时退回整串去引号，过长则截断，保证整体可读。

    /// </summary>

    private static string FriendlySigner(string? raw)

    {

        if (string.IsNullOrWhiteSpace(raw)) return "未知";



        // 按逗号拆出各字段，找 O=（组织）或 CN=（常用名）

        foreach (var part in raw.Split(',', StringSplitOptions.TrimEntries))

        {

            if (part.StartsWith("O=", StringComparison.OrdinalIgnoreCase) ||

                part.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))

            {

                // Takes the text after the first '=' and strips quotes. With "CN=Foo Ltd, O=Bar",
                // the CN part comes first and yields "Foo Ltd". An empty value such as "O=" is
                // skipped and the search continues.
                var val = part[(part.IndexOf('=') + 1)..].Trim().Trim('"');

                if (!string.IsNullOrWhiteSpace(val)) return val;

            }

        }



        // 没有 O=/CN= 段：退回整串去引号后截断展示（避免超长值淹没可读性）

        var trimmed = raw.Trim().Trim('"');

        // A 75-character string becomes its first 60 characters followed by an ellipsis.
        return trimmed.Length <= 60 ? trimmed : trimmed[..60] + "…";

    }

}

/// <summary>VirusTotal 多引擎扫描结果，AI 用它做"情报制衡"。</summary>
public sealed class VirusTotalResult
{
    public int Malicious { get; set; }

    public int Suspicious { get; set; }

    public int TotalEngines { get; set; }

    public bool UnknownSample { get; set; }



    public string? Permalink { get; set; }



    /// <summary>
    /// UnknownSample takes precedence over the counts. Otherwise, 0 malicious and 2 suspicious out
    /// of 70 engines gives "VirusTotal 0/70 报毒，2 可疑".
    /// </summary>
    public string SummaryText => UnknownSample

        ? "VirusTotal 无记录（罕见样本，本身即风险信号）"

        : Malicious <= 0 && Suspicious <= 0

            ? $"VirusTotal {TotalEngines} 家引擎均未报毒"

            : $"VirusTotal {Malicious}/{TotalEngines} 报毒"

                + (Suspicious > 0 ? $"，{Suspicious} 可疑" : "");

}

/*
 * Looks up a file's SHA-256 on the VirusTotal v3 API and turns the engine counts into a
 * VirusTotalResult. It returns null on network, timeout or JSON failure so callers can fall back
 * to local judgement. One static HttpClient with a 10-second timeout serves both requests. A key
 * is checked in two stages: IsValidApiKeyFormat rejects malformed keys offline, then
 * TestApiKeyAsync queries a fixed hash and maps the HTTP status to a user-facing message.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using PellaNia.Core.Models;

namespace PellaNia.Core.Cloud;

/// <summary>
/// VirusTotal 云端多引擎查询。
/// 只发送文件 SHA-256，不上传程序、路径或内容。
/// 中国大陆等网络可能无法直连，超时/网络异常一律返回 null，由调用方走兜底。
/// </summary>
public sealed class VirusTotalClient
{
    /// <summary>
    /// This fixed hash is used only by TestApiKeyAsync, so a key test never depends on a user's
    /// file.
    /// </summary>
    private const string EicarSha256 =
        "275a021bbfb6489e54d471899f7db9d1663fc695ec2fe2a2c4538aabf651fd0f";
    /// <summary>
    /// The 10-second timeout surfaces as TaskCanceledException, which both methods catch.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(10)
    };

    public static async Task<VirusTotalResult?> QueryAsync(string apiKey, string sha256)
    {
        // A blank key or empty hash returns null without any network call, the same result as a
        // failure.
        if (string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrEmpty(sha256)) return null;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get,
                $"https://www.virustotal.com/api/v3/files/{sha256}");
            req.Headers.Add("x-apikey", apiKey.Trim());
            using var resp = await Http.SendAsync(req);
            // A 404 means the hash is unknown to VirusTotal. It yields UnknownSample with zero
            // counts rather than null, so callers can tell an unknown file from an unreachable
            // service.
            if (resp.StatusCode == HttpStatusCode.NotFound)
            {
                return new VirusTotalResult { UnknownSample = true };
            }
            // Other non-success codes, such as 401 or 429, throw HttpRequestException, which is
            // caught below and turned into null.
            resp.EnsureSuccessStatusCode();
            using var json = JsonDocument.Parse(await resp.Content.ReadAsStreamAsync());
            if (!json.RootElement.TryGetProperty("data", out var data) ||
                !data.TryGetProperty("attributes", out var attrs))
                return null;
            // default(JsonElement) has ValueKind Undefined, so a missing stats object makes the
            // next check return null.
            var stats = attrs.TryGetProperty("last_analysis_stats", out var s) ? s : default;
            if (stats.ValueKind == JsonValueKind.Undefined)
                return null;
            return new VirusTotalResult
            {
                Malicious = GetInt(stats, "malicious"),
                Suspicious = GetInt(stats, "suspicious"),
                TotalEngines = GetInt(stats, "malicious") + GetInt(stats, "suspicious")
                             + GetInt(stats, "undetected") + GetInt(stats, "harmless") + GetInt(stats, "timeout"),
                Permalink = $"https://www.virustotal.com/gui/file/{sha256}"
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return null; // 网络/解析失败不影响本地判定
        }
    }

    /// <summary>API Key 静态格式预检（VirusTotal Key 为 64 位十六进制），剪贴板误粘邮件/网页时给出准确提示。</summary>
    public static bool IsValidApiKeyFormat(string apiKey)
    {
        if (string.IsNullOrWhiteSpace(apiKey)) return false;
        var t = apiKey.Trim();
        // Length is checked on the trimmed text, so spaces around a paste are accepted, but any
        // inner space or non-hex character fails.
        return t.Length == 64 && t.All(Uri.IsHexDigit);
    }

    /// <summary>测试连接（查询固定的 EICAR 测试文件哈希）。
    /// 200/404 都是"Key 有效 + 线路通"，401/403=无效，429=额度，其他=异常；给老人/家长看故障提示+故障码。</summary>
    public static async Task<(bool Ok, string Message)> TestApiKeyAsync(
        string apiKey, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
            return (false, "请先填写或保存您的 VirusTotal API Key。");
        var key = apiKey.Trim();
        // The format is checked first, so a bad paste gets a specific message without spending a
        // request.
        if (!IsValidApiKeyFormat(key))
            return (false, "Key 格式不正确：VirusTotal API Key 应为 64 位字母与数字组合，请检查是否复制完整或混入了多余文字。");
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get,
                $"https://www.virustotal.com/api/v3/files/{EicarSha256}");
            req.Headers.Add("x-apikey", key);
            using var resp = await Http.SendAsync(req, ct);
            return resp.StatusCode switch
            {
                HttpStatusCode.OK or HttpStatusCode.NotFound =>
                    (true, "✅ VirusTotal Key 有效，网络连通正常！后续拦截新软件时将自动附带多引擎体检结论。"),
                HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden =>
                    (false, "❌ Key 无效或无权限（HTTP 401/403），请确认是否完整复制了 VirusTotal 账号里的 API Key。"),
                HttpStatusCode.TooManyRequests =>
                    (false, "⚠ VirusTotal 免费额度已达当前上限（HTTP 429，免费版限制 4 次/分钟、500 次/天），Key 本身有效，请稍后再试。"),
                _ => (false, $"⚠ VirusTotal 返回异常状态（HTTP {(int)resp.StatusCode}），请稍后重试。")
            };
        }
        catch (TaskCanceledException)
        {
            // The 10-second client timeout ends up here.
            return (false, "⚠ 连接 VirusTotal 超时（部分国内网络无法直连 virustotal.com；不配置也不影响本软件的拦截与 AI 研判）。");
        }
        catch (HttpRequestException)
        {
            return (false, "⚠ 当前网络无法连接 VirusTotal（部分国内网络无法直连 virustotal.com；不配置也不影响本软件的拦截与 AI 研判）。");
        }
    }

    private static int GetInt(JsonElement stats, string name) =>
        stats.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;
}

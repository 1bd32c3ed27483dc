// Stand-in for ServerChan, PushPlus, VirusTotal and the update download, reached through the
// stand-in's HTTPS proxy. Pushes are kept so they can be read back.
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PellaNia.Stubs;

public sealed class OutsideServices
{
    private readonly StubOptions _options;
    private readonly Dictionary<string, JsonElement> _records;

    public sealed record Push(string Channel, string Title, string Content, DateTime ReceivedUtc);
    private sealed record PushPlusBody(string? Token, string? Title, string? Content);

    public OutsideServices(StubOptions options)
    {
        _options = options;
        _records = File.Exists(options.VirusTotalRecords)
            ? JsonSerializer.Deserialize<List<JsonElement>>(File.ReadAllText(options.VirusTotalRecords))!
                .ToDictionary(record => record.GetProperty("sha256").GetString()!.ToLowerInvariant())
            : new();
    }

    public List<Push> Pushes { get; } = new();

    public StubResponse Handle(StubRequest request) => request.Host.ToLowerInvariant() switch
    {
        "sctapi.ftqq.com" => ServerChan(request),
        "www.pushplus.plus" => PushPlus(request),
        "www.virustotal.com" => VirusTotal(request),
        StubServer.DownloadHost => Download(request),
        _ => StubResponse.Json(502, new { error = "the stand-in does not serve " + request.Host }),
    };

    /// <summary>POST /{SendKey}.send with form fields title and desp; code 0 on success.</summary>
    private StubResponse ServerChan(StubRequest request)
    {
        var key = Regex.Match(request.Path, @"^/(.+)\.send$").Groups[1].Value;
        if (key != _options.ServerChanKey) return StubResponse.Json(200, new { code = 40001, message = "bad pushkey" });
        var form = System.Text.Encoding.UTF8.GetString(request.Body).Split('&')
            .Select(pair => pair.Split('=', 2)).ToDictionary(pair => pair[0], pair => Uri.UnescapeDataString(pair.ElementAtOrDefault(1)?.Replace('+', ' ') ?? ""));
        lock (Pushes) Pushes.Add(new Push("serverchan", form.GetValueOrDefault("title") ?? "", form.GetValueOrDefault("desp") ?? "", DateTime.UtcNow));
        return StubResponse.Json(200, new { code = 0, message = "", data = new { pushid = Pushes.Count.ToString() } });
    }

    /// <summary>POST /send with JSON {token, title, content}; code 200 on success, 903 for an unknown token.</summary>
    private StubResponse PushPlus(StubRequest request)
    {
        var body = request.BodyAs<PushPlusBody>();
        if (body?.Token != _options.PushPlusToken) return StubResponse.Json(200, new { code = 903, msg = "无效的用户token" });
        lock (Pushes) Pushes.Add(new Push("pushplus", body.Title ?? "", body.Content ?? "", DateTime.UtcNow));
        return StubResponse.Json(200, new { code = 200, msg = "请求成功", data = Guid.NewGuid().ToString("N") });
    }

    /// <summary>GET /api/v3/files/{sha256} with header x-apikey, answered from the analysis records.</summary>
    private StubResponse VirusTotal(StubRequest request)
    {
        if (request.Header("x-apikey") != _options.VirusTotalKey)
            return StubResponse.Json(401, new { error = new { code = "WrongCredentialsError", message = "Wrong API key" } });
        var hash = request.Path.StartsWith("/api/v3/files/") ? request.Path["/api/v3/files/".Length..].ToLowerInvariant() : "";
        if (!_records.TryGetValue(hash, out var record))
            return StubResponse.Json(404, new { error = new { code = "NotFoundError", message = $"File \"{hash}\" not found" } });
        // Only last_analysis_stats is returned here, with timeout fixed at 0 and no other keys.
        // VirusTotal's real file object carries many more attributes and stat counts.
        return StubResponse.Json(200, new
        {
            data = new
            {
                id = hash, type = "file",
                attributes = new
                {
                    last_analysis_stats = new
                    {
                        malicious = record.GetProperty("malicious").GetInt32(),
                        suspicious = record.GetProperty("suspicious").GetInt32(),
                        undetected = record.GetProperty("undetected").GetInt32(),
                        harmless = record.GetProperty("harmless").GetInt32(),
                        timeout = 0,
                    },
                },
            },
        });
    }

    private StubResponse Download(StubRequest request)
    {
        var name = Path.GetFileName(request.Path);
        var package = Packages(_options.PackagesDirectory).FirstOrDefault(p => Path.GetFileName(p.Path) == name);
        return package.Path is null
            ? StubResponse.Json(404, new { error = "no such package" })
            : new StubResponse(200, File.ReadAllBytes(package.Path), "application/octet-stream");
    }

    public static IEnumerable<(string Path, Version Version)> Packages(string directory) => !Directory.Exists(directory) ? [] :
        Directory.EnumerateFiles(directory, "PellaNia-Setup-*.exe")
            .Select(path => (Path: path, Text: Path.GetFileNameWithoutExtension(path)["PellaNia-Setup-".Length..]))
            .Where(item => Version.TryParse(item.Text, out _))
            .Select(item => (item.Path, Version.Parse(item.Text)));
}

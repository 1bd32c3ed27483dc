// Stand-in for the outside servers: a small HTTP/1.1 reader and writer shared by the plain cloud
// listener and the TLS-terminating proxy. One request per connection.
using System.Text;
using System.Text.Json;

namespace PellaNia.Stubs;

public sealed record StubRequest(string Method, string Host, string Path, Dictionary<string, string> Query,
    Dictionary<string, string> Headers, byte[] Body)
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public string? Header(string name) => Headers.GetValueOrDefault(name.ToLowerInvariant());

    public T? BodyAs<T>() => Body.Length == 0 ? default : JsonSerializer.Deserialize<T>(Body, Json);
}

public sealed record StubResponse(int Status, byte[] Body, string ContentType = "application/json; charset=utf-8")
{
    public static StubResponse Json(int status, object value) => new(status, JsonSerializer.SerializeToUtf8Bytes(value, StubRequest.Json));
}

internal static class StubHttp
{
    /// <summary>Reads one request; the request target may be a path or an absolute URI (plain proxy use).</summary>
    public static async Task<StubRequest?> ReadAsync(Stream stream, string? host)
    {
        var head = await ReadHeadAsync(stream);
        if (head is null) return null;
        var lines = head.Split("\r\n");
        var parts = lines[0].Split(' ');
        if (parts.Length < 3) return null;
        var headers = new Dictionary<string, string>();
        foreach (var line in lines.Skip(1).Where(l => l.Contains(':')))
            headers[line[..line.IndexOf(':')].Trim().ToLowerInvariant()] = line[(line.IndexOf(':') + 1)..].Trim();
        var target = parts[1];
        if (Uri.TryCreate(target, UriKind.Absolute, out var absolute) && absolute.Scheme.StartsWith("http"))
        {
            host = absolute.Host;
            target = absolute.PathAndQuery;
        }
        host ??= headers.GetValueOrDefault("host")?.Split(':')[0] ?? "";
        var question = target.IndexOf('?');
        var path = Uri.UnescapeDataString(question < 0 ? target : target[..question]);
        var query = (question < 0 ? "" : target[(question + 1)..]).Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split('=', 2)).GroupBy(pair => Uri.UnescapeDataString(pair[0]))
            .ToDictionary(group => group.Key, group => Uri.UnescapeDataString(group.First().ElementAtOrDefault(1) ?? ""));
        byte[] body;
        if (headers.GetValueOrDefault("transfer-encoding")?.Contains("chunked", StringComparison.OrdinalIgnoreCase) == true)
            body = await ReadChunkedAsync(stream);
        else
        {
            body = new byte[long.TryParse(headers.GetValueOrDefault("content-length"), out var length) ? length : 0];
            await stream.ReadExactlyAsync(body);
        }
        return new StubRequest(parts[0], host, path, query, headers, body);
    }

    public static async Task WriteAsync(Stream stream, StubResponse response)
    {
        // The reason phrase is "OK" for every status under 400 and "Error" otherwise, rather than
        // the standard phrases such as "Not Found" for 404.
        var head = $"HTTP/1.1 {response.Status} {(response.Status < 400 ? "OK" : "Error")}\r\nContent-Type: {response.ContentType}\r\n" +
                   $"Content-Length: {response.Body.Length}\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
        await stream.WriteAsync(response.Body);
        await stream.FlushAsync();
    }

    /// <summary>The request line and headers, up to the blank line; null when the peer closed first.</summary>
    public static async Task<string?> ReadHeadAsync(Stream stream)
    {
        var bytes = new List<byte>();
        var one = new byte[1];
        while (bytes.Count < 64 * 1024)
        {
            if (await stream.ReadAsync(one) == 0) return null;
            bytes.Add(one[0]);
            if (bytes.Count >= 4 && bytes[^4] == '\r' && bytes[^3] == '\n' && bytes[^2] == '\r' && bytes[^1] == '\n')
                return Encoding.UTF8.GetString(bytes.ToArray(), 0, bytes.Count - 4);
        }
        return null;
    }

    private static async Task<byte[]> ReadChunkedAsync(Stream stream)
    {
        using var body = new MemoryStream();
        while (true)
        {
            var sizeLine = await ReadLineAsync(stream);
            var size = Convert.ToInt32(sizeLine.Split(';')[0].Trim(), 16);
            if (size == 0)
            {
                while ((await ReadLineAsync(stream)).Length > 0) { }
                return body.ToArray();
            }
            var chunk = new byte[size];
            await stream.ReadExactlyAsync(chunk);
            body.Write(chunk);
            await ReadLineAsync(stream);
        }
    }

    private static async Task<string> ReadLineAsync(Stream stream)
    {
        var bytes = new List<byte>();
        var one = new byte[1];
        while (await stream.ReadAsync(one) > 0)
        {
            if (one[0] == '\n') break;
            if (one[0] != '\r') bytes.Add(one[0]);
        }
        return Encoding.ASCII.GetString(bytes.ToArray());
    }
}

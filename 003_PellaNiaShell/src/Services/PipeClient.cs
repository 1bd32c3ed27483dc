/*
 * Sends requests to a local HTTP service on the loopback address, authenticating each one with a
 * token read from a file and cached for up to a minute. Ordinary commands are posted as JSON with
 * the command type, payload and password. File submissions stream the package bytes and carry
 * metadata in headers. Every path updates the shared ServiceAvailable flag from its outcome, and a
 * 401 also clears the cached token. Two static HttpClients are shared by all instances: one for
 * quick calls and one for long uploads and waits on policy.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using PellaNia.Core.Analysis;
using PellaNia.Core.Protocol;

namespace PellaNia.Shell.Services;

/// <summary>Loopback HTTP client for the local guard service API.</summary>
public sealed class PipeClient : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching, used both for
    /// request bodies and for replies.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Five seconds covers ordinary calls; when it expires the send throws TaskCanceledException,
    /// which marks the service unavailable.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Sends the current Windows user's default credentials and waits up to ten minutes, for
    /// uploads, strict-code calls and calls that wait on policy.
    /// </summary>
    private static readonly HttpClient StrictHttp = new(new HttpClientHandler { UseDefaultCredentials = true })
    {
        Timeout = TimeSpan.FromMinutes(10)
    };
    /// <summary>
    /// Starts true before any call. It turns false on a missing token, a 401, a transport failure
    /// or a timeout, and true again after any answered request.
    /// </summary>
    public bool ServiceAvailable { get; private set; } = true;
    private string? _token;
    private DateTime _tokenReadAt;

    /// <summary>
    /// Reuses the cached token for one minute after it was read, then rereads and trims the file.
    /// Returns null when the file is missing or cannot be read.
    /// </summary>
    private string? ReadToken()
    {
        if (_token is not null && DateTime.Now - _tokenReadAt < TimeSpan.FromMinutes(1)) return _token;
        try
        {
            if (File.Exists(AppConstants.LocalApiTokenFile))
            {
                _token = File.ReadAllText(AppConstants.LocalApiTokenFile).Trim();
                _tokenReadAt = DateTime.Now;
                return _token;
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return null;
    }

    /// <summary>
    /// Returns null on every failure and also for an empty body. Error statuses other than 401
    /// throw from EnsureSuccessStatusCode as HttpRequestException and end up in the first catch.
    /// </summary>
    public async Task<PipeReply?> CallAsync(string type, object? payload = null, string? password = null, bool waitForPolicy = false)
    {
        var token = ReadToken();
        if (string.IsNullOrEmpty(token))
        {
            ServiceAvailable = false;
            return null;
        }
        try
        {
            using var content = new StringContent(JsonSerializer.Serialize(new { type, payload, password }, Json), System.Text.Encoding.UTF8, "application/json");
            using var request = new HttpRequestMessage(HttpMethod.Post, AppConstants.LocalApiBaseUrl + "api") { Content = content };
            request.Headers.TryAddWithoutValidation("X-PellaNia-Token", token);
            using var resp = await (waitForPolicy ? StrictHttp : Http).SendAsync(request);
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                // Dropping the cached token makes the next call reread the file instead of reusing
                // a rejected token for up to a minute.
                _token = null;
                ServiceAvailable = false;
                return null;
            }
            resp.EnsureSuccessStatusCode();
            var json = await resp.Content.ReadAsStringAsync();
            ServiceAvailable = true;
            return string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<PipeReply>(json, Json);
        }
        catch (HttpRequestException) { ServiceAvailable = false; return null; }
        catch (TaskCanceledException) { ServiceAvailable = false; return null; }
    }

    /// <summary>
    /// Runs the async call on the thread pool so its continuations do not need the caller's
    /// synchronization context, then blocks until it finishes or times out.
    /// </summary>
    public PipeReply? Call(string type, object? payload = null, string? password = null)
        => Task.Run(() => CallAsync(type, payload, password)).GetAwaiter().GetResult();

    public Task<PipeReply?> StrictRequestAsync(string path, CancellationToken cancellationToken = default)
        => StrictRequestAsync(path, cancellationToken, null);

    /// <summary>
    /// Problems with the local file come back as a Fail reply carrying a message. Null is kept for
    /// a missing token, a rejection or a service that did not answer.
    /// </summary>
    public async Task<PipeReply?> StrictRequestAsync(string path, CancellationToken cancellationToken, IProgress<long>? progress)
    {
        var token = ReadToken();
        if (string.IsNullOrEmpty(token)) { ServiceAvailable = false; return null; }
        FileStream? package = null;
        long length;
        string fileName;
        // FileShare.Read lets other readers in but blocks writers while the package is measured
        // and uploaded.
        try
        {
            package = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                bufferSize: 64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
            length = package.Length;
            fileName = Path.GetFileName(path);
        }
        catch (FileNotFoundException)
        {
            return PipeReply.Fail("安装包文件已不存在，请重新下载后再申请。");
        }
        catch (DirectoryNotFoundException)
        {
            return PipeReply.Fail("安装包所在目录已不存在，请重新选择文件。");
        }
        catch (IOException)
        {
            package?.Dispose();
            return PipeReply.Fail("无法读取安装包，请重新选择文件。");
        }
        catch (UnauthorizedAccessException)
        {
            package?.Dispose();
            return PipeReply.Fail("没有权限读取安装包，请重新选择文件。");
        }
        // An empty file is refused before any request is made, and the stream is disposed here
        // because the using block below is never reached.
        if (length <= 0) { package.Dispose(); return PipeReply.Fail("安装包是空文件，无法提交申请。"); }
        try
        {
            // From here the stream is disposed on every exit from this block, including a
            // cancellation.
            await using var _ = package;
            progress?.Report(0);
            using var content = new ProgressStreamContent(package, length, progress);
            using var request = new HttpRequestMessage(HttpMethod.Post, AppConstants.LocalApiBaseUrl + "strict-request") { Content = content };
            // With Expect: 100-continue the service can reject the request, for example with a
            // 401, before the body is streamed.
            request.Headers.ExpectContinue = true;
            request.Headers.TryAddWithoutValidation("X-PellaNia-Token", token);
            // The name is percent-encoded to fit in a header, so "a b.exe" is sent as "a%20b.exe".
            request.Headers.TryAddWithoutValidation("X-PellaNia-File", Uri.EscapeDataString(fileName));
            // Source locator is carried as a header, not a body field.
            if (!string.IsNullOrWhiteSpace(path))
                request.Headers.TryAddWithoutValidation("X-PellaNia-SourcePath", Uri.EscapeDataString(path));
            // The second value is forwarded only when it has 1 to 255 characters and
            // Uri.CheckHostName recognises it as a host name or IP address.
            var (_, SourceURL) = MarkOfTheWeb.ReadSource(path);
            if (SourceURL is { Length: > 0 and <= 255 } sourceHost
                && Uri.CheckHostName(sourceHost) != UriHostNameType.Unknown)
                request.Headers.TryAddWithoutValidation("X-PellaNia-DownloadHost", sourceHost);
            // ResponseHeadersRead returns as soon as the headers arrive, and the body is then read
            // with the same cancellation token.
            using var response = await StrictHttp.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            { _token = null; ServiceAvailable = false; return null; }
            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            // The service answered, so it counts as available. Its own JSON reply is kept, and an
            // empty body becomes a Fail that shows the numeric status code.
            if (!response.IsSuccessStatusCode)
            {
                ServiceAvailable = true;
                return string.IsNullOrWhiteSpace(json)
                    ? PipeReply.Fail($"提交失败，Windows 返回 {(int)response.StatusCode}。")
                    : JsonSerializer.Deserialize<PipeReply>(json, Json) ?? PipeReply.Fail("提交失败，请稍后重试。");
            }
            ServiceAvailable = true;
            return string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<PipeReply>(json, Json);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // A cancellation counts as a user cancel only when the caller's token asked for it. A
            // client timeout falls through to the next catch and is treated as an unavailable
            // service.
            return PipeReply.Fail("上传已取消。");
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or JsonException) { ServiceAvailable = false; return null; }
    }

    /// <summary>
    /// Ignores the status code and leaves ServiceAvailable untouched. An empty or malformed body
    /// throws JsonException and yields null, as do a missing token, transport errors and
    /// cancellation.
    /// </summary>
    public async Task<PipeReply?> CallStrictCodeAsync(string endpoint, object payload, CancellationToken cancellationToken = default)
    {
        var token = ReadToken();
        if (string.IsNullOrEmpty(token)) return null;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, AppConstants.LocalApiBaseUrl + endpoint);
            request.Headers.TryAddWithoutValidation("X-PellaNia-Token", token);
            request.Content = new StringContent(JsonSerializer.Serialize(payload, Json), System.Text.Encoding.UTF8, "application/json");
            using var response = await StrictHttp.SendAsync(request, cancellationToken);
            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            return JsonSerializer.Deserialize<PipeReply>(json, Json);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or JsonException) { return null; }
    }

    /// <summary>
    /// Yields null unless the reply is Ok with non-null Data, which is then deserialized as T with
    /// the shared options.
    /// </summary>
    public static T? DataOf<T>(PipeReply? reply) where T : class
        => reply is { Ok: true, Data: { } data } ? JsonSerializer.Deserialize<T>(data, Json) : null;

    /// <summary>
    /// Nothing is released here because both HttpClients are static and shared.
    /// </summary>
    public void Dispose() { }

    /// <summary>
    /// An HttpContent whose length is known up-front (so HttpClient writes a real Content-Length rather
    /// than chunked transfer) and that reports how many bytes have been streamed to the service.
    /// </summary>
    private sealed class ProgressStreamContent : HttpContent
    {
        /// <summary>
        /// The stream belongs to StrictRequestAsync, which disposes it; this class only reads it.
        /// </summary>
        private readonly Stream _source;
        private readonly long _length;
        private readonly IProgress<long>? _progress;

        public ProgressStreamContent(Stream source, long length, IProgress<long>? progress)
        {
            _source = source;
            _length = length;
            _progress = progress;
            Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            Headers.ContentLength = length;
        }

        /// <summary>
        /// The same known length goes into the header and this override, so the body is not sent
        /// chunked.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = _length;
            return true;
        }

        protected override Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext? context)
            => SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override async Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext? context, CancellationToken cancellationToken)
        {
            // Rewinds to byte 0 so each serialization sends the whole file.
            _source.Position = 0;
            // Progress is reported once per read. A 2.5 MiB file typically gives reports at 1 MiB,
            // 2 MiB and 2.5 MiB, though reads can return fewer bytes.
            var buffer = new byte[1024 * 1024];
            long total = 0;
            int read;
            while ((read = await _source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await stream.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                total += read;
                // Reports the running total of bytes sent, not the size of each chunk.
                _progress?.Report(total);
            }
        }
    }
}

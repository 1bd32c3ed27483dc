/*
 * Serves a local HTTP API on AppConstants.LocalApiBaseUrl that requires a shared token, which
 * Start loads or creates before listening. A background thread accepts connections and hands each
 * one to a thread-pool task running Handle. Handle first checks the X-PellaNia-Token header. Four
 * strict-protection paths also require Windows Negotiate authentication and pass the caller's SID
 * to PipeDispatcher. Every other request is a JSON PipeRequest forwarded to PipeDispatcher.Handle.
 * Replies are written as JSON PipeReply bodies by Write, except when Handle's outer catch sends a
 * bare 500.
 */
using System.IO;
using System.Net;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using PellaNia.Core.Protocol;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;

namespace PellaNia.Service.Rpc;

public sealed class LocalApiServer
{
    private readonly PipeDispatcher _dispatcher;
    private readonly ILogger<LocalApiServer> _logger;
    private HttpListener? _listener;
    /// <summary>
    /// Stays empty until Start runs, and Handle rejects every request while it is empty.
    /// </summary>
    private string _token = "";
    /// <summary>
    /// A count of one lets only one strict upload run at a time, and later uploads fail at once
    /// with 429 instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim _strictUpload = new(1, 1);
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching in both directions.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public LocalApiServer(PipeDispatcher dispatcher, ILogger<LocalApiServer> logger)
    {
        _dispatcher = dispatcher;
        _logger = logger;
    }

    public void Start()
    {
        _token = EnsureToken();
        _listener = new HttpListener
        {
            AuthenticationSchemeSelectorDelegate = request =>
                request.Url?.AbsolutePath is "/strict-request" or "/strict-run-request" or "/strict-code" or "/strict-code-complete"
                ? AuthenticationSchemes.Negotiate : AuthenticationSchemes.Anonymous
        };
        _listener.Prefixes.Add(AppConstants.LocalApiBaseUrl);
        _listener.Start();
        // A background thread does not keep the process alive when the service shuts down.
        Thread thread = new(AcceptLoop) { IsBackground = true, Name = "PellaNia.LocalApi" };
        thread.Start();
        _logger.LogInformation("本地 API 已启动：{Url}（令牌已就绪）", AppConstants.LocalApiBaseUrl);
    }

    private void AcceptLoop()
    {
        while (_listener is { IsListening: true })
        {
            HttpListenerContext ctx;
            try
            {
                ctx = _listener.GetContext();
            }
            catch (Exception)
            {
                // GetContext throws once the listener is stopped or closed, and returning here
                // ends the accept thread.
                return;
            }

            // The task is fire-and-forget, so Handle must catch its own exceptions.
            _ = Task.Run(() => Handle(ctx));
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        try
        {
            string? token = ctx.Request.Headers["X-PellaNia-Token"];
            // A missing header gives null, which never equals a non-empty token. The comparison is
            // ordinal, so token case matters.
            if (string.IsNullOrEmpty(_token) || !string.Equals(token, _token, StringComparison.Ordinal))
            {
                Write(ctx, 401, new PipeReply { Ok = false, Error = "未授权" });
                return;
            }

            // The token check above also applies to the strict paths, so they need both the token
            // and Windows authentication.
            if (ctx.Request.Url?.AbsolutePath == "/strict-request")
            {
                HandleStrictUpload(ctx);
                return;
            }

            if (ctx.Request.Url?.AbsolutePath is "/strict-run-request" or "/strict-code" or "/strict-code-complete")
            {
                HandleStrictAction(ctx);
                return;
            }

            string body;
            using (StreamReader reader = new(ctx.Request.InputStream, System.Text.Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            if (string.IsNullOrWhiteSpace(body))
            {
                Write(ctx, 400, new PipeReply { Ok = false, Error = "空请求" });
                return;
            }

            PipeReply reply;
            try
            {
                PipeRequest? req = JsonSerializer.Deserialize<PipeRequest>(body, Json);
                // A body of "null" deserializes to null and is answered with a failure reply
                // rather than reaching the dispatcher.
                reply = req == null ? PipeReply.Fail("无法解析请求") : _dispatcher.Handle(req);
            }
            catch (Exception ex)
            {
                reply = PipeReply.Fail("处理出错：" + ex.Message);
            }
            // Status is 200 even when reply.Ok is false, because parse and dispatcher errors
            // travel inside the reply.
            Write(ctx, 200, reply);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "本地 API 处理异常");
            try
            {
                // Write itself may have failed partway, for example when the client disconnected,
                // so this bare 500 is best-effort and any further error is swallowed.
                ctx.Response.StatusCode = 500;
                ctx.Response.Close();
            }
            catch (Exception)
            {
            }
        }
    }

    private void HandleStrictAction(HttpListenerContext ctx)
    {
        // Accepts only a POST with a body of 1 to 4096 bytes from an authenticated Windows account
        // that has a SID. A chunked request reports ContentLength64 as -1 and is rejected here.
        if (ctx.Request.HttpMethod != "POST" || ctx.Request.ContentLength64 is <= 0 or > 4096 ||
            ctx.User?.Identity is not WindowsIdentity { IsAuthenticated: true } identity ||
            identity.User is not { } sid)
        {
            Write(ctx, 400, PipeReply.Fail("无法验证当前 Windows 账户或请求。"));
            return;
        }

        try
        {
            using Stream body = ctx.Request.InputStream;
            // The path is known to be one of the three strict actions because Handle routed on it.
            // Each action deserializes its own payload type and passes the caller's SID string to
            // the dispatcher.
            PipeReply reply = ctx.Request.Url!.AbsolutePath switch
            {
                "/strict-run-request" => JsonSerializer.Deserialize<RunRequestPayload>(body, Json) is { } payload
                    ? _dispatcher.SubmitRunRequest(payload, sid.Value) : PipeReply.Fail("严格保护请求无效。"),
                "/strict-code" => JsonSerializer.Deserialize<ApproveByCodePayload>(body, Json) is { } payload
                    ? _dispatcher.RedeemStrictCode(payload, sid.Value) : PipeReply.Fail("严格保护请求无效。"),
                "/strict-code-complete" => JsonSerializer.Deserialize<RequestIdPayload>(body, Json) is { } payload
                    ? _dispatcher.CompleteStrictCode(payload, sid.Value) : PipeReply.Fail("严格保护请求无效。"),
                _ => PipeReply.Fail("严格保护请求无效。"),
            };
            Write(ctx, 200, reply);
        }
        catch (JsonException)
        {
            // Only malformed JSON maps to 400 here. Other exceptions go to Handle's outer catch.
            Write(ctx, 400, PipeReply.Fail("严格保护请求无效。"));
        }
    }

    private void HandleStrictUpload(HttpListenerContext ctx)
    {
        if (ctx.Request.HttpMethod != "POST")
        {
            Write(ctx, 405, PipeReply.Fail("请使用 POST 提交安装包"));
            return;
        }

        if (ctx.User?.Identity is not WindowsIdentity { IsAuthenticated: true } identity ||
            identity.User is not { } windowsSid)
        {
            Write(ctx, 403, PipeReply.Fail("无法验证提交申请的 Windows 账户"));
            return;
        }

        // A zero or unknown length (-1 for chunked) is rejected before the semaphore is taken. The
        // length is also passed on to SubmitStrictRequest.
        if (ctx.Request.ContentLength64 <= 0)
        {
            Write(ctx, 413, PipeReply.Fail("请选择非空的安装包"));
            return;
        }

        if (!_strictUpload.Wait(0))
        {
            Write(ctx, 429, PipeReply.Fail("已有安装包正在提交，请稍后重试"));
            return;
        }

        try
        {
            using (Stream body = ctx.Request.InputStream)
            {
                // The file name and source path arrive URL-escaped. A missing name becomes an
                // empty string, and a blank source path becomes null. The download-host header is
                // passed unescaped.
                string rawName = Uri.UnescapeDataString(ctx.Request.Headers["X-PellaNia-File"] ?? "");
                string? rawSource = ctx.Request.Headers["X-PellaNia-SourcePath"];
                string? sourcePath = string.IsNullOrWhiteSpace(rawSource) ? null : Uri.UnescapeDataString(rawSource);
                PipeReply reply = _dispatcher.SubmitStrictRequest(
                    body, rawName, windowsSid.Value, ctx.Request.ContentLength64, ctx.Request.Headers["X-PellaNia-DownloadHost"], sourcePath);
                Write(ctx, 200, reply);
            }
        }
        catch (InvalidDataException ex)
        {
            // InvalidDataException is reported as 413 using its own message, and IOException is
            // reported as 507. Any other exception reaches Handle's catch after the finally block
            // runs.
            Write(ctx, 413, PipeReply.Fail(ex.Message));
        }
        catch (IOException ex)
        {
            _logger.LogWarning(ex, "严格模式安装包上传失败");
            Write(ctx, 507, PipeReply.Fail("暂存安装包失败，请检查磁盘空间后重试"));
        }
        finally
        {
            // Reached only after a successful Wait(0), because the earlier returns happen before
            // the try. A failed upload therefore cannot block later ones.
            _strictUpload.Release();
        }
    }

    private static void Write(HttpListenerContext ctx, int status, PipeReply reply)
    {
        string json = JsonSerializer.Serialize(reply, Json);
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(json);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        // The length is set before writing, so the body goes out with a fixed length. Close ends
        // the response, so Write must be the last use of ctx.
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.Close();
    }

    /// <summary>
    /// Reuses the stored token when, after trimming, it is 32 or 64 hex characters. Otherwise it
    /// writes a new one: 16 random bytes become 32 lowercase hex characters. For example, a
    /// 31-character or non-hex file is overwritten. Only an IOException while reading leads to
    /// regeneration.
    /// </summary>
    private static string EnsureToken()
    {
        string file = AppConstants.LocalApiTokenFile;
        try
        {
            if (File.Exists(file))
            {
                string existing = File.ReadAllText(file, System.Text.Encoding.UTF8).Trim();
                if (existing.Length is 32 or 64 && existing.All(Uri.IsHexDigit))
                {
                    return existing;
                }
            }
        }
        catch (IOException)
        {
            // 重新生成
        }

        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, token, new System.Text.UTF8Encoding(false));
        try
        {
            FileInfo info = new(file);
            FileSecurity acl = info.GetAccessControl();
            // Turns off inheritance and drops the inherited rules, so only the rules added below
            // apply.
            acl.SetAccessRuleProtection(true, false);
            foreach (SecurityIdentifier sid in new[]
                     {
                         new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                         new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                     })
            {
                acl.AddAccessRule(new FileSystemAccessRule(
                    sid,
                    FileSystemRights.FullControl,
                    AccessControlType.Allow));
            }

            // Local users may read the file, which lets non-admin local clients obtain the token
            // and call the API.
            acl.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                FileSystemRights.Read,
                AccessControlType.Allow));
            info.SetAccessControl(acl);
        }
        catch (Exception)
        {
        }

        // If applying the ACL failed, the error was ignored, and the token is returned with the
        // file keeping the permissions it was created with.
        return token;
    }
}

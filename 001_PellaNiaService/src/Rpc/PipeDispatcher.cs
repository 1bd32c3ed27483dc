/*
 * Routes named requests to handlers that read or change the shared StateStore: guardian config,
 * whitelist, install and run requests, events and strict-protection status. Handle picks a handler
 * from the request's Type string. Sensitive types go through Guard, which checks the guardian
 * password before anything runs. After a config or whitelist change, the handler reapplies
 * SrpEngine rules and then revokes automatic permits. Strict-protection work holds
 * StrictPolicyLock and request lookups hold RequestsLock. The internal strict methods take the
 * caller's account SID and check it against the enforced user, and the cloud, update and push
 * handlers block on network calls until they finish.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using PellaNia.Core.Models;
using PellaNia.Core.Protocol;
using PellaNia.Core.Security;
using PellaNia.Core.Srp;
using PellaNia.Service.Runtime;
using Microsoft.Extensions.Logging;

namespace PellaNia.Service.Rpc;

/// <summary>
/// 将 IPC 请求分派到业务处理，并按敏感度进行密码校验。
/// 密码校验有意放在服务端：即便被绕过 UI，也无法越权修改防护设置或重置策略。
/// </summary>
public sealed class PipeDispatcher
{
    /// <summary>
    /// Web defaults read property names case-insensitively and write them in camelCase. Every
    /// payload read, cloud response and re-serialized view in this class uses these options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly StateStore _store;
    private readonly SrpEngine _engine;
    private readonly ApprovalManager _approval;
    private readonly CloudSyncService _cloud;
    private readonly ILogger<PipeDispatcher> _logger;
    /// <summary>
    /// Optional. When it is null, the update handlers reply with a fixed failure or an idle view
    /// instead of touching the updater.
    /// </summary>
    private readonly AutoUpdateService? _autoUpdater;
    /// <summary>
    /// The three strict-install helpers are built once in the constructor and used only by the
    /// strict code-redemption, completion and sweep methods below.
    /// </summary>
    private readonly PellaNia.Service.StrictInstall.StrictCodeInstall _codeInstall;
    private readonly PellaNia.Service.StrictInstall.ApprovedUserInstall _userInstall;
    private readonly PellaNia.Service.StrictInstall.ControlledDeployment _deployment;

    public PipeDispatcher(StateStore store, SrpEngine engine, ApprovalManager approval, CloudSyncService cloud,
        ILogger<PipeDispatcher> logger, AutoUpdateService? autoUpdater = null)
    {
        _store = store;
        _engine = engine;
        _approval = approval;
        _cloud = cloud;
        _logger = logger;
        _autoUpdater = autoUpdater;
        // Both file-based helpers are rooted at the store's root path, so they work on the same
        // directory tree as the store itself.
        _codeInstall = new PellaNia.Service.StrictInstall.StrictCodeInstall(store.RootPath);
        _userInstall = new PellaNia.Service.StrictInstall.ApprovedUserInstall(store);
        _deployment = new PellaNia.Service.StrictInstall.ControlledDeployment(store.RootPath);
    }

    public PipeReply Handle(PipeRequest request)
    {
        // Unknown types fail and echo the type back. Reads such as status, whitelist, requests
        // (capped at 50), events (capped at 100) and software (first 100 in store order) need no
        // password. Every call wrapped in Guard needs the guardian password. SetPassword checks
        // the password inside the handler instead.
        return request.Type switch
        {
            "get-status" => GetStatus(),
            "get-config" => GetConfig(),
            "set-config" => Guard(request, SetConfig),
            "set-password" => SetPassword(request),
            "verify-password" => VerifyPassword(request),
            "get-whitelist" => PipeReply.Success(_store.Whitelist),
            "save-whitelist-entry" => Guard(request, SaveWhitelistEntry),
            "remove-whitelist" => Guard(request, RemoveWhitelist),
            "get-requests" => PipeReply.Success(_approval.RecentRequestViews(50)),
            "get-request" => GetRequest(request),
            "create-request" => CreateRequest(request),
            "cancel-request" => CancelRequest(request),
            "decide-request" => Guard(request, DecideRequest),
            "approve-by-code" => ApproveByCode(request),
            "get-events" => PipeReply.Success(_store.RecentEvents(100)),
            "get-software" => PipeReply.Success(_store.Software.Take(100).ToList()),
            "reset-policy" => Guard(request, ResetPolicy),
            "reload-policy" => Guard(request, ReloadPolicy),
            "test-push" => Guard(request, TestPush),
            "pause-strict" => Guard(request, PauseStrict),
            "resume-strict" => Guard(request, ResumeStrict),
            "get-cloud-admin-config" => Guard(request, GetCloudAdminConfig),
            "save-cloud-admin-config" => Guard(request, SaveCloudAdminConfig),
            "get-account-overview" => Guard(request, GetAccountOverview),
            "check-update" => CheckUpdate(),
            "start-update" => StartUpdate(request),
            "get-update-status" => GetUpdateStatus(),
            "export-diagnostics" => Guard(request, ExportDiagnostics),
            "test-virustotal" => Guard(request, TestVirusTotal),
            _ => PipeReply.Fail("未知方法：" + request.Type)
        };
    }

    private PipeReply CheckUpdate()
    {
        // When no updater was supplied, this fails before any network activity.
        if (_autoUpdater == null) return PipeReply.Fail("当前模式暂不支持在线升级检查。");
        try
        {
            // Blocks the pipe handler until the async check finishes. Any exception becomes a
            // failure reply that carries its message.
            var result = _autoUpdater.CheckOnlyAsync().GetAwaiter().GetResult();
            return PipeReply.Success(result);
        }
        catch (Exception ex)
        {
            return PipeReply.Fail("检查更新失败：" + ex.Message);
        }
    }

    private PipeReply StartUpdate(PipeRequest _)
    {
        if (_autoUpdater == null) return PipeReply.Fail("当前模式暂不支持在线一键升级。");
        try
        {
            // The request payload is ignored. The reply carries whatever progress snapshot
            // StartManualUpdate returns when it starts.
            var progress = _autoUpdater.StartManualUpdate();
            return PipeReply.Success(progress);
        }
        catch (Exception ex)
        {
            return PipeReply.Fail("启动升级失败：" + ex.Message);
        }
    }

    private PipeReply GetUpdateStatus()
    {
        if (_autoUpdater == null)
        {
            // Without an updater, callers that poll still get a success reply with state "idle" at
            // 0 percent, not an error.
            return PipeReply.Success(new UpdateProgressView { State = "idle", Percent = 0, Message = "就绪" });
        }
        return PipeReply.Success(_autoUpdater.GetProgress());
    }

    private PipeReply ExportDiagnostics(PipeRequest _)
    {
        var cfg = _store.Config;
        var policy = _store.StrictProtection;
        // Collects configured secret values to mask word-for-word in exported logs. Blank values
        // and values shorter than 6 characters are dropped, so a 5-character key would only be
        // caught by the regex patterns. The password hash is in the list, so its stored text is
        // masked too.
        var exactSecrets = new[]
        {
            cfg.FamilyKey,
            cfg.DeviceToken,
            cfg.GuardianPasswordHash,
            cfg.PushServerChanKey,
            cfg.PushPushPlusToken,
            cfg.VirusTotalApiKey
        }.Where(s => !string.IsNullOrWhiteSpace(s) && s.Length >= 6).ToArray();

        var recentEvents = _store.RecentEvents(30);
        List<InstallRequestView> recentRequests;
        int pendingCount;
        // The pending count and the 30-request snapshot are taken under one RequestsLock hold, so
        // both describe the same list. The snapshot takes the first 30 entries in the store's
        // order.
        lock (_store.RequestsLock)
        {
            pendingCount = _store.Requests.Count(r => r.Status == RequestStatus.Pending);
            recentRequests = _store.Requests.Take(30).Select(InstallRequestView.From).ToList();
        }
        var whitelistCount = _store.Whitelist.Count;
        var logs = new List<DiagnosticsLogFile>();
        try
        {
            var logRoot = Path.Combine(_store.RootPath, "logs");
            if (Directory.Exists(logRoot))
            {
                // Keeps only .log and .txt files (case-insensitive), sorts them newest-first by
                // last write time, and takes at most 5.
                foreach (var info in Directory.EnumerateFiles(logRoot)
                             .Where(p => p.EndsWith(".log", StringComparison.OrdinalIgnoreCase)
                                         || p.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                             .Select(p => new FileInfo(p))
                             .OrderByDescending(f => f.LastWriteTimeUtc)
                             .Take(5))
                {
                    // Each file has its own try block, so one locked or unreadable file is skipped
                    // while the rest are still exported.
                    try
                    {
                        // Caps each exported log at 128 KiB, which is 131072 bytes, taken from the
                        // end of the file.
                        const int maxBytes = 128 * 1024;
                        // FileShare.ReadWrite lets this open a log that another writer still holds
                        // open.
                        using var stream = new FileStream(info.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        var original = stream.Length;
                        var truncated = original > maxBytes;
                        // Example: a 300000-byte file is over the cap, so the read starts at byte
                        // 168928 and Truncated is set true.
                        if (truncated)
                        {
                            stream.Seek(-maxBytes, SeekOrigin.End);
                        }
                        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
                        var text = reader.ReadToEnd();
                        // OriginalBytes records the full file length before truncation. Content is
                        // redacted before it enters the snapshot.
                        logs.Add(new DiagnosticsLogFile
                        {
                            FileName = info.Name,
                            OriginalBytes = original,
                            Truncated = truncated,
                            Content = RedactDiagnosticsText(text, exactSecrets)
                        });
                    }
                    catch
                    {
                        // 单个日志文件无法读取时跳过，保留其他诊断信息。
                    }
                }
            }
        }
        catch
        {
            // 日志目录枚举不影响基本诊断导出。
        }

        // A null machine ID becomes empty. An ID longer than 8 characters is cut to its first 8
        // plus "...", so "0123456789ab" is shown as "01234567...".
        var machineId = cfg.MachineId ?? string.Empty;
        // ProtectionActive is true when the config flag is on or the strict mode is "enforced" or
        // "audit". The config summary holds only Has* flags for secrets, never their values. The
        // pause time uses the round-trip "O" format.
        var view = new DiagnosticsSnapshotView
        {
            GeneratedAtUtc = DateTime.UtcNow,
            AppVersion = Brand.Version,
            OsVersion = Environment.OSVersion.ToString(),
            RuntimeVersion = Environment.Version.ToString(),
            StrictMode = policy.Mode,
            StrictPausedUntilUtc = policy.PausedUntilUtc?.ToString("O"),
            ProtectionActive = cfg.ProtectionEnabled || policy.Mode is "enforced" or "audit",
            WhitelistCount = whitelistCount,
            PendingRequestCount = pendingCount,
            RecentEventCount = recentEvents.Count,
            Config = new DiagnosticsConfigSummary
            {
                MachineIdPrefix = machineId.Length > 8 ? machineId[..8] + "..." : machineId,
                MachineName = cfg.MachineName,
                CloudBaseUrl = cfg.CloudBaseUrl,
                CloudConnected = cfg.CloudAutomaticReady,
                HasFamilyKey = !string.IsNullOrWhiteSpace(cfg.FamilyKey),
                HasDeviceToken = !string.IsNullOrWhiteSpace(cfg.DeviceToken),
                HasGuardianPassword = !string.IsNullOrWhiteSpace(cfg.GuardianPasswordHash),
                BoundFamilyName = cfg.BoundFamilyName,
                ProtectionEnabled = cfg.ProtectionEnabled,
                WatchdogEnabled = cfg.WatchdogEnabled,
                AutoAllowWhitelistedInstallers = cfg.AutoAllowWhitelistedInstallers,
                StrictLocalAppData = cfg.StrictLocalAppData,
                BlockRemovableDrives = cfg.BlockRemovableDrives,
                ApproveAllInstalls = cfg.ApproveAllInstalls,
                AutoUpdateEnabled = cfg.AutoUpdateEnabled,
                TempPermitMinutes = cfg.TempPermitMinutes,
                RequestExpiresHours = cfg.RequestExpiresHours,
                PushChannel = cfg.PushChannel,
                DirectPushReady = cfg.DirectPushReady,
                HasVirusTotalApiKey = !string.IsNullOrWhiteSpace(cfg.VirusTotalApiKey)
            },
            RecentEvents = recentEvents,
            RecentRequests = recentRequests,
            LogFiles = logs
        };

        return PipeReply.Success(view);
    }

    private PipeReply TestVirusTotal(PipeRequest request)
    {
        var payload = Deserialize<TestVirusTotalPayload>(request);
        // A non-blank key in the payload is trimmed and wins over the stored key. If the payload
        // has no key or a blank one, the stored VirusTotal key is used.
        var apiKey = !string.IsNullOrWhiteSpace(payload?.ApiKey)
            ? payload!.ApiKey.Trim()
            : _store.Config.VirusTotalApiKey;
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return PipeReply.Fail("尚未配置 VirusTotal API Key，请先粘贴您自己申请的 64 位 Key。");
        }

        // Blocks until the key test finishes. On failure the client's message is passed back
        // unchanged.
        var (ok, message) = PellaNia.Core.Cloud.VirusTotalClient.TestApiKeyAsync(apiKey).GetAwaiter().GetResult();
        if (!ok)
        {
            return PipeReply.Fail(message);
        }
        return PipeReply.Success(new { message });
    }

    /// <summary>
    /// 遮蔽日志文本中出现的已知密钥以及常见敏感标记。
    /// 这是导出前的正则兜底，而不是唯一依赖的脱敏边界。
    /// </summary>
    internal static string? RedactDiagnosticsText(string? text, IEnumerable<string> exactSecrets)
    {
        // Null or empty input is returned unchanged, so callers get null back for null.
        if (string.IsNullOrEmpty(text)) return text;
        var redacted = text;
        // Replaces exact secrets first, case-sensitively. The length check is repeated here so
        // that callers passing an unfiltered list get the same 6-character floor.
        foreach (var secret in exactSecrets)
        {
            if (!string.IsNullOrWhiteSpace(secret) && secret.Length >= 6)
            {
                redacted = redacted.Replace(secret, "***REDACTED***", StringComparison.Ordinal);
            }
        }
        // Masks the token after "Bearer". The token ends at whitespace, a quote, an apostrophe, a
        // comma, a semicolon, '}' or ']'. Example: "Bearer abc.def;" becomes "Bearer
        // ***REDACTED***;".
        redacted = Regex.Replace(
            redacted,
            @"(?i)(Bearer)\s+([^\s""',;}\]]+)",
            "$1 ***REDACTED***");
        // Masks values after known key names, case-insensitively, and rewrites the separator as
        // "=". Example: "password : hunter22" becomes "password=***REDACTED***". The api key
        // pattern matches "apikey", "api_key" and "api-key".
        redacted = Regex.Replace(
            redacted,
            @"(?i)(X-Family-Key|X-Device-Token|X-PellaNia-Token|password|secret|sendkey|api[_-]?key|deviceToken|familyKey)\s*[:=]\s*([^\s""',;}\]]+)",
            "$1=***REDACTED***");
        return redacted;
    }

    private PipeReply PauseStrict(PipeRequest request)
    {
        var payload = Deserialize<PauseStrictPayload>(request);
        // With no payload, the pause lasts 30 minutes.
        var minutes = payload?.Minutes ?? 30;
        try
        {
            // Builds a new controller over the root path on each call and keeps no controller
            // between requests.
            var controller = new PellaNia.Service.StrictPolicy.StrictPolicyController(_store.RootPath);
            PellaNia.Service.StrictPolicy.StrictPolicyResult result;
            // The pause and the refresh of the cached StrictProtection status happen under one
            // lock. The cache is refreshed even when the pause fails, so status readers see the
            // controller's current state.
            lock (_store.StrictPolicyLock)
            {
                result = controller.PauseForMaintenance(minutes);
                _store.StrictProtection = controller.GetStatus();
            }
            return result.Success
                ? PipeReply.Success(new { status = result.Status, message = result.Message })
                : PipeReply.Fail(result.Message);
        }
        catch (Exception ex)
        {
            return PipeReply.Fail("暂停拦截失败：" + ex.Message);
        }
    }

    private PipeReply ResumeStrict(PipeRequest _)
    {
        try
        {
            // Resume follows the same pattern as PauseStrict: a new controller, then the operation
            // and a status refresh under StrictPolicyLock.
            var controller = new PellaNia.Service.StrictPolicy.StrictPolicyController(_store.RootPath);
            PellaNia.Service.StrictPolicy.StrictPolicyResult result;
            lock (_store.StrictPolicyLock)
            {
                result = controller.ResumeFromMaintenance(true);
                _store.StrictProtection = controller.GetStatus();
            }
            return result.Success
                ? PipeReply.Success(new { status = result.Status, message = result.Message })
                : PipeReply.Fail(result.Message);
        }
        catch (Exception ex)
        {
            return PipeReply.Fail("恢复保护失败：" + ex.Message);
        }
    }

    private PipeReply GetAccountOverview(PipeRequest _)
    {
        var cfg = _store.Config;
        // Requires a cloud base URL plus either a device token or a family key. Missing both
        // credentials fails before any HTTP call.
        if (string.IsNullOrWhiteSpace(cfg.CloudBaseUrl) ||
            (string.IsNullOrWhiteSpace(cfg.DeviceToken) && string.IsNullOrWhiteSpace(cfg.FamilyKey)))
        {
            return PipeReply.Fail("尚未绑定手机微信云端守护。");
        }

        try
        {
            // Creates a client for this one call with an 8-second timeout. Send is the synchronous
            // API, so the pipe handler waits here.
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            // Trailing slashes are trimmed before the path is appended, so a base ending in "/"
            // does not produce "//api". The machine ID is URL-escaped as a query value.
            var url = cfg.CloudBaseUrl.TrimEnd('/') + "/api/device/account?machineId=" + Uri.EscapeDataString(cfg.MachineId);
            using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, url);
            // Each credential header is added only when that value is configured. When both are
            // set, both headers are sent.
            if (!string.IsNullOrWhiteSpace(cfg.DeviceToken))
            {
                request.Headers.Add("X-Device-Token", cfg.DeviceToken);
            }
            if (!string.IsNullOrWhiteSpace(cfg.FamilyKey))
            {
                request.Headers.Add("X-Family-Key", cfg.FamilyKey);
            }

            using var response = http.Send(request);
            // A non-success status fails with its numeric code, for example "HTTP 401", and the
            // body is not read.
            if (!response.IsSuccessStatusCode)
            {
                return PipeReply.Fail($"读取账户状态失败（HTTP {(int)response.StatusCode}）");
            }

            var json = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // A JSON body of null deserializes to null and is reported as invalid. Malformed JSON
            // throws, and the outer catch turns that into a connection failure reply.
            var account = JsonSerializer.Deserialize<AccountOverviewView>(json, Json);
            return account is null ? PipeReply.Fail("云端返回的账户数据格式无效。") : PipeReply.Success(account);
        }
        catch (Exception ex)
        {
            return PipeReply.Fail("连接云端获取账户信息失败：" + ex.Message);
        }
    }

    private PipeReply GetCloudAdminConfig(PipeRequest _)
    {
        var cfg = _store.Config;
        // Unlike the account overview, admin config needs the family key itself. A device token
        // alone is not enough.
        if (string.IsNullOrWhiteSpace(cfg.CloudBaseUrl) || string.IsNullOrWhiteSpace(cfg.FamilyKey))
        {
            return PipeReply.Fail("请先填写并保存云端服务地址和家庭密钥。");
        }

        try
        {
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            using var req = new System.Net.Http.HttpRequestMessage(
                System.Net.Http.HttpMethod.Get,
                cfg.CloudBaseUrl.TrimEnd('/') + "/api/admin/config");
            req.Headers.Add("X-Family-Key", cfg.FamilyKey);
            using var response = http.Send(req);
            if (!response.IsSuccessStatusCode)
            {
                return PipeReply.Fail($"云端读取失败（HTTP {(int)response.StatusCode}），请核对服务地址与家庭密钥。");
            }

            var json = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            var data = JsonSerializer.Deserialize<CloudAdminConfigView>(json, Json);
            return data is null
                ? PipeReply.Fail("云端返回的配置格式无效。")
                : PipeReply.Success(data);
        }
        catch (Exception ex)
        {
            return PipeReply.Fail("连接云端失败：" + ex.Message);
        }
    }

    private PipeReply SaveCloudAdminConfig(PipeRequest request)
    {
        var cfg = _store.Config;
        if (string.IsNullOrWhiteSpace(cfg.CloudBaseUrl) || string.IsNullOrWhiteSpace(cfg.FamilyKey))
        {
            return PipeReply.Fail("请先填写并保存云端服务地址和家庭密钥。");
        }

        // The payload is checked before any network activity, so a missing payload never reaches
        // the cloud.
        var payload = Deserialize<SaveCloudAdminConfigPayload>(request);
        if (payload is null)
        {
            return PipeReply.Fail("配置参数无效。");
        }

        try
        {
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            using var req = new System.Net.Http.HttpRequestMessage(
                System.Net.Http.HttpMethod.Post,
                cfg.CloudBaseUrl.TrimEnd('/') + "/api/admin/config");
            req.Headers.Add("X-Family-Key", cfg.FamilyKey);
            // The typed payload is serialized again with the camelCase web options. Fields the
            // payload type does not declare are therefore not forwarded.
            req.Content = new System.Net.Http.StringContent(
                JsonSerializer.Serialize(payload, Json),
                System.Text.Encoding.UTF8,
                "application/json");
            using var response = http.Send(req);
            if (!response.IsSuccessStatusCode)
            {
                return PipeReply.Fail($"云端保存失败（HTTP {(int)response.StatusCode}），请核对服务地址与家庭密钥。");
            }

            // Success is decided by the status code alone. The response body is not read.
            return PipeReply.Success(new { saved = true, message = "云端公众号与 AI 设置已保存并即时生效。" });
        }
        catch (Exception ex)
        {
            return PipeReply.Fail("连接云端失败：" + ex.Message);
        }
    }

    /// <summary>设置保存前必须验证当前守护人密码，阻止被核准软件借助管理 IPC 直接保存新密码。</summary>
    private bool PasswordOk(PipeRequest request)
        => !string.IsNullOrEmpty(request.Password) &&
           PasswordHasher.Verify(request.Password, _store.Config.GuardianPasswordHash);

    /// <summary>
    /// Runs the checks in order. If no password hash is set, it returns the setup message. An empty
    /// or wrong password then fails. Only after both pass does it call the wrapped handler with the
    /// same request.
    /// </summary>
    private PipeReply Guard(PipeRequest request, Func<PipeRequest, PipeReply> action)
    {
        if (!PasswordHasher.IsSet(_store.Config.GuardianPasswordHash))
            return PipeReply.Fail("尚未设置守护人密码，请先在控制台完成初始化");
        if (!PasswordOk(request))
            return PipeReply.Fail("守护人密码不正确");
        return action(request);
    }

    // ---------------------------------------------------------------
    // Operation handling
    // ---------------------------------------------------------------

    private PipeReply GetStatus()
    {
        // CloudReady needs a base URL plus either a family key or a device token, the same test
        // GetConfig uses.
        var cfg = _store.Config;
        var status = new StatusPayload(
            ProtectionEnabled: cfg.ProtectionEnabled,
            WatchdogEnabled: cfg.WatchdogEnabled,
            PasswordSet: PasswordHasher.IsSet(cfg.GuardianPasswordHash),
            CloudReady: !string.IsNullOrWhiteSpace(cfg.CloudBaseUrl) && (!string.IsNullOrWhiteSpace(cfg.FamilyKey) || !string.IsNullOrWhiteSpace(cfg.DeviceToken)),
            WhitelistCount: _store.Whitelist.Count,
            PendingCount: _approval.PendingCount(),
            BlockedToday: _store.BlockedToday(),
            ServiceVersion: Brand.Version);
        var events = _store.RecentEvents(10);
        // LatestEventId is the Id of the first of the 10 events returned, or empty when there are
        // none.
        return PipeReply.Success(new StatusData
        {
            Status = status,
            StrictProtection = _store.StrictProtection,
            Events = events,
            Requests = _approval.RecentRequestViews(10),
            LatestEventId = events.FirstOrDefault()?.Id ?? string.Empty
        });
    }

    private PipeReply GetConfig()
    {
        var cfg = _store.Config;
        // Secrets appear only as *Set flags. Push keys, tokens and the VirusTotal key are never
        // echoed back over the pipe.
        return PipeReply.Success(new ConfigView
        {
            MachineId = cfg.MachineId,
            MachineName = cfg.MachineName,
            CloudBaseUrl = cfg.CloudBaseUrl,
            FamilyKeySet = !string.IsNullOrWhiteSpace(cfg.FamilyKey),
            DeviceTokenSet = !string.IsNullOrWhiteSpace(cfg.DeviceToken),
            BoundFamilyName = cfg.BoundFamilyName,
            CloudAutomaticApprovalEnabled = cfg.CloudAutomaticApprovalEnabled,
            RemoteDeploymentStatus = ReadDeploymentStatus(),
            ProtectionEnabled = cfg.ProtectionEnabled,
            WatchdogEnabled = cfg.WatchdogEnabled,
            AutoAllowWhitelistedInstallers = cfg.AutoAllowWhitelistedInstallers,
            StrictLocalAppData = cfg.StrictLocalAppData,
            BlockRemovableDrives = cfg.BlockRemovableDrives,
            TempPermitMinutes = cfg.TempPermitMinutes,
            RequestExpiresHours = cfg.RequestExpiresHours,
            PasswordSet = PasswordHasher.IsSet(cfg.GuardianPasswordHash),
            CloudReady = !string.IsNullOrWhiteSpace(cfg.CloudBaseUrl) && (!string.IsNullOrWhiteSpace(cfg.FamilyKey) || !string.IsNullOrWhiteSpace(cfg.DeviceToken)),
            PushChannel = cfg.PushChannel,
            PushReady = cfg.DirectPushReady,
            ApproveAllInstalls = cfg.ApproveAllInstalls,
            VirusTotalSet = !string.IsNullOrWhiteSpace(cfg.VirusTotalApiKey)
        });
    }

    private string ReadDeploymentStatus()
    {
        try
        {
            // Only IO, access, invalid-operation and JSON errors are turned into "unavailable".
            // Any other exception propagates out of GetConfig.
            return _deployment.RemoteStatus();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or JsonException)
        {
            return "unavailable";
        }
    }

    private PipeReply SetConfig(PipeRequest request)
    {
        var payload = Deserialize<SetConfigPayload>(request);
        // A missing payload fails before any config is touched.
        if (payload is null) return PipeReply.Fail("参数错误");

        // 不允许在没有密码时启用防护（否则无人能关闭）。
        if (payload.ProtectionEnabled == true && !PasswordHasher.IsSet(_store.Config.GuardianPasswordHash))
            return PipeReply.Fail("请先设置守护人密码，再开启保护");

        // A partial update: each field changes only when the payload carries it, as non-null or
        // HasValue. An empty string still counts and clears the field. TempPermitMinutes is
        // accepted only from 1 to 1440, so 0 or 2000 silently keeps the old value.
        // RequestExpiresHours accepts 0 and up. MachineName is stored untrimmed, and PushChannel
        // is lowercased.
        _store.MutateConfig(c =>
        {
            if (payload.CloudBaseUrl != null) c.CloudBaseUrl = payload.CloudBaseUrl.Trim().TrimEnd('/');
            if (payload.FamilyKey != null) c.FamilyKey = payload.FamilyKey.Trim();
            if (payload.DeviceToken != null) c.DeviceToken = payload.DeviceToken.Trim();
            if (payload.BoundFamilyName != null) c.BoundFamilyName = payload.BoundFamilyName.Trim();
            if (payload.CloudAutomaticApprovalEnabled.HasValue)
                c.CloudAutomaticApprovalEnabled = payload.CloudAutomaticApprovalEnabled.Value;

            if (payload.ProtectionEnabled.HasValue) c.ProtectionEnabled = payload.ProtectionEnabled.Value;
            if (payload.WatchdogEnabled.HasValue) c.WatchdogEnabled = payload.WatchdogEnabled.Value;
            if (payload.AutoAllowWhitelistedInstallers.HasValue) c.AutoAllowWhitelistedInstallers = payload.AutoAllowWhitelistedInstallers.Value;
            if (payload.StrictLocalAppData.HasValue) c.StrictLocalAppData = payload.StrictLocalAppData.Value;
            if (payload.BlockRemovableDrives.HasValue) c.BlockRemovableDrives = payload.BlockRemovableDrives.Value;
            if (payload.TempPermitMinutes.HasValue && payload.TempPermitMinutes > 0 && payload.TempPermitMinutes <= 1440)
                c.TempPermitMinutes = payload.TempPermitMinutes.Value;
            if (payload.RequestExpiresHours.HasValue && payload.RequestExpiresHours >= 0)
                c.RequestExpiresHours = payload.RequestExpiresHours.Value;
            if (payload.MachineName != null) c.MachineName = payload.MachineName;

            if (payload.PushChannel != null) c.PushChannel = payload.PushChannel.Trim().ToLowerInvariant();
            if (payload.PushServerChanKey != null) c.PushServerChanKey = payload.PushServerChanKey.Trim();
            if (payload.PushPushPlusToken != null) c.PushPushPlusToken = payload.PushPushPlusToken.Trim();
            if (payload.VirusTotalApiKey != null) c.VirusTotalApiKey = payload.VirusTotalApiKey.Trim();
            if (payload.ApproveAllInstalls.HasValue) c.ApproveAllInstalls = payload.ApproveAllInstalls.Value;
        });

        // Rules are applied after the mutation so they see the new config. If some rules fail, the
        // reply is a failure but the saved config is not rolled back.
        var apply = _engine.Apply();
        // 开/关防护或策略开关后，尽快失效仍有效的临时放行，避免旧放行长时间残留。
        _approval.RevokeAutoPermits();
        _logger.LogInformation("守护人更新配置（保护：{Enabled}）", _store.Config.ProtectionEnabled);
        if (apply.Problems.Count > 0)
        {
            return PipeReply.Fail("配置已保存，但部分规则写入失败：" + string.Join("；", apply.Problems));
        }
        // Returns a freshly built config view that reflects the new config.
        return PipeReply.Success(GetConfigView());
    }

    private ConfigView GetConfigView()
    {
        var reply = GetConfig();
        // GetConfig always succeeds, so Data is present. Its raw JSON is deserialized back into a
        // typed ConfigView with the same options.
        return JsonSerializer.Deserialize<ConfigView>(reply.Data!.Value.GetRawText(), Json)!;
    }

    private PipeReply SetPassword(PipeRequest request)
    {
        var payload = Deserialize<SetPasswordPayload>(request);
        // Length counts characters: "12345" is rejected, "123456" is accepted, and a
        // whitespace-only value is always rejected.
        if (payload is null || string.IsNullOrWhiteSpace(payload.NewPassword) || payload.NewPassword.Length < 6)
            return PipeReply.Fail("新密码至少 6 位");
        // 再次设置时必须验证旧密码（首次设置除外）。
        if (PasswordHasher.IsSet(_store.Config.GuardianPasswordHash) && !PasswordOk(request))
            return PipeReply.Fail("当前守护人密码不正确");
        // Only the hash is stored. On first setup no current password is needed, because the check
        // above applies only once a hash exists.
        _store.MutateConfig(c => c.GuardianPasswordHash = PasswordHasher.Hash(payload.NewPassword));
        _logger.LogInformation("守护人密码已更新");
        return PipeReply.Success(new { ok = true });
    }

    private PipeReply VerifyPassword(PipeRequest request)
    {
        // Always a success reply carrying a bool, so a wrong password comes back as ok=false, not
        // as an error.
        var ok = PasswordOk(request);
        return PipeReply.Success(new VerifyPasswordResult(ok));
    }

    private PipeReply SaveWhitelistEntry(PipeRequest request)
    {
        var payload = Deserialize<SaveWhitelistEntryPayload>(request);
        // An entry without a name is rejected before any change.
        if (payload?.Entry is null || string.IsNullOrWhiteSpace(payload.Entry.Name))
            return PipeReply.Fail("白名单条目缺少名称");

        // Works as an upsert by Id: every entry with the same Id is removed, then the new one is
        // appended at the end of the list.
        _store.Whitelist.RemoveAll(w => w.Id == payload.Entry.Id);
        _store.Whitelist.Add(payload.Entry);
        // The list is saved before rules are rebuilt, and automatic permits are revoked after
        // rules are reapplied, as SetConfig does.
        _store.SaveWhitelist();
        _engine.Apply();
        _approval.RevokeAutoPermits();
        return PipeReply.Success(_store.Whitelist);
    }

    private PipeReply RemoveWhitelist(PipeRequest request)
    {
        var payload = Deserialize<RemoveWhitelistPayload>(request);
        if (payload is null) return PipeReply.Fail("参数错误");
        // Removing an Id that is not present changes nothing, but the list is still saved, rules
        // are reapplied and success is returned.
        _store.Whitelist.RemoveAll(w => w.Id == payload.EntryId);
        _store.SaveWhitelist();
        _engine.Apply();
        _approval.RevokeAutoPermits();
        return PipeReply.Success(_store.Whitelist);
    }

    private PipeReply CreateRequest(PipeRequest request)
    {
        // While strict protection is enforced, requests from the interface are refused. Strict
        // accounts submit packages through SubmitStrictRequest instead.
        if (_store.StrictEnforced)
            return PipeReply.Fail("严格保护已开启，请通过安装包上传提交申请");

        var payload = Deserialize<CreateRequestPayload>(request);
        if (payload is null || string.IsNullOrWhiteSpace(payload.FilePath))
            return PipeReply.Fail("参数错误");
        var req = _approval.CreateRequestFromUi(payload.FilePath, payload.SoftwareName, payload.PublisherHint);
        // A null result from the approval manager becomes the "file missing or no request needed"
        // failure.
        return req is null
            ? PipeReply.Fail("该文件不存在或无需申请")
            : PipeReply.Success(InstallRequestView.From(req));
    }

    private PipeReply GetRequest(PipeRequest request)
    {
        var payload = Deserialize<RequestIdPayload>(request);
        // A missing payload and an unknown id both end in the same "request not found" reply.
        var req = payload is null ? null : _approval.RequestView(payload.RequestId);
        return req is null ? PipeReply.Fail("申请不存在") : PipeReply.Success(req);
    }

    private PipeReply CancelRequest(PipeRequest request)
    {
        var payload = Deserialize<CancelRequestPayload>(request);
        if (payload is null) return PipeReply.Fail("参数错误");
        // The result of Cancel is not checked, so any request with a payload gets ok=true.
        _approval.Cancel(payload.RequestId);
        return PipeReply.Success(new { ok = true });
    }

    private PipeReply DecideRequest(PipeRequest request)
    {
        var payload = Deserialize<DecideRequestPayload>(request);
        if (payload is null || string.IsNullOrWhiteSpace(payload.RequestId))
            return PipeReply.Fail("参数错误");

        // The request view is read only to inspect its flags. An unknown id gives null here, and
        // ApplyDecision then reports the error.
        var pending = _approval.RequestView(payload.RequestId);
        // Approving a remote-deployment request is refused here and must go through a code.
        // Rejecting it is still allowed.
        if (payload.Approved && pending?.RemoteDeployment == true)
        {
            return PipeReply.Fail("这条后台安装申请只能由老人输入家属提供的开通码。");
        }
        var note = payload.Note ?? "守护人在本机操作";
        // Run-only approvals take the strict policy lock; both paths report ApplyDecision's error.
        if (payload.Approved && pending?.RunOnly == true)
        {
            lock (_store.StrictPolicyLock)
            {
                var decisionError = _approval.ApplyDecision(payload.RequestId, approved: true, note: note, pendingOnly: false);
                return decisionError is null ? PipeReply.Success(new { ok = true }) : PipeReply.Fail(decisionError);
            }
        }

        // Every other decision runs without the strict lock. pendingOnly is false on both paths.
        var error = _approval.ApplyDecision(payload.RequestId, payload.Approved, note, false);
        return error is null ? PipeReply.Success(new { ok = true }) : PipeReply.Fail(error);
    }

    private PipeReply ApproveByCode(PipeRequest request)
    {
        var payload = Deserialize<ApproveByCodePayload>(request);
        if (payload is null || string.IsNullOrWhiteSpace(payload.RequestId) || string.IsNullOrWhiteSpace(payload.Code))
            return PipeReply.Fail("请输入 6 位开通码");

        // The code is trimmed and the SID passed is null, unlike the strict redemption path, which
        // passes the caller's SID.
        var (view, error) = _approval.ApproveByCode(payload.RequestId, payload.Code.Trim(), null);
        return view is null ? PipeReply.Fail(error) : PipeReply.Success(view);
    }

    /// <summary>老人账户上传的安装包（/strict-request）。暂存失败的异常交给本地 API 映射为 413 或 507。</summary>
    internal PipeReply SubmitStrictRequest(Stream body, string fileName, string sid, long contentLength, string? downloadHost, string? sourcePath)
    {
        var protection = _store.StrictProtection;
        // Only the account whose SID matches the enforced strict user may submit.
        if (protection.Mode != "enforced" || protection.UserSid != sid)
            return PipeReply.Fail("请切换到受严格保护的老人账户后再提交安装包。");
        // Exceptions from staging are not caught here and propagate to the caller.
        var request = _approval.CreateStrictRequest(body, fileName, sid, contentLength, downloadHost, sourcePath);
        return PipeReply.Success(InstallRequestView.From(request));
    }

    internal PipeReply SubmitRunRequest(RunRequestPayload payload, string sid)
    {
        // EventId must be a GUID written as 32 hex digits without hyphens. The hyphenated form is
        // rejected.
        if (!Guid.TryParseExact(payload.EventId, "N", out _))
        {
            return PipeReply.Fail("程序拦截记录无效。");
        }

        try
        {
            // The root directory and the events, requests and temporary requests files must all
            // pass the trust checks before a run request is created. Any of the listed exception
            // types becomes a failure reply.
            PellaNia.Service.StrictPolicy.StrictDirectory.RequireTrusted(_store.RootPath);
            PellaNia.Service.StrictPolicy.StrictDirectory.RequireTrustedFile(Path.Combine(_store.RootPath, "events.json"));
            PellaNia.Service.StrictPolicy.StrictDirectory.RequireTrustedFile(Path.Combine(_store.RootPath, "requests.json"));
            PellaNia.Service.StrictPolicy.StrictDirectory.RequireTrustedFile(Path.Combine(_store.RootPath, "requests.json.tmp"));
            return PipeReply.Success(InstallRequestView.From(_approval.CreateRunRequest(payload.EventId, sid)));
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or InvalidOperationException or UnauthorizedAccessException)
        {
            return PipeReply.Fail("无法提交运行申请：" + ex.Message);
        }
    }

    /// <summary>
    /// 在严格保护的老人账户中兑换开通码：仅运行申请直接批准；安装申请批准后，
    /// 交由原用户安装队列或受控后台部署处理，否则准备一次性的原包启动许可。
    /// </summary>
    internal PipeReply RedeemStrictCode(ApproveByCodePayload payload, string sid)
    {
        var protection = _store.StrictProtection;
        // Same SID gate as SubmitStrictRequest, so codes can be redeemed only from the enforced
        // account.
        if (protection.Mode != "enforced" || protection.UserSid != sid)
        {
            return PipeReply.Fail("请切换到受严格保护的老人账户后再输入开通码。");
        }

        InstallRequest? pending;
        // The lookup holds RequestsLock only briefly. The returned object is used afterwards
        // without that lock.
        lock (_store.RequestsLock) pending = _store.FindRequest(payload.RequestId);
        // The request must belong to this SID and be either a guardian-install or a run-only
        // request. Otherwise the reply says no request was found.
        if (pending is null || pending.UserSid != sid ||
            (!pending.RequiresGuardianInstall && !pending.RunOnly))
        {
            return PipeReply.Fail("找不到当前账户的严格保护申请。");
        }
        // Needs exactly six ASCII digits with no trimming: "12345", " 123456" and full-width
        // digits are all rejected.
        if (payload.Code is not { Length: 6 } || !payload.Code.All(char.IsAsciiDigit))
        {
            return PipeReply.Fail("请输入完整的 6 位开通码。");
        }

        // A run-only approval happens entirely under StrictPolicyLock and returns no launch
        // permit, with the handoff flag false.
        if (pending.RunOnly)
        {
            lock (_store.StrictPolicyLock)
            {
                var (approved, approvalError) = _approval.ApproveByCode(pending.Id, payload.Code, sid);
                return approved is null
                    ? PipeReply.Fail(approvalError)
                    : PipeReply.Success(new StrictCodeLaunchData(approved, null, false));
            }
        }

        // An install approval is done before the strict lock is taken. A failed code stops here,
        // before any install handoff.
        var (view, error) = _approval.ApproveByCode(pending.Id, payload.Code, sid);
        if (view is null) return PipeReply.Fail(error);
        try
        {
            lock (_store.StrictPolicyLock)
            {
                // Handoff order: queue as the original user, else controlled deployment, else fail
                // a remote-deployment request, else prepare a one-time launch permit. The first
                // two return true as the third StrictCodeLaunchData value.
                if (pending.InstallAsOriginalUser)
                {
                    _userInstall.Queue(pending, sid);
                    return PipeReply.Success(new StrictCodeLaunchData(view, null, true));
                }
                if (_deployment.TryQueue(pending, sid))
                {
                    return PipeReply.Success(new StrictCodeLaunchData(view, null, true));
                }
                if (pending.RemoteDeployment)
                {
                    // 这是撤销竞态下的一条已批准后台请求；永远不要回退成
                    // 交给老人手动启动原投送包安装的路径。
                    _approval.FailDirectInstall(pending);
                    return PipeReply.Fail("后台安装授权已撤销或暂不可用，请联系家属。");
                }

                // Only this last path carries a prepared launch permit from the strict code
                // installer.
                return PipeReply.Success(new StrictCodeLaunchData(
                    view,
                    _codeInstall.Prepare(pending, sid),
                    false));
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException
                                    or UnauthorizedAccessException
                                    or System.Runtime.InteropServices.COMException)
        {
            // The code is already approved at this point, so the request is marked as a failed
            // direct install before the failure reply. Exception types not listed propagate.
            _approval.FailDirectInstall(pending);
            _logger.LogWarning(ex, "无法为已批准的原包准备启动许可");
            return PipeReply.Fail("无法启动获批原包：" + ex.Message);
        }
    }

    internal PipeReply CompleteStrictCode(RequestIdPayload payload, string sid)
    {
        // Completion runs under StrictPolicyLock and always replies with an empty success once
        // Complete returns.
        lock (_store.StrictPolicyLock)
        {
            _codeInstall.Complete(payload.RequestId, sid);
        }
        return PipeReply.Success(new { });
    }

    internal void SweepStrictCode(bool all = false)
    {
        // With all=true, interrupted user installs are recovered and journal orphans are cleaned
        // first, outside the lock and outside the try, so their exceptions propagate.
        if (all)
        {
            _userInstall.RecoverInterrupted();
            PellaNia.Service.StrictInstall.InstallWriteJournal.CleanupOrphans();
        }
        try
        {
            lock (_store.StrictPolicyLock)
            {
                // Sweep exceptions are logged as warnings and swallowed, so a failed sweep does
                // not throw to the caller.
                _codeInstall.Sweep(all);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "清理过期的原包启动许可失败");
        }
    }

    private PipeReply ResetPolicy(PipeRequest request)
    {
        var payload = Deserialize<ResetPolicyPayload>(request);
        // Protection ends enabled only when the payload's Enable is exactly true. With no payload,
        // it ends disabled before the engine reset.
        _store.MutateConfig(c => c.ProtectionEnabled = payload?.Enable == true);
        _engine.Reset();
        _logger.LogWarning("守护人重置了防护策略");
        return PipeReply.Success(new { ok = true });
    }

    private PipeReply ReloadPolicy(PipeRequest request)
    {
        lock (_store.StrictPolicyLock)
        {
            // Refreshes the cached strict status under the lock before the rules are rebuilt. The
            // reply carries the written, removed and kept counts from Apply.
            _store.StrictProtection = new PellaNia.Service.StrictPolicy.StrictPolicyController(_store.RootPath).GetStatus();
        }
        var apply = _engine.Apply();
        return PipeReply.Success(new { apply.Written, apply.Removed, apply.Kept });
    }

    /// <summary>
    /// “测试微信推送”。
    /// keyless 免输码模式下，公众号移动端的绑定已经是发送鉴权；不能再尝试直连 Server酱/PushPlus。
    /// 测试必须经过云端并看到微信公众号收到消息，任何其他页面或本地行为都不能冒充成功。
    /// </summary>
    private PipeReply TestPush(PipeRequest request)
    {
        var cfg = _store.Config;
        // In cloud automatic mode the test goes only through the cloud and never falls back to
        // direct push channels.
        if (cfg.CloudAutomaticApprovalEnabled)
        {
            if (!cfg.CloudAutomaticReady)
                return PipeReply.Fail("请先保存有效的云端地址、家庭密钥和云端免输码设置。");
            // Redirects are not followed, so a redirecting cloud endpoint fails instead of being
            // trusted.
            using var handler = new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false };
            using var http = new System.Net.Http.HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
            var cloud = new PellaNia.Core.Cloud.CloudApiClient(http)
            {
                BaseUrl = cfg.CloudBaseUrl,
                FamilyKey = cfg.FamilyKey
            };
            var capabilities = cloud.CapabilitiesAsync().GetAwaiter().GetResult();
            // The cloud must answer, report automatic approval version exactly 2, and have
            // notifications configured. Otherwise nothing is sent.
            if (capabilities is null ||
                capabilities.AutomaticApprovalVersion != 2 ||
                !capabilities.NotificationsConfigured)
            {
                return PipeReply.Fail("云端连接、鉴权或免输码能力检查未通过。请家属核对云端版本与微信配置。");
            }
            // Sends a report of kind "cloud-test" stamped with local time. Success depends on the
            // cloud accepting it.
            var sent = cloud.ReportAsync(new PellaNia.Core.Cloud.CloudReport
            {
                MachineId = cfg.MachineId,
                MachineName = cfg.MachineName,
                Kind = "cloud-test",
                Title = "云端微信通知测试",
                Detail = "这条消息只测试通知，不批准或安装任何软件。",
                Time = DateTime.Now
            }).GetAwaiter().GetResult();
            return sent
                ? PipeReply.Success(new { ok = true, message = "云端已受理测试通知，请在普通微信确认收件。此测试不会安装软件。" })
                : PipeReply.Fail("云端未能受理测试通知，请家属检查微信通道。");
        }

        // Direct mode needs a channel other than "none", compared case-insensitively.
        if (cfg.PushChannel.Equals("none", StringComparison.OrdinalIgnoreCase))
            return PipeReply.Fail("请先选择推送通道并保存，再测试");
        // Sends through the configured channel with the stored key or token, blocking until the
        // push returns its success flag and message.
        var (ok, message) = PellaNia.Core.Cloud.DirectPusher.SendAsync(
            cfg.PushChannel, cfg.PushServerChanKey, cfg.PushPushPlusToken,
            "【电脑守护】测试消息",
            $"这是来自 **{cfg.MachineName}** 的推送测试。\n\n收到这条消息，说明微信通知配置成功 ✅\n\n以后这台电脑想安装白名单以外的软件时，您会收到类似消息（含 6 位开通码）。").GetAwaiter().GetResult();
        return ok
            ? PipeReply.Success(new { ok = true, message = "已发送，请查看微信" })
            : PipeReply.Fail("推送失败：" + message);
    }

    private static T? Deserialize<T>(PipeRequest request) where T : class
    {
        // A missing payload and a JSON null both give null. Type mismatches throw JsonException,
        // which no handler in this class catches around these calls.
        return request.Payload is null ? null : JsonSerializer.Deserialize<T>(request.Payload.Value, Json);
    }
}

/*
 * Turns blocked launches and submitted installers into install or run requests, and then settles
 * each request by a six-digit code, a guardian decision, a cloud decision or expiry. Changes to
 * the shared request list in the StateStore are made while holding _store.RequestsLock and are
 * followed by SaveRequests; many of them also call _engine.Apply. Each newly created request that
 * has a code gets that code pushed in the background, and a background VirusTotal lookup runs when
 * an API key is set; that lookup can raise the verdict to Reject. Requests can be legacy,
 * run-only, install-as-original-user, remote, direct or cloud-automatic, and ApproveByCode and
 * ApplyCloudDecision apply separate checks to each kind. Installers submitted under strict
 * protection are written to a staging folder and hashed while streaming, before their request is
 * built.
 */
using PellaNia.Core.Analysis;
using PellaNia.Core.Approval;
using PellaNia.Core.Cloud;
using PellaNia.Core.Models;
using PellaNia.Core.Protocol;
using PellaNia.Core.Security;
using PellaNia.Core.Watchdog;
using PellaNia.Service.StrictInstall;
using PellaNia.Service.StrictPolicy;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Principal;

namespace PellaNia.Service.Runtime;

public sealed class ApprovalManager
{
    /// <summary>
    /// Free space kept on the staging drive beyond the declared upload size. For example, a 50 MiB
    /// upload needs at least 178 MiB free.
    /// </summary>
    private const long StrictStagingReserve = 128L * 1024 * 1024;
    /// <summary>
    /// Holds the requests, config, whitelist, events and protection state; RequestsLock guards the
    /// request list and the _recentHandles dictionary.
    /// </summary>
    private readonly StateStore _store;
    /// <summary>
    /// Apply is called after local approvals, rejections, cancellations and sweeps, so the enforced
    /// policy matches the saved requests.
    /// </summary>
    private readonly SrpEngine _engine;
    private readonly CloudSyncService _cloud;
    private readonly ILogger<ApprovalManager> _logger;
    // 最近处理过的文件 10 秒内只处理一次：一次安装会被进程创建通知重复触发多次
    private readonly Dictionary<string, DateTime> _recentHandles = new(StringComparer.OrdinalIgnoreCase);

    public ApprovalManager(StateStore store, SrpEngine engine, CloudSyncService cloud, ILogger<ApprovalManager> logger)
    {
        _store = store;
        _engine = engine;
        _cloud = cloud;
        _logger = logger;
    }

    /// <summary>处理一次“程序被拦住了”：生成一条安装申请（同一文件 10 秒内去重）。
    /// source = Toast / API / Script。返回的事件 RequestId 指向对应的申请单。</summary>
    public BlockedEvent? HandleBlockedAttempt(string filePath, string source)
    {
        // Under strict enforcement, or when the file no longer exists, no request is made and the
        // caller gets null.
        if (_store.StrictEnforced || !File.Exists(filePath)) return null;
        // The dedupe check and its timestamp update happen under one lock. The timestamp is
        // written before hashing, so a repeat notification that arrives while the file is still
        // being hashed is dropped too.
        lock (_store.RequestsLock)
        {
            if (_recentHandles.TryGetValue(filePath, out var at) &&
                DateTime.Now - at < TimeSpan.FromSeconds(10))
                return null;
            _recentHandles[filePath] = DateTime.Now;
            // Pruning starts only after the map holds more than 100 entries, and it removes
            // entries older than 10 minutes. ToList copies the matches first, because removing
            // keys while enumerating the dictionary would throw.
            if (_recentHandles.Count > 100)
                foreach (var kv in _recentHandles.Where(kv => DateTime.Now - kv.Value > TimeSpan.FromMinutes(10)).ToList())
                    _recentHandles.Remove(kv.Key);
        }

        // Hashing and analysis run outside the lock, so a large file does not block other request
        // operations. The same stream supplies both the hash and the size.
        using var fs = File.OpenRead(filePath);
        var identity = FileIdentityReader.Read(filePath);
        // Hashes are kept as lowercase hex, the form passed to FindActivePermitByHash and
        // FindPendingByHash below.
        var sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fs)).ToLowerInvariant();
        var size = fs.Length;
        // When the file has no product name, a heuristic guess from its identity is used as the
        // software name.
        var name = string.IsNullOrWhiteSpace(identity.ProductName) ? InstallerHeuristics.GuessSoftwareName(identity) : identity.ProductName;
        var match = InstallerHeuristics.MatchWhitelist(identity, _store.Whitelist);
        // A blocked launch has no download host, so null is passed for it.
        var report = SoftwareAnalyzer.Analyze(filePath, identity, match, null);

        lock (_store.RequestsLock)
        {
            var config = _store.Config;
            var highRisk = HighRiskPathDetector.IsHighRisk(identity.FilePath);
            if (_store.FindActivePermitByHash(sha256) != null) return null; // 许可证有效期内再次触发：不生成新申请

            // 自动放行：白名单命中 + 启用自动放行 + 未强制全部审批；高风险路径须签名有效且签名者与白名单一致
            bool autoAllow = !config.ApproveAllInstalls &&
                             match.Entry is not null && match.Entry.InstallerAllowed(config) &&
                             (highRisk
                                 ? report.Signature == SignatureStatus.Valid && report.SignerMatchesWhitelist.GetValueOrDefault()
                                 : InstallerHeuristics.IsAutoAllowEligible(match, identity));
            // Auto-allow builds a request, approves it at once for TempPermitMinutes, saves it,
            // re-applies the policy so the program can run, then records an AutoAllowed event and
            // queues a cloud report. No approval code is created on this path.
            if (autoAllow && match.Entry is { } autoAllowEntry)
            {
                var request = CreateRequestCore(identity, sha256, size, name, match);
                request.Report = report;
                // The note contains the phrase that RevokeAutoPermits later searches for to find
                // and withdraw these permits.
                ApprovalFlow.Approve(request, DateTime.Now, config.TempPermitMinutes, "白名单自动放行（官方签名验证通过）");
                _store.SaveRequests();
                _engine.Apply();
                var autoEvent = new BlockedEvent
                {
                    FilePath = filePath, ProcessName = identity.FileName, Source = source,
                    Action = BlockAction.AutoAllowed, SoftwareName = name, WhitelistEntryName = autoAllowEntry.Name, RequestId = request.Id
                };
                _store.AddEvent(autoEvent);
                _logger.LogInformation("白名单自动放行（官方签名）：{File} → {Software}", filePath, name);
                _cloud.QueueReport(new CloudReport
                {
                    MachineId = config.MachineId, MachineName = config.MachineName, RequestId = request.Id,
                    Kind = "auto-allowed", Title = $"白名单软件安装放行：{name}",
                    Detail = $"文件：{identity.FileName}（{autoAllowEntry.Name}，官方签名验证通过）"
                });
                return autoEvent;
            }

            // 同一文件有待审批申请：不重复建申请，直接复用
            var existing = _store.FindPendingByHash(sha256);
            // Only a new request gets a code, a push and a VirusTotal lookup. A pending request
            // found by hash keeps its existing code and is not pushed again.
            if (existing == null)
            {
                existing = CreateRequestCore(identity, sha256, size, name, match);
                // GenerateCode runs while the lock is held, so its uniqueness check sees a stable
                // request list.
                existing.ApprovalCode = GenerateCode();
                existing.Report = report;
                _store.SaveRequests();
                // The push task is not awaited. Its result handling takes the lock again inside
                // PushCodeDirectAsync, and its exceptions are not observed here.
                _ = PushCodeDirectAsync(existing);
                if (!string.IsNullOrWhiteSpace(config.VirusTotalApiKey))
                    _ = QueryVirusTotalAsync(existing, config.VirusTotalApiKey);
            }

            // An AwaitingApproval event is logged even when an existing pending request was
            // reused, so each blocked attempt appears in the event list.
            var blocked = new BlockedEvent
            {
                FilePath = filePath, ProcessName = identity.FileName, Source = source,
                Action = BlockAction.AwaitingApproval, SoftwareName = name, WhitelistEntryName = match.Entry?.Name,
                RequestId = existing.Id
            };
            _store.AddEvent(blocked);
            _logger.LogInformation("已拦截并生成申请：{File} → {Software}（{Source}，结论 {Level}）", filePath, name, source, report.Conclusion);
            return blocked;
        }
    }

    /// <summary>
    /// Builds a request from the file identity and inserts it at index 0, which keeps the list
    /// newest-first for RecentRequestViews. The caller must hold RequestsLock and call
    /// SaveRequests.
    /// </summary>
    private InstallRequest CreateRequestCore(InstallerIdentity identity, string sha256, long size, string softwareName, InstallerHeuristics.WhitelistMatchResult match)
    {
        var request = new InstallRequest
        {
            SoftwareName = softwareName,
            FilePath = identity.FilePath,
            Sha256 = sha256,
            FileSize = size,
            PublisherHint = identity.CompanyName,
            WhitelistMatch = match.Entry is not null
        };
        _store.Requests.Insert(0, request);
        return request;
    }

    /// <summary>
    /// Draws 100000–999999 from a cryptographic RNG; the upper bound of GetInt32 is exclusive. It
    /// draws again while any pending request, or any direct or original-user request with an active
    /// permit, already holds the same code, so two usable codes never match. The caller must hold
    /// RequestsLock.
    /// </summary>
    private string GenerateCode()
    {
        string code;
        do { code = RandomNumberGenerator.GetInt32(100_000, 1_000_000).ToString(); }
        while (_store.Requests.Any(r => ((r.Status == RequestStatus.Pending ||
                                          ((r.DirectDeployment || r.InstallAsOriginalUser) && r.IsPermitActive)) &&
                                         r.ApprovalCode == code)));
        return code;
    }

    /// <summary>调用注册的“直推服务”把审批码立刻推到家人微信（几秒内）。</summary>
    private async Task PushCodeDirectAsync(InstallRequest request)
    {
        // A push channel of "none", in any letter case, turns pushing off entirely; a direct
        // request then never reaches DirectCodeDelivered.
        var config = _store.Config;
        if (config.PushChannel.Equals("none", StringComparison.OrdinalIgnoreCase)) return;
        // Size shown in MiB with one decimal. For example, 52428800 bytes becomes 50.0.
        var mb = request.FileSize / 1024.0 / 1024.0;
        var report = request.Report?.Summary ?? "（无分析数据）";
        // The extra block is chosen in this order: direct deployment, then original-user install,
        // then run-only; otherwise nothing is added. A request with more than one flag set gets
        // the first matching block.
        var actionCode = request.DirectDeployment
            ? $"""

               **签名发布者：** {request.Report?.Signer ?? "未知"}
               **SHA-256：** `{request.Sha256}`
               **申请编号：** `{request.Id}`
               **开通码有效至：** {request.DirectCodeExpiresAt:yyyy-MM-dd HH:mm}

               仅在核对来源和发布者、确定同意后台安装后，再将开通码告诉老人。
               """
            : request.InstallAsOriginalUser
            ? $"""

               **签名发布者：** {request.Report?.Signer ?? "未知或无签名"}
               **SHA-256：** `{request.Sha256}`
               **安装方式：** 老人原有普通用户身份、原安装向导；安装范围由原安装器决定。此代码不提供 Windows 管理员权限。
               **开通码有效至：** {request.UserInstallCodeExpiresUtc?.ToLocalTime():yyyy-MM-dd HH:mm}

               """
            : request.RunOnly
            ? $"""

               **程序路径：** `{request.FilePath}`
               **SHA-256：** `{request.Sha256}`

               """
            : "";
        var who = request.RunOnly ? "申请运行的程序" : "安装包";
        var outcome = request.RunOnly ? "同意这个程序运行后才告诉老人" : "确认要装才告诉老人";
        var body = $"""
            **来自电脑：** {config.MachineName}
            **软件：** {request.SoftwareName}
            **{who}：** {request.OriginalFileName ?? Path.GetFileName(request.FilePath)}（{mb:F1} MB）
            {actionCode}

            **{request.Report?.ConclusionText ?? "⚠️ 谨慎判断"}**

            {report}

            **开通码：{request.ApprovalCode}**（{outcome}）
            不确定就拒绝：家人控制台 → 申请审批 → ✘ 拒绝
            """;
        // The title marker follows the report's conclusion: Approve and Reject get their own
        // markers, and everything else, including a missing report, shows the needs-judgement
        // marker.
        var (pushSucceeded, pushError) = await DirectPusher.SendAsync(config.PushChannel, config.PushServerChanKey, config.PushPushPlusToken,
            $"【电脑守护】{(request.Report?.Conclusion == ConclusionLevel.Approve ? "✅建议放行" : request.Report?.Conclusion == ConclusionLevel.Reject ? "🔴建议拒绝" : "⚠️需判断")}：{request.SoftwareName}", body);
        // Only direct deployments track delivery: ApproveByCode refuses a direct request until
        // DirectCodeDelivered is true.
        if (request.DirectDeployment)
        {
            lock (_store.RequestsLock)
            {
                // State is checked again after the await, because the request may have been
                // decided, cancelled or expired while the push was in flight.
                if (request.Status == RequestStatus.Pending &&
                    request.DirectCodeExpiresAt is { } expiresAt && expiresAt > DateTime.Now)
                {
                    request.DirectCodeDelivered = pushSucceeded;
                    if (!pushSucceeded)
                    {
                        // A failed push cancels the request and clears its code, so the code can
                        // never be accepted.
                        ApprovalFlow.Cancel(request, DateTime.Now);
                        request.ApprovalCode = null;
                        request.GuardianNote = "微信直推未被受理，请联系家属检查推送设置后重新提交。";
                    }
                    // If saving fails, DirectCodeDelivered is reset so that ApproveByCode keeps
                    // refusing the code.
                    try { _store.SaveRequests(); }
                    catch (Exception saveEx) when (saveEx is IOException or UnauthorizedAccessException)
                    {
                        request.DirectCodeDelivered = false;
                        _logger.LogWarning(saveEx, "保存微信直推结果失败");
                    }
                }
            }
        }
        if (pushSucceeded)
            _logger.LogInformation("推送服务已受理：{Software}", request.SoftwareName);
        else
            _logger.LogWarning("直推失败：{Error}", pushError);
    }

    /// <summary>后台查 VirusTotal 情报，拿到后覆盖报告（SHA-256 已知恶意时升级为建议拒绝并补推一次）。</summary>
    private async Task QueryVirusTotalAsync(InstallRequest request, string apiKey)
    {
        // Every failure in the lookup, including network errors, is only logged at debug level and
        // leaves the report as it was.
        try
        {
            var result = await VirusTotalClient.QueryAsync(apiKey, request.Sha256);
            if (result is null) return;
            lock (_store.RequestsLock)
            {
                // The request is looked up again by id under the lock and skipped if it is gone,
                // has no report or has already reached a final state.
                var current = _store.FindRequest(request.Id);
                if (current?.Report is null || current.IsTerminal) return;
                current.Report.VirusTotal = result;
                SoftwareAnalyzer.RecomputeWithVirusTotal(current.Report);
                _store.SaveRequests();
                _logger.LogInformation("VT 情报更新：{Software} → {Summary}", current.SoftwareName, result.SummaryText);
                // The extra alert is sent whenever the recomputed conclusion is Reject, and its
                // task is not awaited.
                if (current.Report.Conclusion == ConclusionLevel.Reject)
                {
                    _ = DirectPusher.SendAsync(_store.Config.PushChannel, _store.Config.PushServerChanKey, _store.Config.PushPushPlusToken,
                        $"🔴【电脑守护】补充警报：{current.SoftwareName}",
                        $"刚收到的威胁情报显示该软件有问题：\n\n{result.SummaryText}\n\n**建议拒绝**（在家人控制台 → 申请审批 → ✘ 拒绝）。\n已批准过的话请让老人暂停安装。");
                }
            }
        }
        catch (Exception e)
        {
            _logger.LogDebug(e, "VirusTotal 查询异常");
        }
    }

    /// <summary>老人输入开通码。成功返回申请视图；失败返回 null（含理由）。</summary>
    public (InstallRequestView? View, string Message) ApproveByCode(string requestId, string code, string? strictSid = null)
    {
        // The checks run in a fixed order: first the rules for each kind of request, then the
        // shared existence and status check, then expiry, then the code comparison.
        lock (_store.RequestsLock)
        {
            var r = _store.FindRequest(requestId);
            // Cloud-automatic requests are never approved by code.
            if (r is not null && r.ApprovalMode == RequestApprovalMode.CloudAutomatic)
                return (null, "此申请由家属在云端处理，无需输入开通码。");
            // An original-user request needs the caller's SID to equal the request's SID, strict
            // protection to be on, and the protected account to be that same SID.
            if (r is not null && r.InstallAsOriginalUser && (strictSid != r.UserSid ||
                !_store.StrictEnforced || _store.StrictProtection.UserSid != strictSid))
                return (null, "请在受保护的老人账户输入开通码。");
            // A run-only request has the same account rule, and also rejects a null SID outright.
            if (r is not null && r.RunOnly)
            {
                if (strictSid is null || r.UserSid != strictSid || !_store.StrictEnforced || _store.StrictProtection.UserSid != strictSid)
                    return (null, "请在受保护的老人账户输入开通码。");
            }
            // A direct request needs the right account, a Pending status and a confirmed push
            // before its code is checked.
            if (r is not null && r.DirectDeployment)
            {
                if (strictSid is null || r.UserSid != strictSid)
                    return (null, "请在受保护的老人账户输入开通码。");
                if (r.Status != RequestStatus.Pending)
                    return (null, "这份申请已处理，请勿重复输入开通码。");
                if (!r.DirectCodeDelivered)
                    return (null, "审批消息尚未发出，请稍候或联系家属检查微信推送。");
            }
            // A remote request that is not direct only takes its code after ApplyCloudDecision has
            // approved it and stored the code that came from the cloud.
            if (r is not null && r.RemoteDeployment && !r.DirectDeployment &&
                (r.UserSid != strictSid || !r.RemoteDeploymentApproved || r.Status != RequestStatus.Approved))
                return (null, r.Status == RequestStatus.Pending
                    ? "请等待家属在手机上审核这份申请。"
                    : "这份申请未获远程批准或已结束。");
            // Approved and Installed are accepted here, so typing the code again for a legacy
            // request that is already approved just returns its view.
            if (r is null || r.ApprovalCode is null || r.Status is not (RequestStatus.Pending or RequestStatus.Approved or RequestStatus.Installed))
                return (null, "申请已结束，请重新申请");
            var now = DateTime.Now;
            var config = _store.Config;
            // The original-user code window is compared in UTC, matching
            // UserInstallCodeExpiresUtc.
            if (r.InstallAsOriginalUser && r.UserInstallCodeExpiresUtc <= DateTime.UtcNow)
                return (null, "开通码已过期，请重新申请。");
            if (r.DirectDeployment)
            {
                // An expired direct code cancels the request if it is still pending and clears the
                // code.
                if (r.DirectCodeExpiresAt is { } expiresAt && expiresAt <= now)
                {
                    if (r.Status == RequestStatus.Pending) { ApprovalFlow.Cancel(r, now); r.ApprovalCode = null; _store.SaveRequests(); }
                    return (null, "开通码已过期，请重新申请。");
                }
            }
            else if (r.Status == RequestStatus.Pending && config.RequestExpiresHours > 0 && now - r.CreatedAt > TimeSpan.FromHours(config.RequestExpiresHours))
            {
                // Pending requests that are not direct expire after RequestExpiresHours. For
                // example, with 24 hours a request made 25 hours ago is expired and saved; a value
                // of 0 turns this off.
                ApprovalFlow.ExpirePending(new[] { r }, now, config.RequestExpiresHours);
                _store.SaveRequests();
                return (null, "申请已过期，请重新申请");
            }
            // Wrong tries are counted only for pending, remote or original-user requests. Tries
            // 1–4 are saved and refused; the fifth rejects an already approved request and cancels
            // any other.
            if (r.ApprovalCode != code)
            {
                if (r.Status == RequestStatus.Pending || r.RemoteDeployment || r.InstallAsOriginalUser)
                {
                    r.WrongCodeTries++;
                    if (r.WrongCodeTries >= 5)
                    {
                        if (r.Status == RequestStatus.Approved)
                            ApprovalFlow.Reject(r, now, "开通码错误次数过多");
                        else
                            ApprovalFlow.Cancel(r, now);
                        // A direct request's code is cleared after too many wrong tries.
                        if (r.DirectDeployment) r.ApprovalCode = null;
                        _store.SaveRequests();
                        return (null, "尝试次数太多，申请已取消，请重新申请");
                    }
                    _store.SaveRequests();
                }
                return (null, "开通码不正确，请再问问家人");
            }
            // For run-only requests, AllowRun checks the state again, handles expiry and changes
            // the policy before the request is marked.
            if (r.RunOnly)
            {
                var runError = AllowRun(r, "开通码验证通过");
                return runError is null ? (ToView(r), "已允许运行") : (null, runError);
            }
            // Only a pending request is approved here; for other accepted statuses the current
            // view is returned unchanged.
            if (r.Status == RequestStatus.Pending)
            {
                ApprovalFlow.Approve(r, now, config.TempPermitMinutes, "开通码验证通过");
                if (r.DirectDeployment)
                {
                    // A direct approval marks remote approval, uses up the code and trims the
                    // permit to the code's expiry. For example, if the code expires at 10:00 and
                    // the permit would end at 10:15, the permit ends at 10:00.
                    r.RemoteDeploymentApproved = true;
                    r.ApprovalCode = null;
                    if (r.DirectCodeExpiresAt < r.PermitExpiresAt) r.PermitExpiresAt = r.DirectCodeExpiresAt;
                }
                _store.SaveRequests();
                _engine.Apply();
                _logger.LogInformation("开通码放行：{Software}", r.SoftwareName);
            }
            return (ToView(r), r.InstallAsOriginalUser ? "审批通过，正在继续原安装流程" :
                r.RequiresGuardianInstall ? "已批准，请守护人安装" : "已放行");
        }
    }

    public InstallRequestView? RequestView(string requestId)
    {
        lock (_store.RequestsLock)
        {
            var r = _store.FindRequest(requestId);
            // Returns null for an unknown id.
            return r is null ? null : ToView(r);
        }
    }

    internal void FailDirectInstall(InstallRequest request)
    {
        lock (_store.RequestsLock)
        {
            // Acts only on direct deployments that are still Approved. A failed save is only
            // logged, and the in-memory status stays Failed.
            if (!request.DirectDeployment || request.Status != RequestStatus.Approved) return;
            ApprovalFlow.MarkFailed(request, DateTime.Now, "未能启动后台安装，请重新提交申请。");
            try { _store.SaveRequests(); }
            catch (Exception saveEx) when (saveEx is IOException or UnauthorizedAccessException)
            { _logger.LogWarning(saveEx, "后台安装失败状态保存失败"); }
        }
    }

    public List<InstallRequestView> RecentRequestViews(int limit)
    {
        // The list is newest-first because of the inserts at index 0. Take returns nothing for a
        // limit of zero or less.
        lock (_store.RequestsLock)
            return _store.Requests.Take(limit).Select(ToView).ToList();
    }

    private InstallRequestView ToView(InstallRequest request)
    {
        var baseView = InstallRequestView.From(request);
        // Only guardian-install requests are enriched with the launcher's recorded result.
        if (!request.RequiresGuardianInstall) return baseView;
        var result = StrictInstallLauncher.GetLaunchResult(_store, request.Id);
        // Exit codes 1641 and 3010 are shown as reboot-required. Review is flagged when the result
        // asks for it, or when there is no result but an attempt was recorded or the request
        // failed or expired. Approved applications are read only for cloud-automatic requests
        // whose launch completed and allowed applications; otherwise the list is empty.
        return baseView with
        {
            GuardianInstallStarted = result?.Started,
            GuardianInstallCompleted = result?.Completed ?? false,
            GuardianInstallRebootRequired = result?.ExitCode is 1641 or 3010,
            GuardianInstallExitCode = result?.ExitCode,
            GuardianInstallNeedsReview = result?.NeedsReview == true ||
                (result is null &&
                 (StrictInstallLauncher.HasRecordedAttempt(_store, request.Id) ||
                  request.Status is RequestStatus.Failed or RequestStatus.Expired)),
            GuardianApplicationsAllowed = result?.ApplicationsAllowed ?? false,
            ApprovedApplications = request.ApprovalMode == RequestApprovalMode.CloudAutomatic &&
                result is { Completed: true, ApplicationsAllowed: true }
                ? ApprovedApplications.Read(_store.RootPath, request)
                : [],
            GuardianInstallMessage = result?.Message
        };
    }

    public int PendingCount()
    {
        // Counts only Pending requests; approved or expired ones are not included.
        lock (_store.RequestsLock) return _store.Requests.Count(r => r.Status == RequestStatus.Pending);
    }

    /// <summary>文件大小与活跃许可证匹配 → 先便宜判断，真正命中时才计算哈希。</summary>
    public bool HasActivePermit(FileStream file)
    {
        // A cheap size check runs first under the lock; guardian-install requests are left out.
        // The hash is computed outside the lock, and a second locked lookup gives the final answer
        // in case the requests changed in between.
        lock (_store.RequestsLock)
        {
            if (!_store.Requests.Any(r => !r.RequiresGuardianInstall &&
                                          r.IsPermitActive && r.FileSize == file.Length)) return false;
        }
        var sha = Convert.ToHexString(SHA256.HashData(file));
        lock (_store.RequestsLock) return _store.FindActivePermitByHash(sha) != null;
    }

    /// <summary>界面提交的安装包：生成申请并返回对应申请单。</summary>
    public InstallRequest? CreateRequestFromUi(string filePath, string softwareName, string publisherHint)
    {
        if (!File.Exists(filePath)) return null;
        // 走统一流程（含 VirusTotal 情报查询）
        var evt = HandleBlockedAttempt(filePath, "UI");
        // When HandleBlockedAttempt returns no event (the file was handled in the last 10 seconds,
        // a permit already exists, or strict protection is on), the request is found instead by a
        // pending or permitted match on the file hash.
        if (evt?.RequestId is { } newRequestId) return _store.FindRequest(newRequestId);
        var sha = CryptoUtil.Sha256FileSync(filePath);
        lock (_store.RequestsLock)
            return _store.FindPendingByHash(sha) ?? _store.FindActivePermitByHash(sha);
    }

    internal InstallRequest CreateRunRequest(string eventId, string userSid)
    {
        // The approval mode is fixed when the request is created. Cloud mode fails outright if it
        // is not ready and never falls back to codes.
        var approvalMode = _store.Config.CloudAutomaticApprovalEnabled
            ? RequestApprovalMode.CloudAutomatic
            : RequestApprovalMode.Legacy;
        if (approvalMode == RequestApprovalMode.CloudAutomatic &&
            !_store.Config.CloudAutomaticReady)
            throw new InvalidOperationException("请家属先保存有效的云端地址和家庭密钥。");
        // A run request is allowed only for an AppLocker run-only block event that belongs to this
        // SID, while strict protection covers that same SID.
        var lockerEvent = _store.FindBlockEvent(eventId);
        if (lockerEvent is null || lockerEvent.Source != "AppLocker" ||
            lockerEvent.Action != BlockAction.BlockedByPolicy || !lockerEvent.RunOnly ||
            lockerEvent.UserSid != userSid || !_store.StrictEnforced ||
            _store.StrictProtection.UserSid != userSid)
            throw new InvalidOperationException("找不到当前账户的程序拦截记录，请重新打开原软件后再申请。");
        // The path is normalised before the checks and before it is stored, so later path
        // comparisons use the full form.
        var path = Path.GetFullPath(lockerEvent.FilePath);
        if (GuardManagementProgram.IsService(path))
            throw new InvalidOperationException(
                "这是守护软件的后台管理程序，需要 Windows 管理员权限。请切换到管理员账户处理安装或设置，无需申请普通运行许可。");
        // The hash is taken from the handle opened through StrictDirectory, and the identity is
        // read from the same path.
        using var file = StrictDirectory.OpenInstalledExecutable(path);
        var identity = FileIdentityReader.Read(path);
        // Installers are refused here; they have to go through CreateStrictRequest instead.
        if (InstallerHeuristics.IsInstaller(identity))
            throw new InvalidDataException("检测到安装程序，请从主界面提交安装包申请。");
        var sha = Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant();
        lock (_store.RequestsLock)
            {
                // A pending request is reused only if mode, user, hash and path all match and it
                // is still inside RequestExpiresHours. A value of 0 or less means no age limit.
                var existing = _store.Requests.Find(r => r.RunOnly && r.ApprovalMode == approvalMode &&
                    r.Status == RequestStatus.Pending && r.UserSid == userSid &&
                    r.Sha256 == sha && string.Equals(r.FilePath, path, StringComparison.OrdinalIgnoreCase) &&
                    (_store.Config.RequestExpiresHours <= 0 ||
                     DateTime.Now - r.CreatedAt <= TimeSpan.FromHours(_store.Config.RequestExpiresHours)));
                if (existing is not null) return existing;
                var report = SoftwareAnalyzer.Analyze(path, identity,
                    InstallerHeuristics.MatchWhitelist(identity, _store.Whitelist));
                // Only cloud mode gets a review record. It is marked current-user ("UserWizard"
                // with false) and is bound to the file hash.
                var installationReview = approvalMode == RequestApprovalMode.CloudAutomatic
                    ? new InstallationReview(
                        report.Signature.ToString(),
                        report.Signer ?? identity.CompanyName ?? "未知",
                        report.DownloadHost ?? "已安装程序",
                        report.ConclusionText + "\n" + report.Summary,
                        false,
                        "UserWizard",
                        sha)
                    : null;
                var baseName = Path.GetFileNameWithoutExtension(path);
                // Uninstallers get a formatted display name; other programs use their file name
                // without extension.
                var softwareName = UninstallerDetector.IsUninstaller(path)
                    ? UninstallerDetector.FormatSoftwareDisplayName(baseName, path, identity.ProductName)
                    : baseName;
                var created = DateTime.Now;
                var request = new InstallRequest
                {
                    CreatedAt = created,
                    SoftwareName = softwareName,
                    FilePath = path,
                    UserSid = userSid,
                    RunOnly = true,
                    ApprovalMode = approvalMode,
                    ApprovalMachineId = approvalMode == RequestApprovalMode.CloudAutomatic ? _store.Config.MachineId : null,
                    CloudApprovalExpiresAtUtc = approvalMode == RequestApprovalMode.CloudAutomatic ? CloudExpiry(created) : null,
                    InstallationReview = installationReview,
                    Sha256 = sha,
                    FileSize = file.Length,
                    PublisherHint = report.Signer ?? identity.CompanyName,
                    Report = report,
                    ApprovalCode = approvalMode == RequestApprovalMode.Legacy ? GenerateCode() : null
                };
                // If saving fails, the request is removed again before the error is rethrown, so
                // memory and disk stay in step.
                _store.Requests.Insert(0, request);
                try { _store.SaveRequests(); }
                catch { _store.Requests.Remove(request); throw; }
                // Only legacy requests have a code to push; cloud-mode requests wait for the cloud
                // decision.
                if (approvalMode == RequestApprovalMode.Legacy) _ = PushCodeDirectAsync(request);
                return request;
            }
    }

    private string? AllowRun(InstallRequest request, string note)
    {
        // Returns null on success or a message on refusal. The caller must hold RequestsLock.
        if (request.Status != RequestStatus.Pending || !_store.StrictEnforced ||
            _store.StrictProtection.UserSid != request.UserSid)
            return "申请已结束或受保护账户已改变，请重新申请。";
        var now = DateTime.Now;
        // Expiry is checked through ExpirePending on this one request: a non-empty result means it
        // just expired, and that change is saved.
        if (ApprovalFlow.ExpirePending([request], now, _store.Config.RequestExpiresHours).Count > 0)
        {
            _store.SaveRequests();
            return "申请已过期，请重新申请。";
        }
        // The policy change comes first. The request is marked as allowed and its code cleared
        // only if the policy change succeeds, so a failure leaves it pending.
        var result = new StrictPolicyController(_store.RootPath).AllowRun(request);
        if (!result.Success) return "无法允许运行：" + result.Message;
        ApprovalFlow.AllowRun(request, now, note);
        request.ApprovalCode = null;
        _store.SaveRequests();
        return null;
    }

    /// <summary>
    /// Cloud approval window in UTC from the request's CreatedAt, capped at 168 hours (7 days).
    /// RequestExpiresHours of 24 gives 24 hours; 0 or 500 gives 168.
    /// </summary>
    private DateTime CloudExpiry(DateTime createdAt)
    {
        // Creation time is converted to UTC first. A negative RequestExpiresHours also gives the
        // full 168 hours.
        return createdAt.ToUniversalTime().AddHours(_store.Config.RequestExpiresHours > 0
            ? Math.Min(_store.Config.RequestExpiresHours, 168)
            : 168);
    }

    /// <summary>管理员 API 决定。pendingOnly=true 时只处理待审批。</summary>
    public string? ApplyDecision(string requestId, bool approved, string? note, bool pendingOnly = false)
    {
        // Null means either success or a silent no-op, such as an unknown id or a status that does
        // not fit. A message is returned only for cloud-automatic requests or a refusal from
        // AllowRun.
        lock (_store.RequestsLock)
        {
            var r = _store.FindRequest(requestId);
            if (r is null) return null;
            if (r.ApprovalMode == RequestApprovalMode.CloudAutomatic)
                return "此申请需要家属在云端审批。";
            // A remote deployment can only be rejected here, and not on the pendingOnly path;
            // run-only requests are ignored on that path.
            if ((r.RemoteDeployment && (approved || pendingOnly)) || (r.RunOnly && pendingOnly))
                return null;
            if (r.RunOnly && approved)
                return AllowRun(r, note);
            var before = r.Status;
            // pendingOnly decisions and guardian-install approvals both require a Pending status.
            if ((pendingOnly || (approved && r.RequiresGuardianInstall)) && before != RequestStatus.Pending) return null;
            // Approval is allowed from Pending, Installed or Failed, so a request can be approved
            // again. Rejection is allowed only from Pending or Approved.
            if (approved && before is not (RequestStatus.Pending or RequestStatus.Installed or RequestStatus.Failed)) return null;
            if (!approved && before is not (RequestStatus.Pending or RequestStatus.Approved)) return null;
            var now = DateTime.Now;
            if (approved) ApprovalFlow.Approve(r, now, _store.Config.TempPermitMinutes, note);
            else ApprovalFlow.Reject(r, now, note);
            _store.SaveRequests();
            _engine.Apply();
            _logger.LogInformation("守护人决定：{Id} → {Status}", requestId, r.Status);
            return null;
        }
    }

    public void ApplyCloudDecision(CloudDecision decision)
    {
        // A cloud-automatic decision is dropped silently unless cloud mode is ready, strict
        // protection is on, the request exists and the decision matches this machine, the
        // protected SID and the current time.
        if (decision.ApprovalMode == RequestApprovalMode.CloudAutomatic)
        {
            lock (_store.RequestsLock)
            {
                var request = _store.FindRequest(decision.RequestId);
                if (!_store.Config.CloudAutomaticReady || !_store.StrictEnforced || request is null ||
                    !CloudApprovalContract.Matches(request, decision, _store.Config.MachineId,
                        _store.StrictProtection.UserSid, DateTime.UtcNow))
                    return;
                // These fields are snapshotted so a failed save can restore them before the error
                // is rethrown.
                var previous = (request.Status, request.DecidedAt, request.GuardianNote,
                    request.PermitExpiresAt, request.RemoteDeploymentApproved, request.ApprovalCode);
                if (decision.Status == "Rejected")
                {
                    ApprovalFlow.Reject(request, DateTime.Now, decision.GuardianNote);
                }
                else
                {
                    // The permit runs from the decision time plus TempPermitMinutes, clamped to
                    // 1–30 minutes, and is capped by the cloud expiry. For example, with a setting
                    // of 60 and a decision at 12:00 UTC, the end is 12:30; with a cloud expiry of
                    // 12:10, it is 12:10.
                    var expiryBoundary = decision.DecidedAt!.Value.ToUniversalTime()
                        .AddMinutes(Math.Clamp(_store.Config.TempPermitMinutes, 1, 30));
                    if (request.CloudApprovalExpiresAtUtc < expiryBoundary)
                        expiryBoundary = request.CloudApprovalExpiresAtUtc!.Value;
                    if (expiryBoundary <= DateTime.UtcNow) return;
                    // Approve is given 1 minute only as a placeholder; the window computed above
                    // replaces PermitExpiresAt straight away.
                    ApprovalFlow.Approve(request, DateTime.Now, 1, decision.GuardianNote);
                    request.PermitExpiresAt = expiryBoundary.ToLocalTime();
                    request.RemoteDeploymentApproved = request.RemoteDeployment;
                    request.ApprovalCode = null;
                }
                try { _store.SaveRequests(); }
                catch
                {
                    (request.Status, request.DecidedAt, request.GuardianNote,
                        request.PermitExpiresAt, request.RemoteDeploymentApproved,
                        request.ApprovalCode) = previous;
                    throw;
                }
            }
            return;
        }
        // Cloud decisions for requests that are not remote go through ApplyDecision with
        // pendingOnly, and its return value is ignored.
        if (!decision.RemoteDeployment)
        {
            ApplyDecision(decision.RequestId, decision.Status == "Approved", decision.GuardianNote, pendingOnly: true);
            return;
        }
        lock (_store.RequestsLock)
        {
            var request = _store.FindRequest(decision.RequestId);
            var now = DateTime.Now;
            var config = _store.Config;
            // The request must still be pending, remote but not direct, and on the same machine,
            // with the same size and hash. The decision time must lie between 2 minutes before
            // creation and 2 minutes after now, and the request must not have expired.
            if (request is null || request.Status != RequestStatus.Pending || !request.RemoteDeployment ||
                request.DirectDeployment ||
                decision.MachineId != config.MachineId ||
                request.FileSize != decision.FileSize ||
                !string.Equals(request.Sha256, decision.Sha256, StringComparison.OrdinalIgnoreCase) ||
                decision.DecidedAt is not { } remoteDecisionAt ||
                remoteDecisionAt.ToUniversalTime() < request.CreatedAt.ToUniversalTime().AddMinutes(-2) ||
                remoteDecisionAt.ToUniversalTime() > now.ToUniversalTime().AddMinutes(2) ||
                config.RequestExpiresHours > 0 && now - request.CreatedAt > TimeSpan.FromHours(config.RequestExpiresHours))
                return;
            if (decision.Status == "Rejected")
            {
                ApprovalFlow.Reject(request, now, decision.GuardianNote);
            }
            else
            {
                // An approval must carry a code of exactly six ASCII digits; anything else is
                // ignored.
                if (decision.Status != "Approved" || decision.InstallCode is not { Length: 6 } remoteCode ||
                    !remoteCode.All(char.IsAsciiDigit)) return;
                // The permit is measured from the decision time, not from arrival. For example, a
                // decision at 10:00 with 15 minutes that arrives at 10:20 is ignored.
                var expiresAt = remoteDecisionAt.ToUniversalTime()
                    .AddMinutes(config.TempPermitMinutes);
                if (expiresAt <= now.ToUniversalTime()) return;
                ApprovalFlow.Approve(request, now, config.TempPermitMinutes, decision.GuardianNote);
                request.PermitExpiresAt = expiresAt.ToLocalTime();
                request.RemoteDeploymentApproved = true;
                // The cloud's code becomes the request's code, which the user then types into
                // ApproveByCode.
                request.ApprovalCode = remoteCode;
            }
            _store.SaveRequests();
        }
    }

    public void Cancel(string requestId)
    {
        lock (_store.RequestsLock)
        {
            var r = _store.FindRequest(requestId);
            // Only pending requests can be cancelled; for any other status the call does nothing.
            if (r is not null && r.Status == RequestStatus.Pending)
            {
                ApprovalFlow.Cancel(r, DateTime.Now);
                _store.SaveRequests();
                _engine.Apply();
            }
        }
    }

    /// <summary>待审批申请超时失效，已过期的临时放行收回；有变化时重新应用策略。</summary>
    public void SweepExpired()
    {
        lock (_store.RequestsLock)
        {
            var now = DateTime.Now;
            // Expired pending requests and lapsed permits are gathered together; the store is
            // saved and the policy re-applied only when at least one changed.
            var expired = ApprovalFlow.ExpirePending(_store.Requests, now, _store.Config.RequestExpiresHours)
                .Concat(ApprovalFlow.ExpirePermits(_store.Requests, now)).ToList();
            if (expired.Count == 0) return;
            _store.SaveRequests();
            _engine.Apply();
            _logger.LogInformation("已过期的申请或放行：{Count} 条", expired.Count);
        }
    }

    /// <summary>
    /// 严格保护下老人提交的安装包：暂存到 strict-install-staging\{申请编号}，边写边算哈希，
    /// 再生成需要家属批准的安装申请。包名或大小不对抛 InvalidDataException，磁盘空间不足抛 IOException。
    /// </summary>
    internal InstallRequest CreateStrictRequest(Stream body, string fileName, string sid, long contentLength, string? downloadHost, string? sourcePath)
    {
        // Backslashes become slashes so GetFileName drops any directory part. For example,
        // "dl\\setup.exe" becomes "setup.exe".
        var name = Path.GetFileName(fileName.Trim().Replace('\\', '/'));
        var extension = Path.GetExtension(name).ToLowerInvariant();
        // The name must be 1–260 characters, end in .exe or .msi in any case, and contain no
        // control characters.
        if (name.Length is 0 or > 260 || extension is not (".exe" or ".msi") || name.Any(char.IsControl))
            throw new InvalidDataException("只能提交 EXE 或 MSI 安装包。");
        var config = _store.Config;
        // An empty authorization id means remote controlled deployment has not been turned on;
        // cloud mode then refuses, and the remote path stays off.
        var authorization = new ControlledDeployment(_store.RootPath).RemoteAuthorizationId();
        // 与 CreateRunRequest 一样：云端自动审批未就绪时直接拒绝，不回退到开通码。
        var cloudAutomatic = config.CloudAutomaticApprovalEnabled;
        if (cloudAutomatic && !config.CloudAutomaticReady)
            throw new InvalidDataException("请家属先保存有效的云端地址和家庭密钥。");
        if (cloudAutomatic && authorization.Length == 0)
            throw new InvalidDataException("请家属先用管理员账户开启远程受控部署。");
        var staging = Path.Combine(_store.RootPath, "strict-install-staging");
        Directory.CreateDirectory(staging);
        // The staging folder is created if it is missing and must pass StrictDirectory's trust
        // check before any file is written to it.
        StrictDirectory.RequireTrusted(staging);
        if (new DriveInfo(Path.GetFullPath(staging)).AvailableFreeSpace < contentLength + StrictStagingReserve)
            throw new IOException("磁盘空间不足，无法暂存安装包。");
        // The request is created early so its Id can name the staged file, for example "<Id>.msi".
        var request = new InstallRequest();
        var path = Path.Combine(staging, request.Id + extension);
        StrictDirectory.RequireTrustedFile(path);
        string sha256;
        try
        {
            // CreateNew fails if the file already exists, and FileShare.None keeps other handles
            // out while it is being written.
            using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = body.Read(buffer, 0, buffer.Length)) > 0)
                {
                    total += read;
                    // Reading stops as soon as more bytes arrive than were declared. For example,
                    // with 1000 declared, the chunk that brings the total past 1000 throws.
                    if (total > contentLength) throw new InvalidDataException("安装包大小与声明不符。");
                    hash.AppendData(buffer, 0, read);
                    output.Write(buffer, 0, read);
                }
                // A short upload is rejected, and the file is flushed to disk before the hash is
                // read.
                if (total != contentLength) throw new InvalidDataException("安装包上传不完整，请重新提交。");
                output.Flush(true);
                sha256 = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            }
        }
        catch
        {
            // Any failure deletes the partial file before the error is rethrown.
            File.Delete(path);
            throw;
        }

        // The staged file is named by request Id, so the submitted name replaces FileName.
        var identity = FileIdentityReader.Read(path) with { FileName = name };
        var match = InstallerHeuristics.MatchWhitelist(identity, _store.Whitelist);
        var report = SoftwareAnalyzer.Analyze(path, identity, match, downloadHost);
        // Elevation comes from the EXE manifest's execution level; an MSI is never counted as
        // elevated.
        var elevated = extension == ".exe" && RemoteInstallerInspector.ReadExecutionLevel(path) is "requireAdministrator" or "highestAvailable";
        // 不需要管理员权限的 EXE 在老人自己的账户里运行原安装向导，其余由家属安装。
        var originalUser = extension == ".exe" && !elevated && !cloudAutomatic;
        // 远程受控部署只接 MSI：微信直推可用时把开通码直接推给家属，否则等家属在手机上审批、由云端下发开通码。
        // 后台安装时还要求有效签名并通过远程 MSI 检查，达不到的安装包仍由家属按原方式安装。
        var direct = config.DirectPushReady;
        // Besides the conditions above, the cloud route needs a valid cloud endpoint and either a
        // family key or a device token.
        var remote = !cloudAutomatic && extension == ".msi" && authorization.Length > 0 && (direct ||
            CloudApprovalContract.IsEndpoint(config.CloudBaseUrl) && (!string.IsNullOrWhiteSpace(config.FamilyKey) || !string.IsNullOrWhiteSpace(config.DeviceToken)))
            && report.Signature == SignatureStatus.Valid && ControlledDeployment.AcceptsRemoteMsi(path);
        request.SoftwareName = string.IsNullOrWhiteSpace(identity.ProductName) ? InstallerHeuristics.GuessSoftwareName(identity) : identity.ProductName;
        request.FilePath = path;
        request.OriginalFileName = name;
        // The user's source path is kept only if that file matches the uploaded name, size and
        // hash.
        request.OriginalSourcePath = VerifyOriginalUninstallerSourcePath(sourcePath, name, sha256, contentLength);
        request.UserSid = sid;
        request.RequiresGuardianInstall = true;
        request.InstallAsOriginalUser = originalUser;
        // The original-user code window follows the same CloudExpiry rule as cloud approvals.
        request.UserInstallCodeExpiresUtc = originalUser ? CloudExpiry(request.CreatedAt) : null;
        request.Sha256 = sha256;
        request.FileSize = contentLength;
        request.PublisherHint = report.Signer ?? identity.CompanyName;
        request.WhitelistMatch = match.Entry is not null;
        request.Report = report;
        if (cloudAutomatic || remote) request.RemoteDeploymentAuthorizationId = authorization;
        // A direct deployment's code expires at the CloudExpiry time, stored as local time to
        // match the comparisons in ApproveByCode.
        request.DirectDeployment = remote && direct;
        request.DirectCodeExpiresAt = request.DirectDeployment ? CloudExpiry(request.CreatedAt).ToLocalTime() : null;
        if (cloudAutomatic)
        {
            // MSI 由预授权管理员在后台为所有账户安装；EXE 打开原安装向导：清单要求管理员的提权为所有账户安装，其余装在老人账户。
            var (scope, presentation) = extension == ".msi" ? (InstallScope.AllUsers, InstallPresentation.Background)
                : elevated ? (InstallScope.AllUsers, InstallPresentation.ElevatedWizard) : (InstallScope.CurrentUser, InstallPresentation.UserWizard);
            request.ApprovalMode = RequestApprovalMode.CloudAutomatic;
            request.ApprovalMachineId = config.MachineId;
            request.CloudApprovalExpiresAtUtc = CloudExpiry(request.CreatedAt);
            // The plan binds authorization, hash, size, SID, scope, engine, presentation, target
            // root, name, publisher, version and expiry. Its digest is stored and also placed in
            // the review.
            request.RemoteInstallPlan = new RemoteInstallPlan(RemoteInstallPlan.CurrentSchema, authorization, sha256, contentLength, sid, scope,
                extension == ".msi" ? InstallerEngine.WindowsInstaller : InstallerEngine.InteractiveExe, presentation,
                scope == InstallScope.AllUsers ? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) : RemoteInstallerInspector.UserApplicationRoot(sid),
                request.SoftwareName, request.PublisherHint ?? "", FileVersionInfo.GetVersionInfo(path).ProductVersion ?? "", request.CloudApprovalExpiresAtUtc.Value);
            request.RemoteInstallPlanDigest = request.RemoteInstallPlan.Digest();
            request.InstallationReview = new InstallationReview(
                report.Signature.ToString(),
                report.Signer ?? identity.CompanyName ?? "未知",
                report.DownloadHost ?? "老人提交的安装包",
                report.ConclusionText + "\n" + report.Summary,
                scope == InstallScope.AllUsers,
                presentation switch { InstallPresentation.Background => "SilentAdmin", InstallPresentation.ElevatedWizard => "ElevatedWizard", _ => "UserWizard" },
                request.RemoteInstallPlanDigest);
        }
        lock (_store.RequestsLock)
        {
            // 云端审批不用开通码；手机审批的开通码由云端随批准下发。
            request.ApprovalCode = cloudAutomatic || remote && !direct ? null : GenerateCode();
            // If saving fails, the request is removed and the staged file deleted before the error
            // is rethrown.
            _store.Requests.Insert(0, request);
            try { _store.SaveRequests(); }
            catch { _store.Requests.Remove(request); File.Delete(path); throw; }
        }
        // Only requests that got a code are pushed here; cloud and phone-approval requests are
        // not.
        if (request.ApprovalCode is not null) _ = PushCodeDirectAsync(request);
        if (!string.IsNullOrWhiteSpace(_store.Config.VirusTotalApiKey))
            _ = QueryVirusTotalAsync(request, _store.Config.VirusTotalApiKey);
        _logger.LogInformation("严格保护安装包已提交：{File} → {Request}", name, request.Id);
        return request;
    }

    /// <summary>撤销此前自动放行的临时许可。</summary>
    public void RevokeAutoPermits()
    {
        lock (_store.RequestsLock)
        {
            bool changed = false;
            // Auto permits are recognised by the phrase in GuardianNote that the auto-allow path
            // writes; guardian-install requests are skipped.
            foreach (var r in _store.Requests.Where(r => !r.RequiresGuardianInstall && r.IsPermitActive && (r.GuardianNote?.Contains("自动放行") ?? false)))
            {
                // The status is set directly rather than through ApprovalFlow, which also
                // withdraws the permit for the policy that is applied next.
                r.Status = RequestStatus.Rejected;
                r.DecidedAt = DateTime.Now;
                changed = true;
            }
            if (changed) { _store.SaveRequests(); _engine.Apply(); }
        }
    }

    /// <summary>新软件安装监听：命中某条申请的许可期 → 记为已安装。</summary>
    public void OnNewSoftwareDetected(NewSoftwareEvent software)
    {
        lock (_store.RequestsLock)
        {
            // The first non-guardian request with an active permit whose software name appears,
            // ignoring case, in the display name or the install location is marked installed; only
            // one request is matched per event.
            var match = _store.Requests.FirstOrDefault(r => !r.RequiresGuardianInstall && r.IsPermitActive &&
                (software.DisplayName.Contains(r.SoftwareName, StringComparison.OrdinalIgnoreCase) ||
                 (!string.IsNullOrEmpty(software.InstallLocation) && software.InstallLocation.Contains(r.SoftwareName, StringComparison.OrdinalIgnoreCase))));
            if (match is not null)
            {
                ApprovalFlow.MarkInstalled(match, DateTime.Now);
                _store.SaveRequests();
                _cloud.QueueReport(new CloudReport
                {
                    MachineId = _store.Config.MachineId, MachineName = _store.Config.MachineName, RequestId = match.Id,
                    Kind = "result", Title = $"已安装：{software.DisplayName}", Detail = "审批通过的软件安装完成。"
                });
            }
        }
    }

    static string? VerifyOriginalUninstallerSourcePath(
        string? candidatePath, string expectedFileName, string expectedSha256, long expectedSize)
    {
        // Returns the full path only when the file is rooted, exists, has the expected name, is
        // not a reparse point, and matches both size and hash.
        if (string.IsNullOrWhiteSpace(candidatePath)) return null;
        try
        {
            var full = Path.GetFullPath(candidatePath.Trim());
            if (!Path.IsPathRooted(full) || !File.Exists(full) ||
                !string.Equals(Path.GetFileName(full), expectedFileName, StringComparison.OrdinalIgnoreCase))
                return null;
            var attributes = File.GetAttributes(full);
            if ((attributes & FileAttributes.ReparsePoint) != 0) return null;
            using var source = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (source.Length != expectedSize) return null;
            var sha = Convert.ToHexString(SHA256.HashData(source)).ToLowerInvariant();
            return string.Equals(sha, expectedSha256, StringComparison.OrdinalIgnoreCase)
                ? full : null;
        }
        catch { return null; }
    }

    private bool HasStartedSystemInstaller(InstallRequest r) =>
        !r.InstallAsOriginalUser && r.ApprovalMode != RequestApprovalMode.CloudAutomatic ||
        !StrictInstallLauncher.HasRecordedAttempt(_store, r.Id);
}

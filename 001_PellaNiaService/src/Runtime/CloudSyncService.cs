using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PellaNia.Core.Cloud;
using PellaNia.Core.Models;
using PellaNia.Core.Store;
using PellaNia.Service.StrictPolicy;

namespace PellaNia.Service.Runtime;

/// <summary>
/// 与云端守护端通讯的后台服务：
///  - 周期把本机安装请求同步到云端
///  - 拉取云端审批结果并交给回调处理
///  - 拉取并执行手机端发出的远程维护指令（重置守护人密码、远程升级、暂停/恢复严格模式）
/// </summary>
public sealed class CloudSyncService
{
    private readonly HttpClient _http;
    private readonly CloudApiClient _client;
    private readonly StateStore _store;
    private readonly ILogger<CloudSyncService> _logger;
    private readonly JsonStore<List<CloudReport>> _reports;

    private readonly Queue<CloudReport> _reportQueue;

    internal static bool IsRemoteEndpoint(string url) => CloudApprovalContract.IsEndpoint(url);

    /// <summary>
    /// 根据文件路径分类文件所在位置：
    /// - 安装程序或下载目录：下载 / 外部来源
    /// - 程序目录或系统目录：已安装 / 本机程序
    /// </summary>
    private static string ClassifyLocation(string? path, bool runOnly)
    {
        // Checks run in order and the first substring match wins, so "C:\Program
        // Files\App\Downloads\x.exe" is labelled as the installed Program Files directory rather
        // than the download directory. With no path at all, only runOnly decides between the two
        // fallback labels.
        if (string.IsNullOrWhiteSpace(path))
            return runOnly ? "已安装程序目录" : "下载目录或外部位置";

        var lower = path;
        if (lower.Contains("\\Program Files", StringComparison.OrdinalIgnoreCase))
            return "Program Files 已安装目录";
        if (lower.Contains("\\Windows\\", StringComparison.OrdinalIgnoreCase))
            return "Windows 系统目录";
        if (lower.Contains("\\Downloads\\", StringComparison.OrdinalIgnoreCase))
            return "浏览器下载目录";
        if (lower.Contains("\\Desktop\\", StringComparison.OrdinalIgnoreCase))
            return "桌面";
        // 本守护程序建立的暂存区（远程下发 / 上传的待装文件）。
        // 这里只是位置分类徽标，原始路径仍会一并上报。
        if (lower.Contains("\\strict-install-staging\\", StringComparison.OrdinalIgnoreCase))
            return "用户提交的待装文件（已暂存）";

        return runOnly ? "本地程序目录" : "用户目录或外部路径";
    }

    /// <summary>合并文件版本 + 公司信息为一行，免得云端再拼一次。</summary>
    private static string? FormatVersionInfo(SoftwareReport? report)
    {
        if (report is null) return null;
        // Blank fields are dropped and case-insensitive duplicates are merged, so product "App"
        // with company "Acme" gives "App / Acme", product "Tool" with company "tool" gives just
        // "Tool", and two blanks give null.
        var fields = new[] { report.VersionProduct, report.VersionCompany }
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (fields.Length == 0) return null;
        return string.Join(" / ", fields);
    }

    /// <summary>拉到守护人审批结果时触发。</summary>
    public Action<CloudDecision>? OnDecision { get; set; }

    /// <summary>
    /// 手机端请求"远程一键升级"时触发。回调负责下载、校验并升级，返回
    /// (是否已启动, 说明文字)。
    /// </summary>
    public Func<Task<(bool Started, string Message)>>? OnRemoteUpdateRequested { get; set; }

    /// <summary>
    /// Guards both _reportQueue and the cloud-reports.json file, so the in-memory queue and its
    /// persisted copy change together.
    /// </summary>
    private readonly object _reportLock = new();

    internal CloudSyncService(StateStore store, ILogger<CloudSyncService> logger, HttpClient http)
    {
        _http = http;
        _store = store;
        _logger = logger;
        _client = new CloudApiClient(_http);
        // The queue is persisted next to the state store, so reports that have not yet been
        // delivered survive a service restart and are reloaded below.
        _reports = new JsonStore<List<CloudReport>>(Path.Combine(store.RootPath, "cloud-reports.json"));

        try
        {
            // Load is given an empty-list factory as its fallback. Read errors of the IO or access
            // kind are caught so the service still starts, with an empty queue.
            _reportQueue = new Queue<CloudReport>(_reports.Load(() => []));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "云端告警队列读取失败");
            _reportQueue = new Queue<CloudReport>();
        }
    }

    /// <summary>拉取并执行手机端发出的远程维护指令（失败安静忽略，下一轮再试）。</summary>
    private async Task PollAndExecuteRemoteCommandsAsync(string machineId)
    {
        try
        {
            var cmds = await _client.GetRemoteCommandsAsync(machineId);
            if (cmds is null || cmds.Count <= 0) return;

            // One controller is created per batch of commands and shared by every pause or resume
            // command in that batch.
            var controller = new StrictPolicyController(_store.RootPath);
            foreach (var cmd in cmds)
            {
                try
                {
                    // 重置守护人密码：把云端下发的散列原样写入本地配置。
                    if (cmd.Action == "reset_guardian_password" && !string.IsNullOrWhiteSpace(cmd.Payload))
                    {
                        // The payload is stored as the hash without any local transformation, and
                        // the command is acknowledged as successful right after the config change.
                        _store.MutateConfig(c => c.GuardianPasswordHash = cmd.Payload!);
                        await _client.AckRemoteCommandAsync(cmd.CommandId, machineId, true, "已远程重置守护人管理密码。");
                        _logger.LogInformation("已执行手机端远程重置守护人管理密码（{Id}）。", cmd.CommandId);
                        continue;
                    }

                    // 远程一键升级：委托宿主处理。
                    if (cmd.Action == "remote_update")
                    {
                        // When no host callback is set, the command is still acknowledged, as not
                        // started, so the cloud side gets an answer either way.
                        var (started, msg) = OnRemoteUpdateRequested is null
                            ? (false, "当前模式不支持远程升级。")
                            : await OnRemoteUpdateRequested();
                        await _client.AckRemoteCommandAsync(cmd.CommandId, machineId, started, msg);
                        _logger.LogInformation("已处理手机端远程一键升级指令（{Id}）：started={Started} - {Msg}", cmd.CommandId, started, msg);
                        continue;
                    }

                    // Requested minutes are clamped to 1..180, so 0 becomes 1 and 500 becomes 180.
                    // Any other action yields a failed result carrying a placeholder view, which
                    // is then acknowledged like a real result.
                    var res = cmd.Action switch
                    {
                        "pause_maintenance" => controller.PauseForMaintenance(Math.Clamp(cmd.Minutes, 1, 180)),
                        "resume_maintenance" => controller.ResumeFromMaintenance(requireAuthorizedCaller: true),
                        _ => new StrictPolicyResult(false, "未知的远程维护指令。", new PellaNia.Core.Protocol.StrictPolicyView("legacy", null, null, false, false, null)),
                    };

                    await _client.AckRemoteCommandAsync(cmd.CommandId, machineId, res.Success, res.Message);
                    _logger.LogInformation("已执行手机端远程指令 {Action}（{Id}）：{Success} - {Message}",
                        cmd.Action, cmd.CommandId, res.Success, res.Message);
                }
                catch (Exception ex)
                {
                    // A failing command is acknowledged as failed with the exception text, and the
                    // loop moves on. If this acknowledgement itself throws, the outer catch ends
                    // the whole batch.
                    await _client.AckRemoteCommandAsync(cmd.CommandId, machineId, false, ex.Message);
                    _logger.LogWarning("执行手机端远程指令 {Action} 失败：{Message}", cmd.Action, ex.Message);
                }
            }
        }
        catch (Exception ex)
        {
            // 云端未部署维护指令端点（404）/短暂无网等都是预期情况，安静跳过。
            _logger.LogDebug("轮询远程维护指令跳过：{Message}", ex.Message);
        }
    }

    /// <summary>入队一条异步上报（如守护端完整性检查的结果）。</summary>
    public void QueueReport(CloudReport report)
    {
        // Uses the same readiness rule as SyncOnceAsync: a base URL plus either a family key or a
        // device token. Without them the report is dropped rather than queued.
        if (string.IsNullOrWhiteSpace(_store.Config.CloudBaseUrl) ||
            (string.IsNullOrWhiteSpace(_store.Config.FamilyKey) && string.IsNullOrWhiteSpace(_store.Config.DeviceToken)))
            return;
        lock (_reportLock)
        {
            _reportQueue.Enqueue(report);
            try
            {
                // The whole queue is rewritten after every enqueue, so the file always mirrors the
                // in-memory queue. A failed save is only logged, and the report stays queued in
                // memory.
                _reports.Save([.. _reportQueue]);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "云端告警队列保存失败");
            }
        }
    }

    public async Task RunAsync(CancellationToken ct)
    {
        // Each round runs one sync, then decides the delay. A cancellation raised during the sync
        // exits the loop, while any other exception is logged and the loop keeps going.
        while (!ct.IsCancellationRequested)
        {
            var busy = false;
            try
            {
                await SyncOnceAsync(ct);
                // The service counts as busy when any request is pending, or when an automatic
                // request is approved, or has an execution result not yet reported. For example,
                // one Pending request gives a 5-second wait, while an idle store gives 30 seconds.
                lock (_store.RequestsLock)
                    busy = _store.Requests.Any(r =>
                        r.Status == RequestStatus.Pending ||
                        (CloudApprovalContract.IsAutomatic(r) &&
                         (r.Status == RequestStatus.Approved ||
                          (r.CloudExecutionResult is not null && r.CloudResultSyncedAtUtc != r.CloudExecutionResult.UpdatedAtUtc))));
                lock (_reportLock)
                    busy |= _reportQueue.Count > 0;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "云端同步异常");
            }
            // 有待处理请求或告警时 5 秒快轮询，否则 30 秒歇一次
            try { await Task.Delay(TimeSpan.FromSeconds(busy ? 5 : 30), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Each round submits new requests, reports outstanding execution results, polls remote
    /// commands, fetches decisions and then drains the report queue, in that order.
    /// </summary>
    public async Task SyncOnceAsync(CancellationToken ct = default)
    {
        var config = _store.Config;
        // Credentials are copied from the current config on every call, so configuration changes
        // apply on the next round without rebuilding the client.
        _client.BaseUrl = config.CloudBaseUrl;
        _client.FamilyKey = config.FamilyKey;
        _client.DeviceToken = config.DeviceToken;
        if (string.IsNullOrWhiteSpace(_client.BaseUrl) ||
            (string.IsNullOrWhiteSpace(_client.FamilyKey) && string.IsNullOrWhiteSpace(_client.DeviceToken)))
            return;

        List<InstallRequest> pending;
        // The list is copied under the lock so that network calls run without holding it.
        // Automatic requests are included only once the config marks cloud automation ready. Other
        // requests are excluded when they are direct deployments or run-only.
        lock (_store.RequestsLock)
            pending = _store.Requests.Where(r =>
                r.Status == RequestStatus.Pending &&
                (CloudApprovalContract.IsAutomatic(r)
                    ? config.CloudAutomaticReady
                    : (!r.DirectDeployment && !r.RunOnly))).ToList();

        bool remoteEndpoint = IsRemoteEndpoint(config.CloudBaseUrl);
        // A request is submitted only while LastSyncedAt is unset. Remote-deployment requests also
        // need a remote endpoint. A request whose submission fails keeps LastSyncedAt empty and is
        // retried next round.
        foreach (var r in pending.Where(r => !r.LastSyncedAt.HasValue && (!r.RemoteDeployment || remoteEndpoint)))
        {
            ct.ThrowIfCancellationRequested();
            // Target SID, authorization generation and file type are sent only for CloudAutomatic
            // requests. The expiry comes from CloudApprovalExpiresAtUtc for those. For the rest it
            // is CreatedAt plus RequestExpiresHours in UTC, for example 24 hours later, and null
            // when the setting is 0 or less.
            var resp = await _client.SubmitRequestAsync(new CloudSubmitRequest
            {
                MachineId = config.MachineId,
                MachineName = config.MachineName,
                RequestId = r.Id,
                SoftwareName = r.SoftwareName,
                // 优先用初始文件名而非也许已被篡改的当前名
                FileName = r.OriginalFileName ?? Path.GetFileName(r.FilePath),
                Sha256 = r.Sha256,
                FileSize = r.FileSize,
                PublisherHint = r.PublisherHint,
                RemoteDeployment = r.RemoteDeployment,
                ApprovalMode = r.ApprovalMode,
                RequestKind = CloudApprovalContract.Kind(r),
                TargetUserSid = r.ApprovalMode == RequestApprovalMode.CloudAutomatic ? r.UserSid : null,
                AuthorizationGeneration = r.ApprovalMode == RequestApprovalMode.CloudAutomatic ? r.RemoteDeploymentAuthorizationId : null,
                FileType = r.ApprovalMode == RequestApprovalMode.CloudAutomatic ? CloudApprovalContract.FileType(r) : null,
                InstallationReview = r.InstallationReview ?? BuildDisplayReviewFromReport(r),
                FileLocationCategory = ClassifyLocation(r.FilePath, r.RunOnly),
                VersionInfo = FormatVersionInfo(r.Report),
                WhitelistMatch = r.WhitelistMatch,
                CreatedAt = r.CreatedAt,
                ExpiresAt = r.ApprovalMode == RequestApprovalMode.CloudAutomatic
                    ? r.CloudApprovalExpiresAtUtc
                    : config.RequestExpiresHours > 0 ? r.CreatedAt.AddHours(config.RequestExpiresHours).ToUniversalTime() : null
            });
            // A null response and a response with Ok false are treated alike: nothing is recorded,
            // and the request is resent later.
            if (resp?.Ok == true)
            {
                lock (_store.RequestsLock)
                {
                    r.LastSyncedAt = DateTime.Now;
                    if (resp.AiAssessment is not null)
                        r.AiAssessment = resp.AiAssessment;
                    _store.SaveRequests();
                }
            }
        }

        // 补报执行结果：把尚未同步的执行结果补报到云端，成功后记下已同步时间。
        List<InstallRequest> unreported;
        lock (_store.RequestsLock)
            unreported = _store.Requests.Where(r =>
                r.CloudExecutionResult is not null &&
                r.CloudResultSyncedAtUtc != r.CloudExecutionResult.UpdatedAtUtc).ToList();
        foreach (var r in unreported)
        {
            var result = r.CloudExecutionResult!;
            // 非远程端点跳过补报；上报失败的留到下轮重试。
            var post = remoteEndpoint && await _client.ReportResultAsync(result);
            if (!post) continue;
            lock (_store.RequestsLock)
            {
                r.CloudResultSyncedAtUtc = result.UpdatedAtUtc;
                _store.SaveRequests();
            }
        }

        // 维护指令端点是独立于安装审批的通道，它自己吞掉失败，不连累后续步骤。
        await PollAndExecuteRemoteCommandsAsync(config.MachineId);

        // Decisions are fetched only while some request is pending, including requests already
        // submitted in earlier rounds.
        if (pending.Count > 0)
        {
            var decisions = await _client.GetDecisionsAsync(config.MachineId);
            foreach (var d in decisions ?? [])
            {
                // Only decisions that have a request id, a decision time and a final status of
                // Approved or Rejected reach OnDecision. Remote-deployment decisions also need a
                // remote endpoint.
                if (!string.IsNullOrWhiteSpace(d.RequestId) && d.DecidedAt.HasValue &&
                    d.Status is "Approved" or "Rejected" &&
                    (!d.RemoteDeployment || remoteEndpoint))
                    OnDecision?.Invoke(d);
            }
        }

        // 异步告警上报（完整性检查结果等）：先送达再出队，失败下轮重试
        while (!ct.IsCancellationRequested)
        {
            CloudReport? next;
            lock (_reportLock) _reportQueue.TryPeek(out next);
            // The head is only peeked, and is removed only after ReportAsync returns true. So a
            // failed delivery stops the drain, and the report is retried next round in its
            // original order.
            if (next is null || !await _client.ReportAsync(next)) break;
            lock (_reportLock)
            {
                // The file is rewritten without the head before the in-memory dequeue. If the save
                // throws, the exception leaves this method and the report stays queued in memory.
                _reports.Save([.. _reportQueue.Skip(1)]);
                _reportQueue.Dequeue();
            }
        }
    }

    /// <summary>为迁移期历史请求生成显示用完整审查；新请求必须使用独立权威审查。</summary>
    private static InstallationReview? BuildDisplayReviewFromReport(InstallRequest request)
    {
        // Only Legacy requests that carry a report get a derived review. In every other case this
        // returns null, and the submitted InstallationReview stays empty.
        if (request.ApprovalMode != RequestApprovalMode.Legacy || request.Report is null) return null;

        // SHA256 不是 64 位时用全 0 占位。
        var packageName = request.Report.Signature.ToString();
        // The signer falls back from the report's signer to the request's publisher hint, and then
        // to the fixed "未知" label.
        var displaySigner = request.Report.Signer ?? request.PublisherHint ?? "未知";
        var displayDownloadSource = request.Report.DownloadHost ?? "";
        var displayBehavior = $"{request.Report.ConclusionText}\n{request.Report.Summary}";
        var displaySha = request.Sha256 is { Length: 64 } ? request.Sha256 : new string('0', 64);
        return new InstallationReview(
            packageName, displaySigner, displayDownloadSource,
            displayBehavior, RequiresAdministrator: false, InstallationMethod: "UserWizard", PlanDigest: displaySha);
    }
}

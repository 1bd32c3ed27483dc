/*
 * Checks a cloud endpoint for a newer client build, downloads it, verifies its size, SHA-256 and
 * optional Authenticode signature, and launches the installer silently. RunAsync drives the
 * scheduled path through CheckAndApplyOnceAsync. StartManualUpdate drives the on-demand path in a
 * background task and reuses the manifest cached by CheckOnlyAsync. The _upgradeRunning flag lets
 * only one of the two paths run DownloadAndInstallAsync at a time, and both paths report into the
 * shared _progress view. Before the installer starts, strict protection is lifted and
 * post-update-state.json is written, and HandlePostUpdateRecoveryAsync consumes that file on the
 * next service start to re-enable protection.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PellaNia.Core.Models;
using PellaNia.Core.Protocol;
using PellaNia.Core.Security;
using PellaNia.Service.StrictPolicy;
using Microsoft.Extensions.Logging;

namespace PellaNia.Service.Runtime;

/// <summary>
/// 终端客户端自动更新：使用设备绑定令牌访问云端，验证 SHA-256 与官方签名后
/// 静默安装更新包（/VERYSILENT）。
/// <para>增加 <see cref="HandlePostUpdateRecoveryAsync"/>，用户或自动升级
/// 静默覆盖安装后，若更新前已开启<b>严格保护</b>将自动重新开启；<see cref="StartManualUpdate"/>
/// 暴露进度供托盘图标与 Dashboard 更新卡片实时展示。</para></summary>
public sealed class AutoUpdateService
{
    /// <summary>
    /// Supplies the config, root path, request list, strict protection status and the locks that
    /// this class shares with other code.
    /// </summary>
    private readonly StateStore _store;
    private readonly ILogger<AutoUpdateService> _logger;
    private readonly HttpClient _http;
    /// <summary>
    /// Web defaults mean camelCase names and case-insensitive property matching when reading the
    /// manifest. Indentation only affects the recovery file and the telemetry body.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// Last manifest that CheckOnlyAsync saw with a complete update. It is read and written under
    /// _progressLock because StartManualUpdate's background task reads it.
    /// </summary>
    private ClientUpdateManifest? _cachedManifest;
    /// <summary>
    /// 0 means idle and 1 means an upgrade is in progress. It is flipped with Interlocked so the
    /// manual and automatic paths exclude each other.
    /// </summary>
    private int _upgradeRunning;
    /// <summary>
    /// Versions the automatic path has already tried in this process. Matching ignores case, so
    /// "1.2-RC" and "1.2-rc" count as one version.
    /// </summary>
    private readonly HashSet<string> _attemptedVersions = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _progressLock = new();
    /// <summary>
    /// Always replaced as a whole and never mutated, so GetProgress can hand out the reference
    /// without copying it.
    /// </summary>
    private UpdateProgressView _progress = new() { State = "idle", Percent = 0, Message = "就绪" };

    /// <summary>
    /// 升级后自动恢复状态文件名。升级前写入严格保护等状态，升级完成后由本服务据此
    /// 自动重新开启严格保护，避免保护在升级后静默失效。
    /// </summary>
    private const string PostUpdateStateFileName = "post-update-state.json";

    /// <summary>云端返回的客户端更新清单。</summary>
    private sealed record ClientUpdateManifest(
        bool HasUpdate,
        string Version,
        string DownloadUrl,
        string Sha256,
        long FileSize,
        bool RequireAuthenticode,
        string ExpectedSignerSubject,
        string ReleaseNotes,
        bool Mandatory);

    /// <summary>升级前已开启严格保护的标记，用于升级后自恢复。</summary>
    private sealed record PostUpdateState
    {
        /// <summary>
        /// FromVersion and TargetVersion are only logged during recovery.
        /// </summary>
        public string FromVersion { get; init; } = "";
        public string TargetVersion { get; init; } = "";
        public bool RestoreStrictProtection { get; init; }
        public bool RestoreOfficialUpdates { get; init; }
        public string PreviousUserSid { get; init; } = "";
        public bool RelaunchShell { get; init; } = true;
        /// <summary>
        /// The default is stamped when the object is created before serialization, and on read the
        /// JSON value replaces it. Recovery ignores markers older than 30 minutes.
        /// </summary>
        public DateTime CreatedAtUtc { get; init; } = DateTime.UtcNow;
    }

    internal AutoUpdateService(StateStore store, ILogger<AutoUpdateService> logger, HttpClient http)
    {
        _store = store;
        _logger = logger;
        _http = http;
    }

    /// <summary>返回当前升级进度视图供托盘图标/Dashboard 实时展示。</summary>
    public UpdateProgressView GetProgress()
    {
        // Returning the reference is enough because SetProgress swaps in a fresh instance rather
        // than editing the old one.
        lock (_progressLock) return _progress;
    }

    private void SetProgress(string state, int percent, string message,
                             string? targetVersion = null, string? error = null)
    {
        lock (_progressLock)
        {
            // TargetVersion carries over when null is passed, so a later "failed" state still
            // shows the version. Error does not carry over: omitting it clears any earlier error.
            _progress = new UpdateProgressView
            {
                State = state,
                Percent = Math.Clamp(percent, 0, 100),
                TargetVersion = targetVersion ?? _progress.TargetVersion,
                Message = message,
                Error = error
            };
        }
    }

    /// <summary>
    /// Cancellation during either delay ends the loop quietly. Any other exception from a check is
    /// logged and the loop waits for the next round.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        // 启动后等待约 2 分钟再联网检查。
        try { await Task.Delay(TimeSpan.FromMinutes(2), ct); }
        catch (OperationCanceledException) { return; }

        while (!ct.IsCancellationRequested)
        {
            // The filter breaks only when this token was cancelled. An OperationCanceledException
            // raised for another reason, such as an HTTP timeout, falls through to the general
            // catch and is logged.
            try { await CheckAndApplyOnceAsync(ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) { _logger.LogWarning("自动更新检查异常：{Message}", ex.Message); }

            // 每 6 小时检查一次。
            try { await Task.Delay(TimeSpan.FromHours(6), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>手动"立即检查更新"：仅查询云端，不触发下载安装。供 Dashboard 更新卡片使用。</summary>
    public async Task<UpdateCheckView> CheckOnlyAsync(CancellationToken ct = default)
    {
        // Querying requires a base URL and at least one of FamilyKey or DeviceToken. These are the
        // same headers BuildAuthRequest adds.
        var cfg = _store.Config;
        if (string.IsNullOrWhiteSpace(cfg.CloudBaseUrl) ||
            (string.IsNullOrWhiteSpace(cfg.FamilyKey) && string.IsNullOrWhiteSpace(cfg.DeviceToken)))
        {
            return new UpdateCheckView { CurrentVersion = Brand.Version, HasUpdate = false,
                Message = "请先绑定手机微信云端服务后再检查更新。" };
        }
        try
        {
            // The current version and machine id are both URL-escaped into the query string.
            var url = $"{cfg.CloudBaseUrl.TrimEnd('/')}/api/updates/latest?currentVersion={Uri.EscapeDataString(Brand.Version)}&machineId={Uri.EscapeDataString(cfg.MachineId)}";
            using var req = BuildAuthRequest(HttpMethod.Get, url, cfg);
            using var resp = await _http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode)
            {
                return new UpdateCheckView { CurrentVersion = Brand.Version, HasUpdate = false,
                    Message = $"检查更新失败（云端返回 HTTP {(int)resp.StatusCode}）。" };
            }
            // The result is null when the body is a JSON null. A body that cannot be parsed throws
            // and ends up in the catch below.
            var manifest = await resp.Content.ReadFromJsonAsync<ClientUpdateManifest>(Json, ct);
            if (manifest is null)
            {
                return new UpdateCheckView { CurrentVersion = Brand.Version, HasUpdate = false,
                    Message = "当前已是最新版本。" };
            }

            // An update counts only when the version, URL and hash are all present. A
            // HasUpdate=true manifest missing any of these is reported as up to date.
            if (manifest.HasUpdate
                && !string.IsNullOrWhiteSpace(manifest.Version)
                && !string.IsNullOrWhiteSpace(manifest.DownloadUrl)
                && !string.IsNullOrWhiteSpace(manifest.Sha256))
            {
                // Only complete manifests are cached, so StartManualUpdate never gets one that
                // DownloadAndInstallAsync would reject for missing fields.
                lock (_progressLock) _cachedManifest = manifest;
                return new UpdateCheckView
                {
                    CurrentVersion = Brand.Version,
                    LatestVersion = manifest.Version,
                    HasUpdate = true,
                    FileSize = manifest.FileSize,
                    ReleaseNotes = manifest.ReleaseNotes,
                    Mandatory = manifest.Mandatory,
                    Message = $"发现新版本 v{manifest.Version}，可一键升级。"
                };
            }

            return new UpdateCheckView
            {
                CurrentVersion = Brand.Version,
                LatestVersion = string.IsNullOrWhiteSpace(manifest.Version) ? Brand.Version : manifest.Version,
                HasUpdate = false,
                Message = $"当前版本 v{Brand.Version} 已是最新。"
            };
        }
        catch (Exception ex)
        {
            // Network errors, malformed JSON and cancellation all become a message in the view.
            // This method does not throw them to the caller.
            return new UpdateCheckView { CurrentVersion = Brand.Version, HasUpdate = false,
                Message = "连接云端检查更新失败：" + ex.Message };
        }
    }

    /// <summary>
    /// 手动发起一键升级（Dashboard 更新卡片 / 托盘菜单）。异步执行下载-校验-安装，
    /// 真实进度通过 <see cref="GetProgress"/> 暴露，升级流程非瞬间完成。
    /// </summary>
    public UpdateProgressView StartManualUpdate()
    {
        // A second request while an upgrade is running starts nothing and just returns the current
        // progress.
        if (Interlocked.CompareExchange(ref _upgradeRunning, 1, 0) != 0)
            return GetProgress();

        // Progress is set before the task starts, so the view returned at the end already shows
        // "checking".
        SetProgress("checking", 2, "正在向云端确认最新版本信息…");

        _ = Task.Run(async () =>
        {
            try
            {
                ClientUpdateManifest? manifest;
                // Snapshot taken under the lock that guards the cache writes in CheckOnlyAsync.
                lock (_progressLock) manifest = _cachedManifest;

                // With no usable cached manifest, a fresh query runs. CheckOnlyAsync replaces the
                // cache only when it reports an update, so the re-read below picks up that
                // manifest.
                if (manifest is null || !manifest.HasUpdate)
                {
                    var chk = await CheckOnlyAsync();
                    if (!chk.HasUpdate)
                    {
                        SetProgress("completed", 100, chk.Message);
                        return;
                    }
                    lock (_progressLock) manifest = _cachedManifest;
                }
                if (manifest is null)
                {
                    SetProgress("failed", 0, "未获取到有效的版本清单。", null, "未获取到有效的版本清单。");
                    return;
                }
                // CancellationToken.None: the manual upgrade is not tied to any caller or service
                // token once it has started.
                await DownloadAndInstallAsync(manifest, isManual: true, CancellationToken.None);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "手动一键升级异常");
                SetProgress("failed", 0, "升级过程中发生异常：" + ex.Message, null, ex.Message);
            }
            finally
            {
                // Cleared in finally so an exception or an early return still allows the next
                // upgrade attempt.
                Interlocked.Exchange(ref _upgradeRunning, 0);
            }
        });

        return GetProgress();
    }

    /// <summary>
    /// Returns true only when the installer process was launched. Unlike CheckOnlyAsync, errors
    /// here propagate to RunAsync, and the manifest is not cached.
    /// </summary>
    public async Task<bool> CheckAndApplyOnceAsync(CancellationToken ct = default)
    {
        var cfg = _store.Config;
        // AutoUpdateEnabled is checked only on this scheduled path. StartManualUpdate does not
        // consult it.
        if (!cfg.AutoUpdateEnabled
            || string.IsNullOrWhiteSpace(cfg.CloudBaseUrl)
            || (string.IsNullOrWhiteSpace(cfg.FamilyKey) && string.IsNullOrWhiteSpace(cfg.DeviceToken)))
        {
            return false;
        }

        var url = $"{cfg.CloudBaseUrl.TrimEnd('/')}/api/updates/latest?currentVersion={Uri.EscapeDataString(Brand.Version)}&machineId={Uri.EscapeDataString(cfg.MachineId)}";
        using var req = BuildAuthRequest(HttpMethod.Get, url, cfg);
        using var resp = await _http.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode) return false;
        var manifest = await resp.Content.ReadFromJsonAsync<ClientUpdateManifest>(Json, ct);
        if (manifest is null
            || !manifest.HasUpdate
            || string.IsNullOrWhiteSpace(manifest.Version)
            || string.IsNullOrWhiteSpace(manifest.DownloadUrl)
            || string.IsNullOrWhiteSpace(manifest.Sha256))
        {
            return false;
        }

        // 同一版本在本次进程中只尝试一次，避免失败安装器反复循环打扰使用者。
        if (!_attemptedVersions.Add(manifest.Version)) return false;
        // When a manual upgrade holds the flag, the version is taken back out of the tried set so
        // the next six-hourly check can try it again.
        if (Interlocked.CompareExchange(ref _upgradeRunning, 1, 0) != 0) { _attemptedVersions.Remove(manifest.Version); return false; }
        try
        {
            // Failures inside DownloadAndInstallAsync, other than the busy-install case, leave the
            // version marked as tried, so it is not retried until the process restarts.
            return await DownloadAndInstallAsync(manifest, isManual: false, ct);
        }
        finally
        {
            Interlocked.Exchange(ref _upgradeRunning, 0);
        }
    }

    /// <summary>
    /// 统一的下载-校验-安装流程，供定时自动检查与手动一键升级共用。真实进度
    /// （下载字节比例、SHA-256 与签名校验、安装触发）写入 <see cref="_progress"/>。
    /// </summary>
    private async Task<bool> DownloadAndInstallAsync(ClientUpdateManifest manifest, bool isManual, CancellationToken ct)
    {
        // Checked again here because the manual path passes in a cached manifest directly.
        if (string.IsNullOrWhiteSpace(manifest.Version)
            || string.IsNullOrWhiteSpace(manifest.DownloadUrl)
            || string.IsNullOrWhiteSpace(manifest.Sha256))
        {
            SetProgress("failed", 0, "云端版本清单缺少必要信息。", null, "版本清单无效");
            return false;
        }
        if (!manifest.DownloadUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogWarning("拒绝非 HTTPS 更新下载地址：{Url}", manifest.DownloadUrl);
            SetProgress("failed", 0, "安全校验未通过：拒绝非 HTTPS 下载地址。", manifest.Version, "非 HTTPS 下载地址");
            return false;
        }

        // 不覆盖正在执行的审批安装，作用于手动与自动两条路径。
        lock (_store.RequestsLock)
        {
            // A request blocks the upgrade when it is Approved and its cloud execution state is
            // Installing, WaitingForUser or Verifying. A missing CloudExecutionResult does not
            // block. The check runs under RequestsLock.
            if (_store.Requests.Any(r => r.Status == RequestStatus.Approved
                                         && r.CloudExecutionResult?.State is "Installing"
                                            or "WaitingForUser" or "Verifying"))
            {
                // 自动检查：移除已尝试记录，以便下次检查时再次尝试。
                if (!isManual) _attemptedVersions.Remove(manifest.Version);
                SetProgress("failed", 0,
                    "当前有家属审批的软件正在安装，请等待安装完成后再升级。", manifest.Version, "正在执行其他软件安装");
                return false;
            }
        }

        // Installers and their logs are kept in an "updates" folder under the store root.
        var updateDir = Path.Combine(_store.RootPath, "updates");
        Directory.CreateDirectory(updateDir);
        // 版本 / 更新包文件名白名单：只允许文件名安全字符，防止包含分隔符的恶意版本号穿透临时文件名。
        var safeVersion = new string(manifest.Version.Where(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '.').ToArray());
        // safeVersion keeps only letters, digits, '-' and '.'. For example, "2.1/../x" becomes
        // "2.1..x", so the file stays in updateDir.
        var targetPath = Path.Combine(updateDir, $"PellaNia-Setup-{safeVersion}.exe");
        // Bytes go to a .download sibling first and only take the final name after verification
        // passes.
        var tempPath = targetPath + ".download";

        _logger.LogInformation("发现新版本 {Version}，开始下载并校验。", manifest.Version);
        SetProgress("downloading", 5, $"正在下载新版本 v{manifest.Version}…", manifest.Version);

        // 1) 下载到临时文件（real progress: byte-based, throttled）。
        using (var dl = await _http.GetAsync(manifest.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            // The body is streamed (ResponseHeadersRead), so a failed status is caught before
            // anything is written.
            if (!dl.IsSuccessStatusCode)
            {
                SetProgress("failed", 0, $"下载安装包失败（HTTP {(int)dl.StatusCode}）。", manifest.Version, $"HTTP {(int)dl.StatusCode}");
                return false;
            }
            // The Content-Length header is preferred, with the manifest size as fallback. If both
            // are 0 or missing, no byte progress is reported during the download.
            var totalBytes = dl.Content.Headers.ContentLength ?? manifest.FileSize;
            await using var src = await dl.Content.ReadAsStreamAsync(ct);
            // File.Create truncates any partial file left from an earlier attempt.
            await using var dst = File.Create(tempPath);
            var buffer = new byte[81920];
            long received = 0;
            var lastReport = DateTime.UtcNow;

            int read;
            while ((read = await src.ReadAsync(buffer, ct)) > 0)
            {
                await dst.WriteAsync(buffer.AsMemory(0, read), ct);
                received += read;
                // Progress is updated at most once per 200 ms to avoid flooding the view.
                if (totalBytes > 0 && (DateTime.UtcNow - lastReport).TotalMilliseconds >= 200)
                {
                    // The download maps to 5–75%. For example, 30 MB received of 60 MB gives
                    // 30×70/60 = 35, so 40%. Math.Min caps the value at 75 if more bytes arrive
                    // than announced.
                    var pct = 5 + (int)Math.Min(70L, received * 70 / totalBytes); // 5..75 for download
                    var mb = received / 1024.0 / 1024.0;
                    var totalMb = totalBytes / 1024.0 / 1024.0;
                    SetProgress("downloading", pct,
                        $"正在下载 v{manifest.Version}（{mb:F1} / {totalMb:F1} MB）…", manifest.Version);
                    lastReport = DateTime.UtcNow;
                }
            }
        }

        // 2) 校验哈希与签名（real-time SHA-256 + signature steps）。
        SetProgress("verifying", 78, "下载完成，正在核验文件完整性与安全性…", manifest.Version);
        // Verification runs on the temp file, so an unverified package never appears under the
        // final installer name.
        var (valid, reason) = VerifyDownloadedPackage(tempPath, manifest.FileSize, manifest.Sha256,
            manifest.RequireAuthenticode, manifest.ExpectedSignerSubject);
        if (!valid)
        {
            // A rejected package is deleted. Telemetry swallows its own errors, so awaiting it
            // cannot throw here.
            try { File.Delete(tempPath); } catch { /* ignore */ }
            _logger.LogWarning("更新包 {Version} 校验未通过，已中止升级：{Reason}", manifest.Version, reason);
            await ReportTelemetryAsync("Service", "AutoUpdateRejected", reason);
            SetProgress("failed", 0, "安装包安全校验未通过，已中止升级：" + reason, manifest.Version, reason);
            return false;
        }

        // File.Move throws when the target exists, so a leftover installer from an earlier run is
        // overwritten with File.Replace instead.
        if (File.Exists(targetPath))
            File.Replace(tempPath, targetPath, destinationBackupFileName: null);
        else
            File.Move(tempPath, targetPath);

        // 记录升级前的严格保护状态，供升级完成后由 Service 自动恢复。
        var hasPolicy = StrictPolicyController.HasState(_store.RootPath);
        // Restore is needed only when a policy state exists and the mode is "enforced" or
        // "paused". Any other mode skips both disabling and restoring.
        var restoreStrict = hasPolicy
            && (_store.StrictProtection.Mode == "enforced" || _store.StrictProtection.Mode == "paused");
        // The marker is written before protection is lifted. If writing it fails, the error is
        // only logged and the upgrade continues without a recovery marker.
        var statePath = Path.Combine(_store.RootPath, PostUpdateStateFileName);
        var postUpdateState = new PostUpdateState
        {
            FromVersion = Brand.Version,
            TargetVersion = manifest.Version,
            RestoreStrictProtection = restoreStrict,
            RestoreOfficialUpdates = _store.StrictProtection.OfficialUpdatesEnabled,
            PreviousUserSid = _store.StrictProtection.UserSid,
        };
        try
        {
            File.WriteAllText(statePath, JsonSerializer.Serialize(postUpdateState, Json));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "写入升级恢复标记失败");
        }

        // 严格保护开启时自动静默关闭保护，确保升级安装器可覆盖写入所有文件；
        // 安装完成后由 Service 自动恢复保护。
        if (restoreStrict)
        {
            SetProgress("disabling-strict", 86,
                "正在自动关闭严格保护以准备覆盖升级…", manifest.Version);
            _logger.LogInformation("升级前检测到严格保护已开启，正在自动关闭严格保护…");
            try
            {
                // Restore lifts the policy, and the stored status is refreshed inside
                // StrictPolicyLock so other readers see the new mode together with the change.
                var controller = new StrictPolicyController(_store.RootPath);
                StrictPolicyResult restoreResult;
                lock (_store.StrictPolicyLock)
                {
                    restoreResult = controller.Restore();
                    _store.StrictProtection = controller.GetStatus();
                }
                // On failure the marker is deleted so the next start does not attempt a restore,
                // and the upgrade stops before launching anything.
                if (!restoreResult.Success)
                {
                    try { File.Delete(statePath); } catch { /* ignore */ }
                    SetProgress("failed", 0,
                        "自动关闭严格保护失败：" + restoreResult.Message, manifest.Version, restoreResult.Message);
                    return false;
                }
            }
            catch (Exception ex)
            {
                try { File.Delete(statePath); } catch { /* ignore */ }
                _logger.LogWarning(ex, "升级前关闭严格保护异常");
                SetProgress("failed", 0,
                    "自动关闭严格保护异常：" + ex.Message, manifest.Version, ex.Message);
                return false;
            }
        }

        // 3) 静默安装。
        var logPath = Path.Combine(updateDir, $"upgrade-{safeVersion}.log");
        // 95% is the last step this process reports. Completion is reported by
        // HandlePostUpdateRecoveryAsync after the restart.
        SetProgress("installing", 95,
            $"正在静默安装 v{manifest.Version}，软件即将自动重启并恢复保护…", manifest.Version);
        _logger.LogInformation("更新包 {Version} 校验通过，准备静默升级。", manifest.Version);
        // A cancelled delay is ignored here, so the launch still goes ahead.
        try { await Task.Delay(800, ct); } catch { /* ignore */ }

        try
        {
            // Installer output is logged to upgrade-{safeVersion}.log in the updates folder, and
            // no window is shown.
            Process.Start(new ProcessStartInfo
            {
                FileName = targetPath,
                Arguments = $"/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /LOG=\"" + logPath + "\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = updateDir,
            });
        }
        catch
        {
            // 安装器没能启动：不会再有升级后的恢复，这里立即重新开启刚关闭的保护。
            try { File.Delete(statePath); } catch { /* ignore */ }
            // Protection is turned back on with the SID recorded before the upgrade. The original
            // exception is then rethrown: StartManualUpdate's catch reports it on the manual path,
            // and RunAsync logs it on the automatic path.
            if (restoreStrict)
            {
                lock (_store.StrictPolicyLock)
                {
                    var result = StrictPolicy.StrictSetupCommands.QuickEnable(_store.RootPath, postUpdateState.PreviousUserSid);
                    _store.StrictProtection = new StrictPolicyController(_store.RootPath).GetStatus();
                    if (!result.Success) _logger.LogWarning("升级安装器未启动，重新开启严格保护未完成：{Message}", result.Message);
                }
            }
            throw;
        }
        // True means the installer was started, not that the installation finished.
        return true;
    }

    /// <summary>
    /// 升级后自动恢复入口（Service 启动阶段调用）。读取升级前写入的恢复状态：
    /// 1) 拉起 Shell 托盘（恢复提示图标与实时进度展示）；2) 若严格保护升级前已开启，
    /// 自动重新创建保护并提示"已升级至 vX，保护已自动恢复"。
    /// </summary>
    public Task HandlePostUpdateRecoveryAsync(CancellationToken ct)
    {
        // No marker file means there is nothing to recover, so this returns a completed task at
        // once.
        var path = Path.Combine(_store.RootPath, PostUpdateStateFileName);
        if (!File.Exists(path)) return Task.CompletedTask;

        PostUpdateState? state = null;
        try
        {
            state = JsonSerializer.Deserialize<PostUpdateState>(File.ReadAllText(path), Json);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "读取升级恢复标记失败");
        }
        finally
        {
            // The marker is deleted whether or not parsing succeeded, so each marker is acted on
            // at most once.
            try { File.Delete(path); } catch { /* ignore */ }
        }
        // Stale markers are dropped. For example, a marker written 45 minutes ago exceeds the
        // 30-minute window and is ignored.
        if (state is null || DateTime.UtcNow - state.CreatedAtUtc > TimeSpan.FromMinutes(30))
            return Task.CompletedTask;

        _logger.LogInformation("检测到系统已从 v{From} 升级至 v{Current}（目标 v{Target}），开始执行升级后自动恢复…",
            state.FromVersion, Brand.Version, state.TargetVersion);

        // Recovery runs on a background task. If ct is already cancelled, Task.Run never starts
        // the work.
        return Task.Run(async () =>
        {
            // 1) 拉起新版本 Shell 托盘。
            if (state.RelaunchShell)
            {
                // A cancelled delay is ignored, so the shell launch still proceeds.
                try { await Task.Delay(1500, ct); } catch { /* ignore */ }
                // Resolved from the parent of the service's base directory, i.e. a Shell folder
                // alongside the service folder.
                var shellPath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Shell", "PellaNia.Shell.exe"));
                InteractiveShellLauncher.TryLaunch(shellPath, _logger);
            }

            // 2) 严格保护升级前已开启时自动重新开启。
            if (state.RestoreStrictProtection)
            {
                SetProgress("restoring-strict", 96,
                    $"已升级至 v{Brand.Version}，正在自动重新开启严格保护…", Brand.Version);
                try
                {
                    StrictPolicyResult result;
                    lock (_store.StrictPolicyLock)
                    {
                        // Uses the user SID recorded before the upgrade, and refreshes the stored
                        // status under the same lock.
                        result = StrictPolicy.StrictSetupCommands.QuickEnable(_store.RootPath, state.PreviousUserSid);
                        _store.StrictProtection = new StrictPolicyController(_store.RootPath).GetStatus();
                    }
                    if (result.Success)
                    {
                        _logger.LogInformation("升级后严格保护已自动重新开启：{Message}", result.Message);
                        SetProgress("completed", 100,
                            $"✅ 已升级至 v{Brand.Version}，严格保护已自动重新开启。", Brand.Version);
                    }
                    else
                    {
                        _logger.LogWarning("升级后自动开启严格保护未完成：{Message}", result.Message);
                        SetProgress("failed", 0,
                            $"已升级至 v{Brand.Version}，但自动开启保护失败：" + result.Message, Brand.Version, result.Message);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "升级后自动重新开启严格保护异常");
                    SetProgress("failed", 0,
                        $"已升级至 v{Brand.Version}，但自动开启保护异常：" + ex.Message, Brand.Version, ex.Message);
                }
            }
            else
            {
                // When no protection was active before the upgrade, only success is reported.
                SetProgress("completed", 100,
                    $"✅ 已成功升级至 v{Brand.Version}。", Brand.Version);
            }
        }, ct);
    }

    /// <summary>校验下载的安装包：文件大小 → SHA-256 → 可选 Authenticode 签名，与清单一致。</summary>
    internal static (bool Ok, string Reason) VerifyDownloadedPackage(
        string filePath,
        long expectedSize,
        string expectedSha256,
        bool requireAuthenticode,
        string expectedSignerSubject)
    {
        // The checks run in order: existence, size, hash, then signature. The first failing check
        // returns its reason.
        if (!File.Exists(filePath)) return (false, "更新文件不存在");

        var info = new FileInfo(filePath);
        // The size check is skipped when the manifest gives 0 or a negative size.
        if (expectedSize > 0 && info.Length != expectedSize)
            return (false, $"文件大小不匹配（实际 {info.Length}，期望 {expectedSize}）");

        string actualSha;
        using (var stream = File.OpenRead(filePath))
        {
            // ToHexString produces uppercase hex, so the comparison below trims the expected hash
            // and ignores case.
            actualSha = Convert.ToHexString(SHA256.HashData(stream));
        }
        if (!actualSha.Equals(expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
            return (false, "SHA-256 哈希核验失败");

        if (requireAuthenticode)
        {
            // The signature must be Valid and name a signer. The subject check is a
            // case-insensitive substring match and is skipped when no subject is expected.
            var signature = SignatureVerifier.Verify(filePath);
            if (signature.Status != SignatureStatus.Valid || string.IsNullOrWhiteSpace(signature.Signer))
                return (false, $"更新包缺少有效数字签名（{signature.Status}）");

            if (!string.IsNullOrWhiteSpace(expectedSignerSubject)
                && !signature.Signer.Contains(expectedSignerSubject, StringComparison.OrdinalIgnoreCase))
                return (false, "更新包数字签名主体与官方不符");
        }

        return (true, "OK");
    }

    /// <summary>上报单条匿名遥测（异常摘要 + 堆栈短哈希，不含 FamilyKey）。失败吞异常，绝不影响热路径。</summary>
    public async Task ReportTelemetryAsync(string component, string eventType, string errorSummary, string? stackTrace = null)
    {
        try
        {
            var cfg = _store.Config;
            if (string.IsNullOrWhiteSpace(cfg.CloudBaseUrl)
                || (string.IsNullOrWhiteSpace(cfg.FamilyKey) && string.IsNullOrWhiteSpace(cfg.DeviceToken))) return;

            // The fingerprint is the first 16 hex characters of the SHA-256 of the UTF-8 stack, in
            // lowercase. It is empty when no stack is given.
            string stackFp = string.IsNullOrWhiteSpace(stackTrace)
                ? ""
                : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(stackTrace))).Substring(0, 16).ToLowerInvariant();

            var payload = new
            {
                appVersion = Brand.Version,
                osVersion = Environment.OSVersion.VersionString,
                runtimeProfile = StrictCommandRunner.UseHomeBackend ? "Home" : "ProOrOther",
                component,
                eventType,
                errorSummary,
                stackFingerprint = stackFp,
            };
            using var req = BuildAuthRequest(HttpMethod.Post, cfg.CloudBaseUrl.TrimEnd('/') + "/api/telemetry", cfg);
            req.Content = JsonContent.Create(payload, options: Json);
            // A fixed 5-second limit applies regardless of any caller. The response status is not
            // inspected, and every exception is swallowed.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await _http.SendAsync(req, cts.Token);
        }
        catch { /* 遥测上报绝不影响主流程 */ }
    }

    /// <summary>
    /// Each header is added only when its value is set, and both are sent when both exist. The
    /// caller owns and disposes the returned request.
    /// </summary>
    private static HttpRequestMessage BuildAuthRequest(HttpMethod method, string url, AppConfig cfg)
    {
        var req = new HttpRequestMessage(method, url);
        if (!string.IsNullOrWhiteSpace(cfg.FamilyKey))
            req.Headers.TryAddWithoutValidation("X-Family-Key", cfg.FamilyKey);
        if (!string.IsNullOrWhiteSpace(cfg.DeviceToken))
            req.Headers.TryAddWithoutValidation("X-Device-Token", cfg.DeviceToken);
        return req;
    }
}

/*
 * Runs the protection service as a hosted background loop. At start it prepares strict-mode state
 * unless in dry run, then builds the SRP engine, cloud sync, approval manager and watchers. It
 * applies the stored SRP policy once, then starts the pipe, local API, cloud and update tasks. A
 * periodic timer then reloads config, serves the command mailbox when enabled and reconciles
 * automation; on slower cadences it resumes expired maintenance mode, syncs revoked approvals,
 * sweeps expired items and repairs policy drift. All parts share the StateStore, and
 * StrictProtection is written under StrictPolicyLock.
 */
using PellaNia.Core.Cloud;
using PellaNia.Core.Protocol;
using PellaNia.Core.Srp;
using PellaNia.Service.Rpc;
using PellaNia.Service.Runtime;
using PellaNia.Service.StrictPolicy;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.IO.Pipes;
using System.Text.Json;

namespace PellaNia.Service;

/// <summary>
/// 服务宿主：维持策略、托管管道、运行各个监视器。
/// </summary>
public sealed class ServiceWorker : BackgroundService {
    private readonly StateStore _store;
    private readonly ProgramArgs _args;
    private readonly ILogger<ServiceWorker> _logger;
    private readonly ILoggerFactory _loggerFactory;

    public ServiceWorker(StateStore store, ProgramArgs args, ILogger<ServiceWorker> logger,
        ILoggerFactory loggerFactory) {
        _store = store;
        _args = args;
        _logger = logger;
        _loggerFactory = loggerFactory;
    }

    // 防止后台补齐官方更新放行规则的任务重叠运行。
    private int _officialUpdatesRunning;

    /// <summary>
    /// 检测到标记文件时，在后台补齐官方更新放行规则（带跳过守卫）。
    /// </summary>
    private void TryTriggerPendingOfficialUpdates() {
        // The flag file lives in the store root; its presence alone requests the rules, and
        // nothing happens when it is absent.
        string flagFile = Path.Combine(_store.RootPath, "pending-official-updates.flag");
        if (!File.Exists(flagFile)) {
            return;
        }
        // 守卫：如果上一次补齐还在跑，就跳过这一次
        if (Interlocked.Exchange(ref _officialUpdatesRunning, 1) != 0) {
            return;
        }

        // A failed delete is ignored, so the flag stays and a later tick can trigger another run
        // once the guard is released.
        try {
            File.Delete(flagFile); // 开放前先删除标记，免得重复触发
        } catch {
        }

        // Fire-and-forget: the caller returns at once, and the finally block clears the guard
        // whether SetOfficialUpdates succeeds or throws.
        _ = Task.Run(() => {
            try {
                _logger.LogInformation("后台开始静默补齐官方软件更新放行规则…");
                StrictPolicyController ctrl = new(_store.RootPath);
                // 用锁保护对严格策略状态的修改
                lock (_store.StrictPolicyLock) {
                    StrictPolicyResult result = ctrl.SetOfficialUpdates(true);
                    // Refreshing StrictProtection inside the lock keeps it in step with the change
                    // just made, since the timer loop also writes it under this lock.
                    _store.StrictProtection = ctrl.GetStatus();
                    _logger.LogInformation("后台官方更新放行规则补齐结束：{Ok} - {Msg}", result.Success, result.Message);
                }
            } catch (Exception ex) {
                _logger.LogWarning(ex, "后台补齐官方更新放行规则失败");
            } finally {
                Interlocked.Exchange(ref _officialUpdatesRunning, 0);
            }
        });
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken) {
        _logger.LogInformation("PellaNia 服务启动 v{Version}（SRP 干跑：{DryRun}）", Brand.Version, _args.DryRun);
        if (!_args.DryRun) {
            // 加固数据目录的访问控制
            NewSoftwareWatcher.TryHardenDataFolderAcl();
        }

        // 严格模式控制器
        StrictPolicyController? strict = _args.DryRun ? null : new StrictPolicyController(_store.RootPath);
        // strict is null in dry run, which skips every strict-mode step here and in the loop.
        if (strict != null) {
            // The tray program is looked for in a Shell folder beside the base directory, e.g. a
            // base of ...\Service\ resolves to ...\Shell\PellaNia.Shell.exe.
            string shellCheck = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Shell", "PellaNia.Shell.exe"));
            // The AppLocker hash is refreshed only outside console mode, when the shell exists,
            // the home backend is in use and strict state already exists; a failure is logged, not
            // fatal.
            if (!_args.ConsoleMode
                && File.Exists(shellCheck)
                && StrictCommandRunner.UseHomeBackend
                && StrictPolicyController.HasState(_store.RootPath)) {
                StrictPolicyResult shellResult = strict.RefreshHomeShell(shellCheck);
                if (!shellResult.Success) {
                    _logger.LogWarning("无法更新新版托盘程序的 AppLocker 哈希：{Message}", shellResult.Message);
                }
            }
            try {
                // 启动时补做一次到期自动恢复
                strict.TryAutoResumeIfExpired();
            } catch (Exception ex) {
                _logger.LogWarning(ex, "启动时自动恢复维护模式失败");
            }
            // Published after the resume attempt, so the initial status already reflects any
            // expiry handled above.
            _store.StrictProtection = strict.GetStatus();
        }

        // 管道自检：尝试创建一个临时的命名管道服务端实例
        try {
            using NamedPipeServerStream probe = new("PellaNiaPipe-selftest", PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            // The probe pipe is disposed at once by using; a failure is only logged and startup
            // continues.
            _logger.LogInformation("管道自检通过（默认安全描述符可创建）");
        } catch (Exception ex) {
            _logger.LogError(ex, "管道自检失败：当前环境无法创建命名管道服务端");
        }

        // 服务端 SRP 引擎
        SrpEngine srpEngine = new(_store, _args.DryRun);

        // 云端协调器
        CloudSyncService cloud = new(_store, _loggerFactory.CreateLogger<CloudSyncService>(), new HttpClient());
        ApprovalManager approval = new(_store, srpEngine, cloud,
            _loggerFactory.CreateLogger<ApprovalManager>());
        CloudAutomaticCoordinator automatic = new(_store, _loggerFactory.CreateLogger<CloudAutomaticCoordinator>());
        // A cloud decision is applied to approvals first, then the automatic coordinator
        // reconciles against the updated state.
        cloud.OnDecision = decision => {
            approval.ApplyCloudDecision(decision);
            automatic.Reconcile();
        };

        // 监视器
        ProcessWatchdog watchdog = new(_store, approval, _loggerFactory.CreateLogger<ProcessWatchdog>());
        SrpBlockListener srpBlockListener = new(_store, approval,
            _loggerFactory.CreateLogger<SrpBlockListener>());
        using AppLockerBlockListener appLockerBlockListener = new(_store,
            _loggerFactory.CreateLogger<AppLockerBlockListener>());
        NewSoftwareWatcher newWatcher = new(_store, approval, cloud,
            _loggerFactory.CreateLogger<NewSoftwareWatcher>());

        // 守护组件
        AutoUpdateService autoUpdater = new(_store, _loggerFactory.CreateLogger<AutoUpdateService>(), new HttpClient());

        // 允许远程请求触发一次“立即检查更新”。
        cloud.OnRemoteUpdateRequested = async () => {
            // CancellationToken.None lets a remote check finish even while the service is
            // stopping; the returned tuple is (started, message).
            var check = await autoUpdater.CheckOnlyAsync(CancellationToken.None);
            if (!check.HasUpdate) {
                return (false, "当前已是最新版本 v" + check.CurrentVersion + "，无需升级。");
            }
            autoUpdater.StartManualUpdate();
            return (true, "发现新版本 v" + check.LatestVersion + "，正在自动关闭保护并升级重启…");
        };
        PipeDispatcher dispatcher = new(_store, srpEngine, approval, cloud,
            _loggerFactory.CreateLogger<PipeDispatcher>(), autoUpdater);

        // 严格模式启用时，启动后先做一次强制清理
        if (strict != null) {
            // Runs before the pipe server and API are started; the timer loop later repeats it
            // with all: false.
            dispatcher.SweepStrictCode(all: true);
        }

        PipeServer pipeServer = new(dispatcher, _loggerFactory.CreateLogger<PipeServer>());
        LocalApiServer apiServer = new(dispatcher, _loggerFactory.CreateLogger<LocalApiServer>());

        // 启动时按持久化列表应用一次 SRP 策略
        SrpPolicyApplier.ApplyResult periodicInitial = srpEngine.Apply();
        // Counts come from the initial Apply just above.
        _logger.LogInformation("策略同步：写入 {Written} 保留 {Kept} 删除 {Removed}（保护：{Enabled}）",
            periodicInitial.Written, periodicInitial.Kept, periodicInitial.Removed, _store.Config.ProtectionEnabled);
        // Polls once now; further polls happen on the one-minute cadence inside the loop.
        newWatcher.PollOnce();
        watchdog.Start();
        srpBlockListener.Start();
        // Started only when strict mode is enforced; the loop may start it later after a mode
        // change.
        if (_store.StrictEnforced) {
            appLockerBlockListener.Start();
        }

        automatic.Reconcile();
        // Only cloudTask is awaited at shutdown; updateTask and the post-update recovery task are
        // not observed.
        Task cloudTask = Task.Run(() => cloud.RunAsync(stoppingToken), stoppingToken);
        Task updateTask = _args.DryRun ? Task.CompletedTask : Task.Run(() => autoUpdater.RunAsync(stoppingToken), stoppingToken);
        if (!_args.DryRun) {
            _ = autoUpdater.HandlePostUpdateRecoveryAsync(stoppingToken);
        }
        // Run is not awaited, so the timer loop below begins as soon as it returns.
        pipeServer.Run(stoppingToken);
        try {
            apiServer.Start();
        } catch (Exception ex) {
            _logger.LogError(ex, "本地 API 启动失败，Shell 将无法通信");
        }

        // 后台命令通道：只有严格模式控制器存在且不在控制台模式下才开启
        bool commandChannelActive = !_args.DryRun && strict != null && !_args.ConsoleMode;
        // Both flags hold the same value; commandChannelAvailable picks the tick period and
        // snapshot divisor, commandChannelActive picks the loop branch.
        bool commandChannelAvailable = commandChannelActive;
        // Period in seconds: 1 with the command channel, 5 without.
        int commandChannelFastTicks = commandChannelAvailable ? 1 : 5; // 命令通道启用时 1 秒一个 tick，否则 5 秒
        using PeriodicTimer timer = new(TimeSpan.FromSeconds(commandChannelFastTicks));
        int tick = 0;
        try {
            // On cancellation WaitForNextTickAsync throws OperationCanceledException, which is
            // caught below so the shutdown steps still run.
            while (await timer.WaitForNextTickAsync(stoppingToken)) {
                tick++;
                // 另一个进程（重置守护人密码、应急恢复）改写 config.json 后，下一个 tick 就读入。
                try {
                    // Only these three exception types are logged and retried next tick; any other
                    // exception leaves the loop and ExecuteAsync.
                    if (_store.ReloadConfigIfChanged()) {
                        _logger.LogInformation("config.json 已被其他进程修改，已重新读入");
                    }
                } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) {
                    _logger.LogWarning(ex, "重新读入 config.json 失败，将在下一轮重试");
                }
                // 命令通道启用时优先响应命令，只偶尔做一次过期恢复检查和漂移扫描。
                if (commandChannelActive) {
                    try {
                        // 先处理命令通道的待办请求
                        HomeAdminTransport.ProcessPending(_store.RootPath,
                            static args => StrictCommandRunner.Execute(args, true));
                    } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) {
                        // Mailbox errors are logged only on every 15th tick, about once per 15
                        // seconds at the 1-second period.
                        if (tick % 15 == 0) {
                            _logger.LogWarning(ex, "策略管理信箱通道不可用");
                        }
                    }
                    TryTriggerPendingOfficialUpdates();
                    // 每 5 个 tick 做一次自动化协调
                    if (tick % 5 == 0) {
                        automatic.Reconcile();
                    }
                    // 每 15 个 tick 做一次过期恢复检查和漂移校验
                    if (tick % 15 != 0) {
                        // With the command channel the full checks below therefore run on ticks
                        // 15, 30, 45 and so on.
                        continue;
                    }
                } else {
                    // 非命令通道：每个 tick 协调一次，每 3 个 tick 做一次完整检查
                    automatic.Reconcile();
                    // Without it the full checks run on ticks 3, 6, 9 and so on, i.e. every 15
                    // seconds at the 5-second period.
                    if (tick % 3 != 0) {
                        continue;
                    }
                }

                // 严格模式：检查维护模式是否自动到期
                int snapshotTick = commandChannelAvailable ? tick / 15 : tick / 3;
                // snapshotTick counts full-check rounds, one per 15 seconds in both modes: tick 60
                // with the channel and tick 12 without both give 4, so the %4 block runs each
                // minute and the %20 block every five minutes.
                if (strict != null) {
                    // Taken before the resume so a Mode change can be detected after the lock is
                    // released.
                    var strictBeforeResume = _store.StrictProtection;
                    lock (_store.StrictPolicyLock) {
                        try {
                            var resumeResult = strict.TryAutoResumeIfExpired();
                            if (resumeResult != null && resumeResult.Success) {
                                _logger.LogInformation("维护模式已到期自动恢复：{Message}", resumeResult.Message);
                            }
                        } catch (Exception ex) {
                            _logger.LogWarning(ex, "维护模式自动恢复异常");
                        }
                        _store.StrictProtection = strict.GetStatus();
                    }
                    // When the mode changed, SRP is reapplied and the AppLocker listener is
                    // started if strict mode is now enforced.
                    if (strictBeforeResume.Mode != _store.StrictProtection.Mode) {
                        // 模式变化后重新应用策略
                        srpEngine.Apply();
                        if (_store.StrictEnforced) {
                            appLockerBlockListener.Start();
                        }
                    }
                }
                // 同步被撤销的运行许可，并做过期清理
                if (snapshotTick % 4 == 0) {
                    try {
                        // strict is null in dry run, where only the approval sweep and the poll
                        // below still run.
                        strict?.SynchronizeRevokedApprovals(_store);
                    } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or JsonException) {
                        _logger.LogWarning(ex, "同步撤销的运行许可失败，将在下一轮重试");
                    }
                    if (strict != null) {
                        dispatcher.SweepStrictCode(all: false);
                    }
                    approval.SweepExpired();
                    newWatcher.PollOnce();
                }
                if (snapshotTick % 20 == 0) {
                    // 漂移校验
                    SrpPolicyApplier.ApplyResult drifted = srpEngine.Verify();
                    // Verify only reports; Apply is called only when at least one problem is
                    // found.
                    if (drifted.Problems.Count > 0) {
                        _logger.LogWarning("检测到策略漂移（{Count} 项），自动恢复", drifted.Problems.Count);
                        srpEngine.Apply();
                    }
                }
            }
        } catch (OperationCanceledException) {
        }

        _logger.LogInformation("PellaNia 服务停止");
        watchdog.Dispose();
        srpBlockListener.Dispose();
        // Awaits the cloud loop, which ends through the same stoppingToken, with its exceptions
        // ignored.
        await cloudTask.TrySafe();
    }
}

internal static class TaskExtensions {
    /// <summary>
    /// 等待任务结束并吞掉其异常（用于服务退出前的安静收尾）。
    /// </summary>
    public static async Task TrySafe(this Task task) {
        // Cancellation and every other exception are swallowed, so the caller never sees the
        // task's fault.
        try { await task; } catch (OperationCanceledException) { } catch (Exception) { }
    }
}

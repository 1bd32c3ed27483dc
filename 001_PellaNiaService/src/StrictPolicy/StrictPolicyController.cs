using System.Diagnostics;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using PellaNia.Core.Models;
using PellaNia.Core.Protocol;
using PellaNia.Core.Security;
using PellaNia.Core.Store;
using PellaNia.Service.Runtime;

namespace PellaNia.Service.StrictPolicy;

/// <summary>
/// AppLocker 严格保护的控制器。策略的每一次改动都先把新策略写成待定（PendingPolicy），
/// 交给 Windows 后再确认为当前策略，中途中断可以用 RecoverPending 接受或回滚。
/// 普通版通过 AppLocker cmdlet 写本机策略，家庭版通过 HomeAppLockerStore 写 CSP。
/// </summary>
public sealed class StrictPolicyController
{
    private const string StateName = "strict-applocker-state.json";
    private const string PolicyName = "strict-applocker-policy.xml";
    private const string PendingName = "strict-applocker-pending.xml";
    private const string OriginalName = "strict-applocker-original.xml";
    private const string LockName = "strict-applocker.lock";
    private const string PauseName = "maintenance-pause.json";
    private const string AddedFilesName = "strict-setup-added.json";
    private const string EmptyPolicy = "<AppLockerPolicy Version=\"1\" />";

    private readonly string _root;

    public StrictPolicyController(string root) => _root = root;

    /// <summary>
    /// 状态文件。Mode：audit、enforced、paused；ApprovedFiles 记录按哈希放行的文件，RunPermits 记录运行许可。
    /// </summary>
    private sealed record State(
        string Mode,
        string UserSid,
        string? PendingPolicy,
        bool Home,
        bool SingleAccount = false,
        bool OfficialUpdatesEnabled = false,
        List<string>? ApprovedFiles = null,
        Dictionary<string, string>? RunPermits = null);

    private sealed record Pause(DateTime PausedAtUtc, DateTime UntilUtc);

    public sealed record BackupView(string Id, DateTime CreatedAtUtc, string Mode, int RuleCount);

    public sealed record AuditFinding(string Path, int Count, DateTime LastSeenUtc);

    private string StatePath => Path.Combine(_root, StateName);
    private string PolicyPath => Path.Combine(_root, PolicyName);
    private string PausePath => Path.Combine(_root, PauseName);
    private string Backups => Path.Combine(_root, "backups");

    public static bool HasState(string root) => File.Exists(Path.Combine(root, StateName));

    /// <summary>受保护的账户本身是管理员（单账户即装即用模式）。</summary>
    public static bool IsSingleAccountState(string root)
    {
        try { return ReadState(root)?.SingleAccount == true; }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// PowerShell also treats the curly single quotes U+2018 to U+201B as quote characters, so each
    /// is doubled like the ASCII one. Example: O'Brien becomes 'O''Brien'.
    /// </summary>
    public static string QuotePowerShell(string value) =>
        "'" + value.Replace("'", "''").Replace("\u2018", "\u2018\u2018").Replace("\u2019", "\u2019\u2019")
            .Replace("\u201A", "\u201A\u201A").Replace("\u201B", "\u201B\u201B") + "'";

    /// <summary>
    /// 官方更新放行条件：发布者、产品、文件名都精确（无通配符），版本从已装版本起向上不限。
    /// </summary>
    public static bool IsPreciseUpdateCondition(XElement condition)
    {
        if (condition.Name != "FilePublisherCondition") return false;
        static bool Exact(string? value) => !string.IsNullOrWhiteSpace(value) && value.IndexOfAny(['*', '?']) < 0;
        var range = condition.Element("BinaryVersionRange");
        return Exact((string?)condition.Attribute("PublisherName")) && Exact((string?)condition.Attribute("ProductName")) &&
               Exact((string?)condition.Attribute("BinaryName")) && condition.Elements().Count() == 1 && range is not null &&
               Version.TryParse((string?)range.Attribute("LowSection"), out _) && (string?)range.Attribute("HighSection") == "*";
    }

    /// <summary>
    /// 运行 Windows PowerShell 脚本并返回标准输出；退出码非 0 或超时抛出 InvalidOperationException。
    /// includeStartupApplications 时先把开机启动项中的程序路径放进 $StartupApplications。
    /// </summary>
    public static string? PowerShell(string script, bool includeStartupApplications, int timeoutMilliseconds)
    {
        // 'Stop' turns non-terminating cmdlet errors into failures, so they show up as a non-zero
        // exit code. Output is UTF-8 without BOM to match StandardOutputEncoding.
        var prelude = new StringBuilder("$ErrorActionPreference = 'Stop'\n[Console]::OutputEncoding = [Text.UTF8Encoding]::new($false)\n");
        if (includeStartupApplications)
        {
            prelude.Append("""
                $StartupApplications = @(foreach ($key in @('HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Run',
                    'HKLM:\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run')) {
                    $item = Get-ItemProperty -Path $key -ErrorAction SilentlyContinue
                    if ($item) { foreach ($p in $item.PSObject.Properties) { if ($p.Name -notlike 'PS*') {
                        $value = [Environment]::ExpandEnvironmentVariables([string]$p.Value)
                        $path = if ($value.StartsWith('"')) { $value.Substring(1, $value.IndexOf('"', 1) - 1) } else { ($value -split ' ')[0] }
                        if ($path -and (Test-Path -LiteralPath $path -PathType Leaf)) { (Resolve-Path -LiteralPath $path).ProviderPath } } } }
                })

                """);
        }
        // -EncodedCommand takes Base64 of UTF-16LE text, which is what Encoding.Unicode produces.
        // This avoids quoting the script on the command line.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(prelude + script));
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"))
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var arg in new[] { "-NoLogo", "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-EncodedCommand", encoded })
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start) ?? throw new InvalidOperationException("无法启动 Windows PowerShell。");
        // Both streams are read asynchronously before waiting. Otherwise a child that fills one
        // pipe buffer would block and only end by the timeout.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(timeoutMilliseconds))
        {
            // Kill(true) also ends child processes. InvalidOperationException means the process
            // already exited.
            try { process.Kill(true); } catch (InvalidOperationException) { }
            throw new InvalidOperationException("Windows PowerShell 执行超时。");
        }
        // This waits again without a timeout so the exit is fully processed before ExitCode and
        // the stream results are read.
        process.WaitForExit();
        if (process.ExitCode != 0)
        {
            var message = error.Result.Trim();
            throw new InvalidOperationException(message.Length > 0 ? message : $"Windows PowerShell 执行失败（退出码 {process.ExitCode}）。");
        }
        return output.Result;
    }

    public StrictPolicyView GetStatus()
    {
        try
        {
            var state = ReadState(_root);
            // No state file is reported as "legacy".
            if (state is null) return new StrictPolicyView("legacy");
            var pause = ReadPause();
            // The pause end time is reported only while paused.
            return new StrictPolicyView(state.Mode, state.UserSid, null, state.OfficialUpdatesEnabled,
                state.PendingPolicy is not null, state.Mode == "paused" ? pause?.UntilUtc : null);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new StrictPolicyView("error", null, "严格保护状态无法读取：" + ex.Message);
        }
    }

    /// <summary>维护暂停到期时自动恢复拦截；没有到期的暂停返回 null。</summary>
    public StrictPolicyResult? TryAutoResumeIfExpired()
    {
        var state = ReadState(_root);
        if (state?.Mode != "paused") return null;
        var pause = ReadPause();
        // A missing pause file counts as expired and resumes at once. This path skips the caller
        // check because it is driven by expiry, not by a person.
        if (pause is not null && pause.UntilUtc > DateTime.UtcNow) return null;
        return ResumeFromMaintenance(requireAuthorizedCaller: false);
    }

    public StrictPolicyResult PauseForMaintenance(int minutes)
    {
        // Allowed range is 1 to 1440 minutes.
        if (minutes is < 1 or > 24 * 60) return Fail("暂停时长须在 1 分钟到 24 小时之间。");
        return Change(state =>
        {
            if (state.Mode != "enforced") throw new InvalidOperationException("只有正在拦截时才能暂停。");
            var policy = LoadPolicy();
            SetEnforcement(policy, "AuditOnly");
            var until = DateTime.UtcNow.AddMinutes(minutes);
            new JsonStore<Pause>(PausePath).Save(new Pause(DateTime.UtcNow, until));
            Install(state, policy, "paused");
            return $"已暂停拦截 {minutes} 分钟，到期自动恢复（{until.ToLocalTime():HH:mm}）。";
        });
    }

    /// <summary>requireAuthorizedCaller：由家属操作恢复时，调用进程须是系统服务或提升的管理员。</summary>
    public StrictPolicyResult ResumeFromMaintenance(bool requireAuthorizedCaller)
    {
        if (requireAuthorizedCaller && !IsAuthorizedCaller()) return Fail("恢复拦截需要守护服务或管理员权限。");
        return Change(state =>
        {
            if (state.Mode != "paused") throw new InvalidOperationException("当前没有暂停中的维护。");
            var policy = LoadPolicy();
            SetEnforcement(policy, "Enabled");
            Install(state, policy, "enforced");
            // The pause file is deleted only after Install succeeds. If Install fails the mode
            // stays paused with its old end time, so auto-resume tries again.
            File.Delete(PausePath);
            return "已恢复严格保护拦截。";
        });
    }

    public StrictPolicyResult Audit(string sid, string policyPath, bool administrator = false)
    {
        if (HasState(_root)) return Fail("请先恢复上一次设置，再重新确认白名单。");
        try
        {
            using var _ = Lock();
            var policy = XDocument.Load(policyPath);
            var home = StrictCommandRunner.UseHomeBackend;
            // 第一次设置前记下原有策略，恢复时还原。家庭版只有本软件写 CSP，恢复即清空。
            if (home) HomeAppLockerStore.RequireUnmanaged();
            var original = home ? EmptyPolicy : PowerShell("Get-AppLockerPolicy -Local -Xml", false, 20000);
            // Empty or whitespace output from Get-AppLockerPolicy is stored as the empty policy,
            // so Restore always has XML to apply.
            File.WriteAllText(Path.Combine(_root, OriginalName), string.IsNullOrWhiteSpace(original) ? EmptyPolicy : original);
            SetEnforcement(policy, "AuditOnly");
            Install(new State("audit", sid, null, home, administrator), policy, "audit");
            return Ok("已进入试用检查：只记录不拦截，确认无误后再开启拦截。");
        }
        catch (Exception ex) when (IsPolicyFailure(ex))
        {
            return Fail("试用检查未能开启：" + ex.Message);
        }
    }

    public StrictPolicyResult Enforce() => Change(state =>
    {
        // Enforce also accepts "enforced" so the policy can be re-applied. It refuses "paused",
        // which goes through ResumeFromMaintenance.
        if (state.Mode is not ("audit" or "enforced")) throw new InvalidOperationException("请先完成试用检查。");
        var policy = LoadPolicy();
        SetEnforcement(policy, "Enabled");
        Install(state, policy, "enforced");
        return "严格保护已开启拦截。";
    });

    /// <summary>还原设置前的策略，并删除全部严格保护状态。</summary>
    public StrictPolicyResult Restore()
    {
        if (!HasState(_root)) return Ok("严格保护未开启。");
        try
        {
            using var _ = Lock();
            var state = ReadState(_root)!;
            var originalPath = Path.Combine(_root, OriginalName);
            var original = File.Exists(originalPath) ? File.ReadAllText(originalPath) : EmptyPolicy;
            // Windows is restored first. The state files are deleted only after that succeeds, so
            // a failed restore can be retried.
            ApplyToWindows(original, state.Home);
            // Backups and the setup-added list are not in this list and stay on disk.
            foreach (var name in new[] { StateName, PolicyName, PendingName, OriginalName, PauseName })
                File.Delete(Path.Combine(_root, name));
            return Ok("已恢复原来的应用控制设置。");
        }
        catch (Exception ex) when (IsPolicyFailure(ex))
        {
            return Fail("恢复未完成：" + ex.Message);
        }
    }

    public StrictPolicyResult SetOfficialUpdates(bool enable) => Change(state =>
    {
        var policy = LoadPolicy();
        var deny = HomeAppLockerRules.FindDeny(policy, "Exe");
        // All publisher exceptions in the Exe deny rule are removed first. Enabling rebuilds them
        // from the current approved EXE files, and disabling leaves none.
        deny.Element("Exceptions")?.Elements("FilePublisherCondition").Remove();
        if (enable)
        {
            // Only approved EXE files that still exist are looked up for publisher data.
            var files = ApprovedPaths(state).Where(path => Path.GetExtension(path).Equals(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(path)).ToArray();
            foreach (var condition in PublisherConditions(files))
                HomeAppLockerRules.AddException(deny, condition);
        }
        // An Exceptions element left with no children is removed.
        if (deny.Element("Exceptions") is { HasElements: false } empty) empty.Remove();
        Install(state with { OfficialUpdatesEnabled = enable }, policy, state.Mode);
        return enable ? "已开启官方软件更新放行。" : "已关闭官方软件更新放行。";
    });

    /// <summary>新版托盘程序的哈希加入家庭版策略，老人账户仍能打开托盘。</summary>
    public StrictPolicyResult RefreshHomeShell(string exe) => Change(state =>
    {
        var policy = LoadPolicy();
        using var stream = StrictDirectory.OpenInstalledExecutable(exe);
        HomeAppLockerRules.AddCapturedHashes(policy, [HomeAppLockerRules.FileHash(stream, exe)]);
        Install(state, policy, state.Mode);
        return "托盘程序的运行规则已更新。";
    });

    /// <summary>放行一个获批的已安装程序（按文件哈希）。</summary>
    public StrictPolicyResult AllowRun(InstallRequest request) => Change(state =>
    {
        if (!request.RunOnly || request.UserSid != state.UserSid) throw new InvalidOperationException("这份运行申请不属于受保护账户。");
        var policy = LoadPolicy();
        using var stream = StrictDirectory.OpenInstalledExecutable(request.FilePath);
        var condition = HomeAppLockerRules.FileHash(stream, request.FilePath);
        HomeAppLockerRules.AddCapturedHashes(policy, [condition]);
        // The dictionary is copied so the old state is not altered. The same request id overwrites
        // its earlier hash.
        var permits = new Dictionary<string, string>(state.RunPermits ?? new()) { [request.Id] = HomeAppLockerRules.HashData(condition) };
        Install(state with { RunPermits = permits }, policy, state.Mode);
        return "已允许运行：" + Path.GetFileName(request.FilePath);
    });

    public StrictPolicyResult AllowInstalled(InstallRequest request, IReadOnlyList<string> paths, IReadOnlyDictionary<string, string>? hashes = null) => Change(state =>
    {
        if (request.UserSid != state.UserSid) throw new InvalidOperationException("这份安装申请不属于受保护账户。");
        // An empty list is rejected, and every path must end in .exe.
        if (paths.Count == 0 || paths.Any(path => !Path.GetExtension(path).Equals(".exe", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("只能放行已安装的 EXE 程序。");
        var full = paths.Select(Path.GetFullPath).ToArray();
        if (hashes is not null)
        {
            foreach (var path in full)
            {
                // A path missing from the hash map counts as changed. The hex comparison ignores
                // case.
                if (!hashes.TryGetValue(path, out var expected) || !CryptoUtil.Sha256FileSync(path).Equals(expected, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("已装程序在核验后发生变化：" + path);
            }
        }
        var policy = LoadPolicy();
        // The installer is passed only if it still exists.
        var installer = File.Exists(request.FilePath) ? request.FilePath : null;
        var added = HomeAppLockerRules.AddInstalled(policy, state.UserSid, full, installer, _root);
        Install(state with { ApprovedFiles = [.. ApprovedPaths(state).Concat(full).Distinct(StringComparer.OrdinalIgnoreCase)] }, policy, state.Mode);
        return $"已放行 {added} 个已安装程序。";
    });

    /// <summary>开通码安装期间，放行（或收回）暂存区里这一个安装包的路径。</summary>
    public StrictPolicyResult SetCodeInstallPath(string sid, string path, bool enabled) => Change(state =>
    {
        if (sid != state.UserSid) throw new InvalidOperationException("安装许可不属于受保护账户。");
        // Anything other than .msi goes into the Exe rule collection.
        var type = Path.GetExtension(path).Equals(".msi", StringComparison.OrdinalIgnoreCase) ? "Msi" : "Exe";
        var policy = LoadPolicy();
        // Install runs only when the rule set actually changed.
        if (HomeAppLockerRules.SetCodeInstallPath(policy, type, path, enabled)) Install(state, policy, state.Mode);
        return enabled ? "已临时放行获批安装包。" : "已收回安装包的临时放行。";
    });

    public StrictPolicyResult AddExistingSoftware(InstalledSoftwareInventory.Snapshot snapshot, bool enforceImmediately, bool enableOfficialUpdates)
    {
        var result = Change(state =>
        {
            if (snapshot.UserSid != state.UserSid) throw new InvalidOperationException("软件清单不属于受保护账户。");
            var policy = LoadPolicy();
            var files = snapshot.Entries.SelectMany(entry => entry.Files).ToArray();
            HomeAppLockerRules.AddCapturedHashes(policy, files.Select(file => XElement.Parse(file.Condition)));
            HomeAppLockerRules.AddPackages(policy, snapshot.Entries.Select(entry => entry.Package).OfType<InstalledSoftwareInventory.PackageIdentity>()
                .Where(package => !HasPackage(policy, package)).Select(package => (package.Publisher, package.Name)));
            var approved = ApprovedPaths(state).Concat(files.Select(file => file.Path)).Distinct(StringComparer.OrdinalIgnoreCase);
            // Only audit is promoted to enforced. A paused or enforced mode is left as it is.
            if (enforceImmediately && state.Mode == "audit") SetEnforcement(policy, "Enabled");
            Install(state with { ApprovedFiles = [.. approved] }, policy, enforceImmediately && state.Mode == "audit" ? "enforced" : state.Mode);
            return $"已放行 {snapshot.Entries.Count} 款现有软件。";
        });
        // Official updates are turned on in a separate change after the first one is committed. If
        // that second step fails, the added software stays.
        return result.Success && enableOfficialUpdates ? SetOfficialUpdates(true) : result;
    }

    public StrictPolicyResult RevokeExistingSoftware(InstalledSoftwareInventory.Snapshot selection, InstalledSoftwareInventory.Snapshot snapshot) => Change(state =>
    {
        // The selection must come from the same scan as the snapshot.
        if (selection.ScanId != snapshot.ScanId || selection.UserSid != state.UserSid) throw new InvalidOperationException("软件清单不属于受保护账户。");
        var files = selection.Entries.SelectMany(entry => entry.Files).ToArray();
        var data = files.Select(file => HomeAppLockerRules.HashData(XElement.Parse(file.Condition))).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var policy = LoadPolicy();
        var removed = RemoveHashes(policy, data);
        foreach (var package in selection.Entries.Select(entry => entry.Package).OfType<InstalledSoftwareInventory.PackageIdentity>())
        {
            var conditions = PackageConditions(policy, package).ToList();
            conditions.Remove();
            removed += conditions.Count;
        }
        var paths = files.Select(file => file.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        Install(state with { ApprovedFiles = [.. ApprovedPaths(state).Where(path => !paths.Contains(path))] }, policy, state.Mode);
        return $"已收回 {removed} 条运行规则。";
    });

    /// <summary>运行许可被收回（申请不再是“已允许运行”）后，把对应哈希移出策略。</summary>
    public void SynchronizeRevokedApprovals(StateStore store)
    {
        var state = ReadState(_root);
        if (state?.RunPermits is not { Count: > 0 } permits) return;
        Dictionary<string, string> revoked;
        lock (store.RequestsLock)
            revoked = permits.Where(pair => store.FindRequest(pair.Key)?.Status is not (RequestStatus.RunAllowed or RequestStatus.Pending))
                .ToDictionary(pair => pair.Key, pair => pair.Value);
        if (revoked.Count == 0) return;
        // revoked was computed from the state read above. The change itself filters against the
        // state read under the policy lock.
        var result = Change(current =>
        {
            var policy = LoadPolicy();
            // A hash leaves the policy only if no remaining permit still uses it. Two requests for
            // the same file share one hash.
            var still = (current.RunPermits ?? new()).Where(pair => !revoked.ContainsKey(pair.Key)).ToDictionary(pair => pair.Key, pair => pair.Value);
            RemoveHashes(policy, revoked.Values.Where(hash => !still.ContainsValue(hash)).ToHashSet(StringComparer.OrdinalIgnoreCase));
            Install(current with { RunPermits = still }, policy, current.Mode);
            return $"已收回 {revoked.Count} 个运行许可。";
        });
        // This throws so the caller sees the failure instead of getting a result object back.
        if (!result.Success) throw new InvalidOperationException(result.Message);
    }

    public StrictPolicyResult SavePolicyBackup() => Change(state =>
    {
        Directory.CreateDirectory(Backups);
        StrictDirectory.RequireTrusted(Backups);
        var id = Guid.NewGuid().ToString("N");
        // Copy without overwrite, under a fresh GUID name.
        File.Copy(PolicyPath, Path.Combine(Backups, id + ".xml"));
        new JsonStore<BackupView>(Path.Combine(Backups, id + ".json")).Save(new BackupView(id, DateTime.UtcNow, state.Mode, RuleCount(LoadPolicy())));
        return "已保存策略备份：" + id;
    });

    public List<BackupView> ListBackups()
    {
        if (!Directory.Exists(Backups)) return [];
        // Only GUID-named metadata files that have a matching .xml count as backups.
        return Directory.EnumerateFiles(Backups, "*.json")
            .Where(file => Guid.TryParseExact(Path.GetFileNameWithoutExtension(file), "N", out _) && File.Exists(Path.ChangeExtension(file, ".xml")))
            .Select(file => JsonSerializer.Deserialize<BackupView>(File.ReadAllText(file)))
            .OfType<BackupView>().OrderByDescending(backup => backup.CreatedAtUtc).ToList();
    }

    /// <summary>列出恢复某个备份会新增和移除的放行规则。</summary>
    public string PreviewBackupRestore(string id)
    {
        var current = Exceptions(LoadPolicy());
        var backup = Exceptions(XDocument.Load(BackupPath(id)));
        var added = backup.Except(current).ToArray();
        var removed = current.Except(backup).ToArray();
        var lines = new List<string> { $"恢复备份 {id} 将新增 {added.Length} 条、移除 {removed.Length} 条放行规则。" };
        lines.AddRange(added.Select(item => "+ " + item));
        lines.AddRange(removed.Select(item => "- " + item));
        return string.Join(Environment.NewLine, lines);
    }

    public StrictPolicyResult RestorePolicyBackup(string id, bool confirmOverwrite)
    {
        if (!confirmOverwrite) return Fail("恢复备份会覆盖当前策略，请确认后再恢复。");
        return Change(state =>
        {
            var policy = XDocument.Load(BackupPath(id));
            // 备份可能取自试用检查或维护暂停，按当前状态的模式设定拦截方式。
            SetEnforcement(policy, state.Mode == "enforced" ? "Enabled" : "AuditOnly");
            Install(state, policy, state.Mode);
            return "已恢复策略备份：" + id;
        });
    }

    /// <summary>上一次策略改动中断时：rollback 重新写入原策略，否则接受待定策略。</summary>
    public StrictPolicyResult RecoverPending(bool rollback) => Change(state =>
    {
        if (state.PendingPolicy is not { } pending) throw new InvalidOperationException("没有未完成的策略操作。");
        // Windows may hold either the old or the new policy after an interruption. Rolling back
        // (or finding the pending file gone) re-applies the last confirmed policy file so both
        // agree again.
        if (rollback || !File.Exists(pending))
        {
            var policy = LoadPolicy();
            ApplyToWindows(policy.ToString(SaveOptions.DisableFormatting), state.Home);
            File.Delete(pending);
            WriteState(state with { PendingPolicy = null });
            return "已回滚到上一次确认的策略。";
        }
        // Accepting runs the full Install again with the pending document, so it is re-validated
        // and re-applied rather than trusted as already being in Windows.
        Install(state with { PendingPolicy = null }, XDocument.Load(pending), state.Mode);
        return "已接受未完成的策略改动。";
    }, allowPending: true);

    /// <summary>试用检查期间 AppLocker 记录的“本会被拦截”的程序。</summary>
    public List<AuditFinding> ReadAuditFindings()
    {
        var state = ReadState(_root) ?? throw new InvalidOperationException("严格保护未开启。");
        var output = PowerShell($$"""
            $events = @(foreach ($log in @('Microsoft-Windows-AppLocker/EXE and DLL','Microsoft-Windows-AppLocker/MSI and Script')) {
                Get-WinEvent -LogName $log -MaxEvents 5000 -ErrorAction SilentlyContinue | Where-Object {
                    $_.Id -in @(8003, 8006) -and $_.UserId.Value -eq {{QuotePowerShell(state.UserSid)}} }
            })
            $rows = @($events | Group-Object { ([xml]$_.ToXml()).Event.UserData.RuleAndFileData.FullFilePath } | ForEach-Object {
                [pscustomobject]@{ Path = $_.Name; Count = $_.Count; LastSeenUtc = ($_.Group | Sort-Object TimeCreated -Descending)[0].TimeCreated.ToUniversalTime().ToString('o') }
            })
            [Console]::Write((ConvertTo-Json -InputObject $rows -Compress))
            """, false, 30000);
        // Empty output yields an empty list.
        return JsonSerializer.Deserialize<List<AuditFinding>>(string.IsNullOrWhiteSpace(output) ? "[]" : output) ?? [];
    }

    private StrictPolicyResult Change(Func<State, string> change, bool allowPending = false)
    {
        try
        {
            using var _ = Lock();
            var state = ReadState(_root) ?? throw new InvalidOperationException("严格保护未开启。");
            // While a change is unfinished, every other change is refused. Only RecoverPending
            // passes allowPending.
            if (state.PendingPolicy is not null && !allowPending)
                throw new InvalidOperationException("上一次策略操作未完成，请先处理未完成的操作。");
            return Ok(change(state));
        }
        catch (Exception ex) when (IsPolicyFailure(ex))
        {
            return Fail(ex.Message);
        }
    }

    /// <summary>待定 → 交给 Windows → 确认为当前策略。</summary>
    private void Install(State state, XDocument policy, string mode)
    {
        HomeAppLockerRules.Validate(policy, state.UserSid, _root);
        var pending = Path.Combine(_root, PendingName);
        StrictDirectory.RequireTrustedFile(pending);
        policy.Save(pending);
        WriteState(state with { PendingPolicy = pending });
        ApplyToWindows(policy.ToString(SaveOptions.DisableFormatting), state.Home);
        File.Move(pending, PolicyPath, true);
        WriteState(state with { Mode = mode, PendingPolicy = null });
    }

    private void ApplyToWindows(string xml, bool home)
    {
        if (home)
        {
            HomeAppLockerStore.Apply(xml);
            return;
        }
        // Each apply uses its own file name, and the file is deleted in finally even when the
        // cmdlet fails. Without -Merge, Set-AppLockerPolicy replaces the local policy.
        var file = Path.Combine(_root, "strict-applocker-apply-" + Guid.NewGuid().ToString("N") + ".xml");
        try
        {
            File.WriteAllText(file, xml);
            StrictDirectory.RequireTrustedFile(file);
            PowerShell($"Set-AppLockerPolicy -XmlPolicy {QuotePowerShell(file)}", false, 20000);
        }
        finally
        {
            File.Delete(file);
        }
    }

    private XDocument LoadPolicy()
    {
        StrictDirectory.RequireTrustedFile(PolicyPath);
        return XDocument.Load(PolicyPath);
    }

    private string BackupPath(string id)
    {
        // Only a 32-digit GUID is accepted, so the id cannot point outside the backups folder.
        if (!Guid.TryParseExact(id, "N", out _)) throw new ArgumentException("备份编号无效。");
        var path = Path.Combine(Backups, id + ".xml");
        StrictDirectory.RequireTrustedFile(path);
        if (!File.Exists(path)) throw new FileNotFoundException("找不到这个策略备份。");
        return path;
    }

    private static State? ReadState(string root)
    {
        var path = Path.Combine(root, StateName);
        return File.Exists(path) ? JsonSerializer.Deserialize<State>(File.ReadAllText(path)) : null;
    }

    private void WriteState(State state)
    {
        StrictDirectory.RequireTrustedFile(StatePath);
        StrictDirectory.RequireTrustedFile(StatePath + ".tmp");
        new JsonStore<State>(StatePath).Save(state);
    }

    private Pause? ReadPause() => File.Exists(PausePath) ? JsonSerializer.Deserialize<Pause>(File.ReadAllText(PausePath)) : null;

    private FileStream Lock()
    {
        Directory.CreateDirectory(_root);
        var path = Path.Combine(_root, LockName);
        // The lock is the exclusive open (FileShare.None) of the lock file, released on dispose.
        // That gives 40 retries of 250 ms, about 10 seconds. On the 41st attempt the IOException
        // propagates and becomes a Fail result.
        for (var attempt = 0; ; attempt++)
        {
            try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (attempt < 40) { Thread.Sleep(250); }
        }
    }

    /// <summary>设置时保存的选择与此后按哈希放行的文件。</summary>
    private IEnumerable<string> ApprovedPaths(State state)
    {
        var saved = new List<string>();
        var file = Path.Combine(_root, AddedFilesName);
        if (File.Exists(file))
        {
            using var document = JsonDocument.Parse(File.ReadAllText(file));
            if (document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty(state.UserSid, out var entry) &&
                entry.ValueKind == JsonValueKind.Object && entry.TryGetProperty("Files", out var files))
                saved.AddRange(files.EnumerateArray().Select(value => value.GetString()).OfType<string>()
                    .Where(path => !path.StartsWith(StrictSetupCommands.PackagePrefix, StringComparison.OrdinalIgnoreCase)));
        }
        return saved.Concat(state.ApprovedFiles ?? []).Distinct(StringComparer.OrdinalIgnoreCase);
    }

    private IEnumerable<XElement> PublisherConditions(string[] files)
    {
        // With no files there is nothing to look up, so PowerShell is not started.
        if (files.Length == 0) return [];
        // 几百个路径写进命令行会超过 Windows 的长度上限，所以和 Audit 一样经文件交给 PowerShell。
        var list = Path.Combine(_root, "strict-updates-" + Guid.NewGuid().ToString("N") + ".json");
        string? output;
        try
        {
            // CreateNew never overwrites an existing file of the same name.
            using (var stream = new FileStream(list, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                JsonSerializer.Serialize(stream, new { Files = files });
            StrictDirectory.RequireTrustedFile(list);
            output = PowerShell($$"""
                $selected = Get-Content -LiteralPath {{QuotePowerShell(list)}} -Raw -Encoding UTF8 | ConvertFrom-Json
                $rows = @(Get-AppLockerFileInformation -Path @($selected.Files) | Where-Object { $_.Publisher } | ForEach-Object {
                    [pscustomobject]@{ Publisher = $_.Publisher.PublisherName; Product = $_.Publisher.ProductName;
                        Binary = $_.Publisher.BinaryName; Version = $_.Publisher.BinaryVersion.ToString() }
                })
                [Console]::Write((ConvertTo-Json -InputObject $rows -Compress))
                """, false, 60000);
        }
        finally { File.Delete(list); }
        using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(output) ? "[]" : output);
        return document.RootElement.EnumerateArray().Select(row => new XElement("FilePublisherCondition",
                new XAttribute("PublisherName", row.GetProperty("Publisher").GetString() ?? ""),
                new XAttribute("ProductName", row.GetProperty("Product").GetString() ?? ""),
                new XAttribute("BinaryName", row.GetProperty("Binary").GetString() ?? ""),
                new XElement("BinaryVersionRange", new XAttribute("LowSection", row.GetProperty("Version").GetString() ?? ""),
                    new XAttribute("HighSection", "*"))))
            .Where(IsPreciseUpdateCondition).ToList();
    }

    private static void SetEnforcement(XDocument policy, string mode)
    {
        foreach (var collection in policy.Root!.Elements("RuleCollection"))
            collection.SetAttributeValue("EnforcementMode", mode);
    }

    private static int RemoveHashes(XDocument policy, IReadOnlySet<string> data)
    {
        var conditions = policy.Descendants("FileHashCondition")
            .Where(condition => condition.Element("FileHash") is { } hash && data.Contains((string?)hash.Attribute("Data") ?? "")).ToList();
        conditions.Remove();
        return conditions.Count;
    }

    private static IEnumerable<XElement> PackageConditions(XDocument policy, InstalledSoftwareInventory.PackageIdentity package) =>
        HomeAppLockerRules.FindDeny(policy, "Appx").Element("Exceptions")?.Elements("FilePublisherCondition").Where(condition =>
            (string?)condition.Attribute("PublisherName") == package.Publisher && (string?)condition.Attribute("ProductName") == package.Name) ?? [];

    private static bool HasPackage(XDocument policy, InstalledSoftwareInventory.PackageIdentity package) => PackageConditions(policy, package).Any();

    private static int RuleCount(XDocument policy) => policy.Descendants("Exceptions").Sum(exceptions => exceptions.Elements().Count());

    /// <summary>每条放行规则的可读文字：规则组加文件名、发布者或路径。</summary>
    private static HashSet<string> Exceptions(XDocument policy) => policy.Descendants("Exceptions").SelectMany(exceptions =>
    {
        // First() throws if an Exceptions element is not inside a RuleCollection.
        var type = (string?)exceptions.Ancestors("RuleCollection").First().Attribute("Type");
        return exceptions.Elements().Select(condition => $"{type}: " + condition.Name.LocalName switch
        {
            "FileHashCondition" => $"{(string?)condition.Element("FileHash")?.Attribute("SourceFileName")} ({(string?)condition.Element("FileHash")?.Attribute("Data")})",
            "FilePathCondition" => (string?)condition.Attribute("Path"),
            _ => $"{(string?)condition.Attribute("PublisherName")} / {(string?)condition.Attribute("ProductName")} / {(string?)condition.Attribute("BinaryName")}",
        });
    }).ToHashSet(StringComparer.OrdinalIgnoreCase);

    private static bool IsAuthorizedCaller()
    {
        if (!OperatingSystem.IsWindows()) return false;
        using var identity = WindowsIdentity.GetCurrent();
        return identity.IsSystem || WindowsAdministrator.IsElevated;
    }

    /// <summary>
    /// Only these exception types are turned into a Fail result. Any other type propagates to the
    /// caller.
    /// </summary>
    private static bool IsPolicyFailure(Exception ex) => ex is IOException or UnauthorizedAccessException or InvalidOperationException
        or InvalidDataException or ArgumentException or JsonException or System.Xml.XmlException or System.ComponentModel.Win32Exception;

    private StrictPolicyResult Ok(string message) => new(true, message, GetStatus());

    private StrictPolicyResult Fail(string message) => new(false, message, GetStatus());
}

/*
 * Sets up a per-account program whitelist on Windows. Preview runs a PowerShell script to list
 * enabled local accounts and installed executables and package families, and decides whether setup
 * can go ahead. Audit checks a chosen account and selection against a fresh Preview, builds a
 * policy (with the Home rule builder, or with a generator script checked by Test-AppLockerPolicy),
 * and passes it to StrictPolicyController.Audit. AddInventory and QuickEnable build on this: they
 * create the audited state first when none exists, then add scanned software. Each successful
 * Audit saves the account's selection in a JSON file, which Preview reads back to mark accounts
 * and merge saved paths into its list.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;

namespace PellaNia.Service.StrictPolicy;

public static class StrictSetupCommands
{
    /// <summary>
    /// Name of the JSON file under the data root that keeps saved selections; ReadAddedFiles
    /// accepts a legacy flat array as well as an object keyed by SID.
    /// </summary>
    private const string AddedFilesName = "strict-setup-added.json";
    // Upper bound on the number of whitelist entries written into one policy.
    internal const int MaxSelections = 1000;
    /// <summary>
    /// Selections and application paths that start with this prefix, compared case-insensitively,
    /// name a package family rather than a file; the Preview script writes the same literal when it
    /// lists packages.
    /// </summary>
    internal const string PackagePrefix = "appx:";

    /// <summary>
    /// Turns protection on in one call. It returns early when stored state is already enforced for
    /// a SID. Otherwise it picks a target account and scans its software, then either adopts all of
    /// it through AddInventory with immediate enforcement, or, when nothing is found, audits an
    /// empty whitelist and enforces. A non-blank preferredSid wins over automatic account
    /// selection, and any exception becomes a failure result.
    /// </summary>
    public static StrictPolicyResult QuickEnable(string root, string? preferredSid = null)
    {
        try
        {
            var controller = new StrictPolicyController(root);
            // GetStatus is called only when HasState reports saved state; without state, status
            // stays null and the account is chosen below.
            var status = StrictPolicyController.HasState(root) ? controller.GetStatus() : null;
            var targetSid = status?.UserSid;
            var adoptedCount = 0;

            // Already enforced for a known account: the only change made is switching official
            // updates on if they are off; nothing is rescanned.
            if (status is { Mode: "enforced", UserSid: not null })
            {
                if (!status.OfficialUpdatesEnabled)
                    controller.SetOfficialUpdates(true);
                return new StrictPolicyResult(true, "✅ 电脑已处于严格保护状态，并已开启官方软件更新放行。",
                    new("enforced", status.UserSid, null, true, false));
            }

            // A status that exists but is not enforced keeps its UserSid, which skips account
            // selection and goes straight to the scan for that account.
            if (string.IsNullOrWhiteSpace(targetSid))
            {
                if (StrictCommandRunner.IsWin10Home)
                {
                    return new StrictPolicyResult(false, "检测到 Windows 10 家庭版，无需额外开启 AppLocker。",
                        new("error", null, null, false, false));
                }
                else
                {
                    // SRP global settings are written with false before account resolution; any
                    // error is swallowed so it cannot stop the rest of the setup.
                    try { new Core.Srp.RealSrpRegistry().WriteGlobals(false); } catch { }
                }

                // preferredSid is tried first, then the PowerShell lookup; Preview runs only as a
                // fallback when both give nothing usable.
                targetSid = ResolveQuickTargetSid(preferredSid);
                if (string.IsNullOrWhiteSpace(targetSid))
                {
                    var preview = Preview();
                    if (!preview.Supported)
                    {
                        return new StrictPolicyResult(false, preview.Message,
                            new("error", null, preview.Message, false, false));
                    }

                    // Prefer a standard account that is not a CodexSandbox account,
                    // then an administrator, then any detected account.
                    var selected = preview.Accounts.FirstOrDefault(a =>
                        !a.IsAdministrator && !a.Name.StartsWith("CodexSandbox", StringComparison.OrdinalIgnoreCase))
                        ?? preview.Accounts.FirstOrDefault(a => a.IsAdministrator)
                        ?? preview.Accounts.FirstOrDefault();
                    if (selected is null)
                        return new StrictPolicyResult(false, "未找到可用的本地 Windows 账户。",
                            new("error", null, null, false, false));
                        
                    targetSid = selected.Sid;
                }
            }

            // Every scanned application id is adopted, so adoptedCount is the number of scanned
            // applications; for example, 12 found gives 12 in the success message.
            var scan = InstalledSoftwareInventory.Scan(root, targetSid);
            var selections = scan.Applications.Select(a => a.Id).ToArray();
            adoptedCount = selections.Length;
            
            if (selections.Length > 0)
            {
                // skipPreVerify skips AddInventory's pass that opens every captured file, and
                // enforceImmediately asks the controller to enforce straight away.
                var result = AddInventory(root, targetSid, scan.ScanId, selections, enforceImmediately: true, skipPreVerify: true);
                if (!result.Success) return result;
                // Leave a flag so the official update rules are added in the background.
                try { File.WriteAllText(Path.Combine(root, "pending-official-updates.flag"), DateTime.UtcNow.ToString("O")); } catch { }
            }
            else
            {
                // With nothing to adopt and no existing state, an empty whitelist is audited first;
                // the policy is then enforced, so only the always-trusted programs stay runnable.
                if (!StrictPolicyController.HasState(root))
                {
                    // Skipped when state already exists, because Audit refuses to run over
                    // existing state and would fail here.
                    var audit = Audit(root, targetSid, Array.Empty<string>());
                    if (!audit.Success) return audit;
                }

                // Enforce runs in both cases: state just audited above, or state left from an
                // earlier setup that was not yet enforced.
                var enforce = controller.Enforce();
                if (!enforce.Success) return enforce;
                // The flag file holds only the current UTC time in round-trip "O" format; if
                // writing it fails, the success result is unchanged.
                try { File.WriteAllText(Path.Combine(root, "pending-official-updates.flag"), DateTime.UtcNow.ToString("O")); } catch { }
            }

            return new StrictPolicyResult(true, $"✅ 电脑已进入严格保护！已自动放行本机 {adoptedCount} 款现有软件（官方更新放行规则正在后台静默补齐）。",
                new("enforced", targetSid, null, false, false));
        }
        catch (Exception ex)
        {
            return new StrictPolicyResult(false, "一键开启保护未完成：" + ex.Message,
                new("error", null, ex.Message, false, false));
        }
    }

    /// <summary>
    /// Loads the chosen entries of a stored scan (found by root, SID and scanId) and passes the
    /// snapshot to StrictPolicyController.AddExistingSoftware. When no state exists yet, it first
    /// creates one by auditing an empty whitelist for the same SID, optionally after opening every
    /// captured file. Only IOException, InvalidOperationException, ArgumentException and
    /// UnauthorizedAccessException become a failure result; other exception types reach the caller.
    /// </summary>
    public static StrictPolicyResult AddInventory(string root, string userSid, string scanId,
        IReadOnlyList<string> selections, bool enforceImmediately = false,
        bool enableOfficialUpdates = false, bool skipPreVerify = false)
    {
        try
        {
            // The snapshot is loaded first, before any state is created, so a bad scan id or
            // selection stops here.
            var snapshot = InstalledSoftwareInventory.LoadSelection(root, userSid, scanId, selections);
            if (!StrictPolicyController.HasState(root))
            {
                if (!skipPreVerify)
                {
                    // Each captured file of every selected entry is opened and closed again
                    // without reading, so this pass only checks that OpenCapturedFile accepts
                    // every file; an exception stops the method before Audit creates state.
                    foreach (var file in snapshot.Entries.SelectMany(entry => entry.Files))
                    {
                        using var authenticodeStream = InstalledSoftwareInventory.OpenCapturedFile(file);
                        _ = authenticodeStream;
                    }
                }
                // The initial policy has no user selections; the chosen software arrives
                // afterwards through AddExistingSoftware.
                var audit = Audit(root, userSid, []);
                if (!audit.Success)
                    return audit;
            }

            // With state already present, the snapshot goes straight to the controller and both
            // the pre-verify pass and Audit are skipped.
            return new StrictPolicyController(root).AddExistingSoftware(snapshot, enforceImmediately, enableOfficialUpdates);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException or UnauthorizedAccessException)
        {
            return new StrictPolicyResult(false, ex.Message,
                new("error", userSid, ex.Message, false, false));
        }
    }

    /// <summary>
    /// Returns a given preferredSid trimmed but otherwise unchecked; without one, asks PowerShell
    /// for a single enabled local account.
    /// </summary>
    private static string? ResolveQuickTargetSid(string? preferredSid)
    {
        if (!string.IsNullOrWhiteSpace(preferredSid))
            return preferredSid.Trim();

        // Enabled local accounts only, standard accounts before administrators;
        // the built-in RIDs 501/503/504 and CodexSandbox* accounts are skipped.
        try
        {
            // Membership comes from the well-known Administrators group SID S-1-5-32-544.
            // Sort-Object puts false (not an administrator) before true, then orders by name. Only
            // the first SID is written, and nothing is printed when no account is left.
            var sid = StrictPolicyController.PowerShell("""
                $admins = @((Get-LocalGroupMember -SID 'S-1-5-32-544' -ErrorAction SilentlyContinue).SID.Value)
                $users = @(Get-LocalUser | Where-Object {
                    $_.Enabled -and $_.SID.Value -notmatch '-(501|503|504)$' -and $_.Name -notlike 'CodexSandbox*'
                } | Sort-Object @{ Expression = { $admins -contains $_.SID.Value } }, Name)
                if ($users.Count -gt 0) { [Console]::Write($users[0].SID.Value) }
                """, includeStartupApplications: false, timeoutMilliseconds: 20_000);
            // Only values with the S-1-5-21- prefix, the form used for local and domain accounts,
            // are returned; empty output, any other text or any exception gives null.
            var value = (sid ?? "").Trim();
            return value.StartsWith("S-1-5-21-", StringComparison.OrdinalIgnoreCase) ? value : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Decides whether setup can proceed and returns the detected accounts and applications with
    /// the verdict. Setting inventory to true is for callers that need only the application list,
    /// and bypasses the Home stored-policy check. Refusals come in this order: Windows 10 Home,
    /// existing Home policy, missing AppLocker cmdlets, domain membership, existing effective
    /// rules, no accounts, too many applications. Any exception, including malformed script output,
    /// gives Supported false with the exception message.
    /// </summary>
    public static StrictSetupPreview Preview(bool inventory = false)
    {
        try
        {
            // Returns unsupported with empty lists before any script runs, so Audit and
            // QuickEnable's fallback stop here on this edition too.
            if (StrictCommandRunner.IsWin10Home)
            {
                return new StrictSetupPreview(false,
                    "检测到 Windows 10 家庭版：本软件将自动使用内置 SRP 软件限制保护引擎守护本机（无需额外开启 AppLocker），可直接在主界面开启防护与微信远程审批。",
                    [], []);
            }

            // Write the SRP global settings before querying the effective policy.
            try { new Core.Srp.RealSrpRegistry().WriteGlobals(false); } catch { }

            var home = StrictCommandRunner.UseHomeBackend;
            // gate is spliced at the top of the main script. On the Home backend it only sets
            // effectiveRules to 0. Otherwise it checks that all five AppLocker cmdlets exist,
            // writing {"appLocker":false} and returning early if any is missing. It then counts
            // rule collections in the effective policy that either hold rules or are set to
            // Enabled or AuditOnly.
            var gate = home
                ? "$effectiveRules = 0; $homeEdition = $true;"
                : """
                $homeEdition = $false;
                $missing = @('Get-AppLockerPolicy','Set-AppLockerPolicy','New-AppLockerPolicy',
                    'Get-AppLockerFileInformation','Test-AppLockerPolicy') | Where-Object {
                    -not (Get-Command $_ -ErrorAction SilentlyContinue)
                }
                if ($missing) {
                    [Console]::Write('{"appLocker":false}')
                    return
                }
                $effective = Get-AppLockerPolicy -Effective -Xml
                $effectiveRules = @(([xml]$effective).AppLockerPolicy.RuleCollection | Where-Object {
                    $_.ChildNodes.Count -gt 0 -or $_.EnforcementMode -in @('Enabled','AuditOnly')
                }).Count
                """;
            // On the Home backend, refuse when the stored policy already holds rules. An inventory
            // scan needs only the application list, so it passes this setup gate.
            if (home && !inventory && XDocument.Parse(HomeAppLockerStore.Read()).Root!.HasElements)
            {
                return new StrictSetupPreview(false,
                    "检测到已有严格策略，请先恢复上一次设置。", [], []);
            }
            // The script takes enabled local accounts, excluding RIDs 501, 503 and 504, with
            // standard accounts first and then by name. Search roots are both Program Files
            // folders plus AppData\Local and AppData\Roaming of each account's non-special
            // profile, and only existing roots are kept. Get-Application accepts a target only if
            // it is an existing .exe and not a directory or reparse point. Its name must not match
            // an installer pattern such as unins000 or setup2, it must not sit under an Uninstall,
            // Update, Temp, Crash, Setup or Installer folder, and it must lie inside a root.
            var output = StrictPolicyController.PowerShell($$$"""
                {{{gate}}}
                $computer = Get-CimInstance Win32_ComputerSystem
                $admins = @((Get-LocalGroupMember -SID 'S-1-5-32-544' -ErrorAction Stop).SID.Value)
                $accounts = @(Get-LocalUser | Where-Object {
                    $_.Enabled -and $_.SID.Value -notmatch '-(501|503|504)$'
                } | Sort-Object @{ Expression = { $admins -contains $_.SID.Value } }, Name | ForEach-Object {
                    $isAdm = $admins -contains $_.SID.Value
                    [pscustomobject]@{ name = $_.Name; sid = $_.SID.Value; isAdministrator = $isAdm }
                })
                $profiles = @(Get-CimInstance Win32_UserProfile | Where-Object { -not $_.Special -and $_.SID -in $accounts.sid })
                $roots = @($env:ProgramFiles, ${env:ProgramFiles(x86)}) + @(foreach ($profile in $profiles) {
                    Join-Path $profile.LocalPath 'AppData\Local'
                    Join-Path $profile.LocalPath 'AppData\Roaming'
                })
                $roots = @($roots | Where-Object { $_ -and (Test-Path -LiteralPath $_) })
                function Get-Application([string]$path, [string]$name) {
                    if ($path.IndexOfAny([IO.Path]::GetInvalidPathChars()) -ge 0) { return }
                    if ([IO.Path]::GetExtension($path) -ne '.exe') { return }
                    $file = Get-Item -LiteralPath $path -ErrorAction SilentlyContinue
                    if (-not $file -or $file.PSIsContainer -or ($file.Attributes -band [IO.FileAttributes]::ReparsePoint) -or
                        $file.BaseName -match '^(unins|uninst|uninstall|setup|installer|update)(\d+)?$' -or
                        $file.FullName -match '\\(Uninstall|Update|Temp|Crash|Setup|Installer)\\') { return }
                    if (-not @($roots | Where-Object { $file.FullName.StartsWith($_.TrimEnd('\') + '\', [StringComparison]::OrdinalIgnoreCase) }).Count) { return }
                    [pscustomobject]@{ name = $name; path = $file.FullName }
                }
                $menus = @([Environment]::GetFolderPath('CommonPrograms')) + @(foreach ($profile in $profiles) {
                    Join-Path $profile.LocalPath 'AppData\Roaming\Microsoft\Windows\Start Menu\Programs'
                })
                $shell = New-Object -ComObject WScript.Shell
                $apps = @(foreach ($link in @(Get-ChildItem -LiteralPath $menus -Filter *.lnk -File -Recurse -ErrorAction SilentlyContinue |
                    Sort-Object @{ Expression = { $_.FullName.Length - $_.Name.Length } }, Name)) {
                    try { $target = $shell.CreateShortcut($link.FullName).TargetPath } catch { continue }
                    if ($target) { Get-Application $target $link.BaseName }
                })
                $apps += @(foreach ($view in @('Registry64','Registry32')) {
                    $hive = [Microsoft.Win32.RegistryKey]::OpenBaseKey('LocalMachine',$view)
                    try {
                        $paths = $hive.OpenSubKey('SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths')
                        if ($paths) {
                            try {
                                foreach ($entry in $paths.GetSubKeyNames()) {
                                    $key = $paths.OpenSubKey($entry)
                                    if ($key) {
                                        try {
                                            $target = [string]$key.GetValue('')
                                            if ($target) { Get-Application $target.Trim('"') ([IO.Path]::GetFileNameWithoutExtension($entry)) }
                                        } finally { $key.Dispose() }
                                    }
                                }
                            } finally { $paths.Dispose() }
                        }
                    } finally { $hive.Dispose() }
                })
                $apps += @(foreach ($key in @('HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\*',
                    'HKLM:\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\*')) {
                    foreach ($entry in @(Get-ItemProperty -Path $key -ErrorAction SilentlyContinue)) {
                        if (-not $entry.DisplayName -or $entry.SystemComponent -eq 1 -or -not $entry.DisplayIcon) { continue }
                        $target = [Environment]::ExpandEnvironmentVariables(([string]$entry.DisplayIcon -replace ',\s*-?\d+\s*$','').Trim().Trim('"'))
                        if ($target) { Get-Application $target $entry.DisplayName }
                    }
                })
                $office = @($apps | Where-Object { [IO.Path]::GetFileName($_.path) -in @('WINWORD.EXE','EXCEL.EXE','POWERPNT.EXE') -and
                    $_.path -match '\\Microsoft Office\\root\\Office16\\' } | ForEach-Object {
                    Split-Path -Parent (Split-Path -Parent $_.path)
                } | Sort-Object -Unique)
                $apps += @(foreach ($folder in $office) {
                    foreach ($arch in @('ProgramFilesCommonX64','ProgramFilesCommonX86')) {
                        foreach ($rel in @('AI\ai.exe', 'opushutil.exe', 'ActionsServer\ActionsServer.exe')) {
                            $helper = Join-Path $folder ('VFS\' + $arch + '\Microsoft Shared\OFFICE16\' + $rel)
                            if (Test-Path -LiteralPath $helper -PathType Leaf) {
                                $signature = Get-AuthenticodeSignature -LiteralPath $helper
                                if ($signature.Status -eq 'Valid' -and $signature.SignerCertificate.Subject -eq
                                    'CN=Microsoft Corporation, O=Microsoft Corporation, L=Redmond, S=Washington, C=US') {
                                    Get-Application $helper ('Microsoft Office 组件 (' + [IO.Path]::GetFileNameWithoutExtension($rel) + ')')
                                }
                            }
                        }
                    }
                })
                $apps += @(Get-AppxPackage -AllUsers -PackageTypeFilter Main | Where-Object {
                    $_.SignatureKind -in @('Store','System') -and $_.Status -eq 'Ok' -and -not $_.IsFramework -and
                    -not $_.IsResourcePackage -and $_.Name -ne 'Microsoft.DesktopAppInstaller' -and
                    @($_.PackageUserInformation | Where-Object InstallState -eq 'Installed').Count -gt 0
                } | ForEach-Object {
                    [pscustomobject]@{ name = $_.Name; path = 'appx:' + $_.PackageFamilyName }
                })
                $seen = [Collections.Generic.HashSet[string]]::new([StringComparer]::OrdinalIgnoreCase)
                [Console]::Write(([pscustomobject]@{
                    appLocker = $true
                    effectiveRules = $effectiveRules
                    standalone = -not $computer.PartOfDomain
                    accounts = @($accounts | Select-Object -First 40)
                    applications = @($apps | Where-Object { $seen.Add($_.path) })
                } | ConvertTo-Json -Compress -Depth 4))
                """, false, 20_000);
            // The script writes one compressed JSON object. Candidates come, in this order, from:
            // Start Menu shortcuts, shallowest folder first; the 64- and 32-bit App Paths keys;
            // Uninstall DisplayIcon values with a trailing icon index stripped ("C:\App\app.exe,0"
            // becomes "C:\App\app.exe"); signed helpers beside WINWORD, EXCEL or POWERPNT
            // installs; and installed Store or System main packages as appx: entries. The HashSet
            // keeps the first entry per path, case-insensitively, so a shortcut name beats a
            // registry name for the same file. Accounts are capped at 40.
            using var document = JsonDocument.Parse(output);
            var root = document.RootElement;
            // When the cmdlet gate returned early, the object holds only appLocker, so this check
            // must come before any other GetProperty call.
            if (!root.GetProperty("appLocker").GetBoolean())
            {
                return new StrictSetupPreview(false,
                    "此 Windows 缺少 AppLocker 管理组件，严格保护未开启。", [], []);
            }

            // Mark accounts that already have a saved snapshot selection, so the UI
            // can offer adding more software instead of replacing the whole set.
            var savedSelections = ReadAddedFiles(Core.Store.DataPaths.Root);
            // HasSavedSelection becomes true only for SIDs whose saved entry is a snapshot; legacy
            // arrays and the shared "*" list never set it.
            var accounts = ReadAccounts(root.GetProperty("accounts")).Select(account => account with
            {
                HasSavedSelection = savedSelections.GetValueOrDefault(account.Sid)?.IsSnapshot == true
            }).ToList();
            var applications = ReadApplications(root.GetProperty("applications"));
            // Runs before the size check below, so saved paths merged here count toward
            // MaxSelections.
            MergeAddedFiles(applications, accounts);
            var effectiveRules = root.GetProperty("effectiveRules").GetInt32();
            var standalone = root.GetProperty("standalone").GetBoolean();
            // Accounts and applications are still returned with these refusals so a caller can
            // show them; only the edition, Home-policy, missing-cmdlet and exception paths return
            // empty lists.
            if (!standalone)
                return new StrictSetupPreview(false, "此电脑由域管理，请联系系统管理员设置应用控制。", accounts, applications);
            if (effectiveRules != 0)
                return new StrictSetupPreview(false, "检测到现有 AppLocker 策略，请先由管理员恢复或确认原策略。", accounts, applications);
            if (accounts.Count == 0)
                return new StrictSetupPreview(false, "未检测到可用的本地 Windows 账户。", accounts, applications);
            // Without a standard (non-administrator) account the note points to
            // the single-account mode.
            var singleAccount = accounts.Any(a => !a.IsAdministrator);
            // Refuse when the inventory exceeds what one policy can manage.
            if (applications.Count > MaxSelections)
                return new StrictSetupPreview(false, "已安装应用数量超过本版本可管理的上限。", accounts, applications);
            var note = singleAccount
                ? "可以开始设置保护。"
                : "已检测到当前账户（单账户即装即用模式），可直接开启保护。";
            return new StrictSetupPreview(true, note, accounts, applications);
        }
        catch (Exception ex)
        {
            return new StrictSetupPreview(false, "无法检查 Windows 应用控制能力：" + ex.Message, [], []);
        }
    }

    /// <summary>
    /// Checks the account and selection, builds a whitelist policy for that SID in a temporary file
    /// under root, and passes it to StrictPolicyController.Audit. On success it saves the selection
    /// for the account. It refuses when state already exists, so it only ever creates a first
    /// policy. Failures inside the try, including exceptions, come back as results.
    /// </summary>
    public static StrictPolicyResult Audit(string root, string userSid, IReadOnlyList<string> selections)
    {
        if (string.IsNullOrWhiteSpace(userSid))
        {
            return new StrictPolicyResult(false, "请选择要保护的老人账户。",
                new("error", null, "缺少账户 SID", false, false));
        }

        // Bound the whitelist size before building the policy.
        if (selections.Count > MaxSelections ||
            selections.Any(string.IsNullOrWhiteSpace) ||
            selections.Sum(value => value.Length) > 100_000)
        {
            // For example, 1,001 entries, any blank entry, or entries whose lengths add up to more
            // than 100,000 characters are refused before any system state is read.
            return new StrictPolicyResult(false, "白名单超出可管理的大小。",
                new("error", userSid, null, false, false));
        }

        try
        {
            if (StrictPolicyController.HasState(root))
            {
                return new StrictPolicyResult(false, "请先恢复上一次设置，再重新确认白名单。",
                    new("error", userSid, null, false, false));
            }

            // A fresh Preview is taken so the account and package checks use the machine's current
            // state rather than what the caller saw earlier.
            var preview = Preview();
            if (!preview.Supported)
            {
                return new StrictPolicyResult(false, preview.Message,
                    new("error", userSid, preview.Message, false, false));
            }
            // The selected account must still be one of the detected local accounts.
            var selectedAccount = preview.Accounts.FirstOrDefault(
                account => string.Equals(account.Sid, userSid, StringComparison.OrdinalIgnoreCase));
            if (selectedAccount is null)
            {
                return new StrictPolicyResult(false, "所选账户已不可用，请重新选择。",
                    new("error", userSid, null, false, false));
            }
            var administrator = selectedAccount.IsAdministrator;
            // Package selections are de-duplicated case-insensitively, and each one must still
            // appear as an appx: application in that preview; one missing package fails the whole
            // request.
            var packageIds = selections.Where(IsPackage).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            var installedPackages = preview.Applications.Where(app => IsPackage(app.Path)).Select(app => app.Path)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (packageIds.Any(package => !installedPackages.Contains(package)))
            {
                return new StrictPolicyResult(false, "已安装应用列表有变化，请重新打开向导。",
                    new("error", userSid, null, false, false));
            }

            // Removing the five-character prefix leaves the family, so "appx:Example.App_abc"
            // becomes "Example.App_abc".
            var families = packageIds.Select(package => package[PackagePrefix.Length..]).ToArray();
            var files = selections.Where(value => !IsPackage(value));
            // The shell executable is always required: OpenInstalledExecutable is called
            // unconditionally and its handle stays open until Audit returns. The service
            // executable and uninstaller are added only when present and not behind a reparse
            // point.
            var service = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Shell", "PellaNia.Shell.exe"));
            using var trustedService = StrictDirectory.OpenInstalledExecutable(service);
            var trusted = new List<string> { service };
            // The service executable and the uninstaller stay allowed when present.
            var controllerService = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "PellaNia.Service.exe"));
            if (File.Exists(controllerService) && !HasReparsePoint(controllerService))
                trusted.Add(controllerService);
            var uninstaller = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "unins000.exe"));
            if (File.Exists(uninstaller) && !HasReparsePoint(uninstaller))
                trusted.Add(uninstaller);
            // User files and trusted files are made absolute with GetFullPath and de-duplicated
            // case-insensitively, so a selection that names the shell again adds no second entry.
            var approvedFiles = files.Concat(trusted).Select(System.IO.Path.GetFullPath)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            foreach (var file in approvedFiles)
            {
                // Each path must start with a drive letter and contain no further colon. This
                // rejects UNC paths (in \\srv\share\a.exe, index 1 is not ':') and stream names
                // such as C:\a.exe:s. It must also end in .exe or .msi, exist, and have no reparse
                // point on itself or any ancestor. File.Exists comes before HasReparsePoint
                // because the latter reads attributes and throws for a missing file.
                if (file.Length < 4 || file[1] != ':' || file[2..].Contains(':') ||
                    Path.GetExtension(file).ToLowerInvariant() is not (".exe" or ".msi") || !File.Exists(file) ||
                    HasReparsePoint(file))
                {
                    return new StrictPolicyResult(false, "白名单文件不存在或不是普通文件：" + file,
                        new("error", userSid, null, false, false));
                }
            }
            // Each approved file is held open without delete sharing until the
            // new policy has been written and installed.
            StrictDirectory.RequireTrusted(root);
            // The "N" format gives 32 hex digits with no dashes, so each run gets its own policy
            // file; the approved list shares that base name with a .json extension.
            var policyPath = Path.Combine(root, "strict-setup-" + Guid.NewGuid().ToString("N") + ".xml");
            var approvedList = Path.ChangeExtension(policyPath, ".json");
            var devicePathHandles = new List<FileStream>();
            try
            {
                // If opening any file throws, the handles opened so far are still released by the
                // finally block.
                foreach (var file in approvedFiles)
                    devicePathHandles.Add(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read));
                // The Home backend has no generator script and no Test-AppLockerPolicy check, and
                // the Administrators-rule removal below is not applied; the administrator flag is
                // only passed to the controller.
                if (StrictCommandRunner.UseHomeBackend)
                {
                    // Home backend: build the policy from the approved paths and
                    // package families without the AppLocker module.
                    HomeAppLockerRules.Build(userSid, approvedFiles, families).Save(policyPath);
                    StartIdentityService();
                    var home = new StrictPolicyController(root).Audit(userSid, policyPath, administrator);
                    if (home.Success)
                        SaveAddedFiles(root, userSid, selections);
                    return home;
                }
                var policyGenerator = Path.GetFullPath(Path.Combine(
                    AppContext.BaseDirectory, "..", "Tools", "new-strict-policy.ps1"));
                using var trustedGenerator = StrictDirectory.OpenInstalledScript(policyGenerator);
                // CreateNew fails if the file already exists, and FileShare.None blocks other
                // openers while it is written. The object serialises as
                // {"Files":[...],"Families":[...]}, the names the script reads back.
                using (var approvedStream = new FileStream(approvedList, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    JsonSerializer.Serialize(approvedStream, new { Files = approvedFiles, Families = families });
                StrictDirectory.RequireTrustedFile(approvedList);
                // rules is the quoted policy path, used both as the generator's output and as
                // Test-AppLockerPolicy's input. Paths are wildcard-escaped so characters such as [
                // and ] are taken literally. The script throws unless exactly one decision per
                // file comes back and all of them are Allowed.
                var rules = StrictPolicyController.QuotePowerShell(policyPath);
                // Generate the policy for the selected SID and let Windows confirm
                // that every approved file is allowed by it.
                StrictPolicyController.PowerShell($$"""
                    $selected = Get-Content -LiteralPath {{StrictPolicyController.QuotePowerShell(approvedList)}} -Raw -Encoding UTF8 | ConvertFrom-Json;
                    $files = @($selected.Files);
                    $inbox = @{ {{InboxAppPackages.PowerShellIdentities}} };
                    & {{StrictPolicyController.QuotePowerShell(policyGenerator)}} -UserSid '{{userSid}}' -OutputPath {{rules}} -ApprovedFile $files -InboxPackagePublisher $inbox -ApprovedPackageFamily @($selected.Families) -ExactApprovedFiles
                    if ($files.Count -gt 0) {
                        $literalFiles = @($files | ForEach-Object { [Management.Automation.WildcardPattern]::Escape($_) });
                        $decisions = @(Test-AppLockerPolicy -XmlPolicy {{rules}} -Path $literalFiles -User '{{userSid}}');
                        if ($decisions.Count -ne $files.Count -or ($decisions | Where-Object PolicyDecision -ne 'Allowed')) {
                            throw 'Windows 未能确认所选文件都已加入白名单。'
                        }
                    }
                    """, includeStartupApplications: true, timeoutMilliseconds: 20_000);
                if (administrator)
                {
                    // For an administrator account, drop the rules granted to the
                    // Administrators group so only the selected account is covered.
                    var document = XDocument.Load(policyPath);
                    // S-1-5-32-544 is the well-known Administrators group SID; every element that
                    // carries it in UserOrGroupSid is removed, at any depth.
                    document.Descendants().Where(element => (string?)element.Attribute("UserOrGroupSid") == "S-1-5-32-544").Remove();
                    document.Save(policyPath);
                }
                // AppLocker rules only take effect while the Application Identity service runs.
                StartIdentityService();
                // The caller's original selections are saved, including appx: entries, not
                // approvedFiles, so the trusted shell, service and uninstaller paths are never
                // recorded.
                var result = new StrictPolicyController(root).Audit(userSid, policyPath, administrator);
                if (result.Success)
                    SaveAddedFiles(root, userSid, selections);
                return result;
            }
            finally
            {
                // Runs on success and failure alike. Handles are released only after the
                // controller's Audit has finished, then the temporary files are deleted; an
                // IOException from deletion is ignored, and deleting a file that was never created
                // does nothing.
                foreach (var handle in devicePathHandles) handle.Dispose();
                try { File.Delete(policyPath); } catch (IOException) { }
                try { File.Delete(approvedList); } catch (IOException) { }
            }
        }
        catch (Exception ex)
        {
            return new StrictPolicyResult(false, "无法开启严格保护：" + ex.Message,
                new("error", userSid, null, false, false));
        }
    }

    /// <summary>
    /// Sets the Application Identity service (AppIDSvc) to start automatically, using sc.exe only
    /// when the start mode is not Auto, then starts it; the script throws if it is not Running
    /// afterwards. It is called before each controller Audit on both backends.
    /// </summary>
    private static void StartIdentityService()
    {
        StrictPolicyController.PowerShell("""
            $service = Get-CimInstance Win32_Service -Filter "Name='AppIDSvc'"
            if ($service.StartMode -ne 'Auto') {
                & (Join-Path $env:WINDIR 'System32\sc.exe') config AppIDSvc start=auto | Out-Null
                if ($LASTEXITCODE -ne 0) { throw '无法将 Windows 应用程序标识服务设置为自动。' }
            }
            Start-Service -Name AppIDSvc
            if ((Get-Service -Name AppIDSvc).Status -ne 'Running') {
                throw 'Windows 应用程序标识服务未能启动。'
            }
            """, includeStartupApplications: false, timeoutMilliseconds: 20_000);
    }

    /// <summary>
    /// HasSavedSelection starts false and is filled in later by Preview. IsAdministrator is true
    /// only for a JSON true, and entries with an empty name or SID are dropped. A missing name or
    /// sid property throws, which Preview's catch turns into an unsupported result.
    /// </summary>
    private static List<SetupAccount> ReadAccounts(JsonElement value) =>
        [.. value.EnumerateArray().Select(x => new SetupAccount(
            x.GetProperty("name").GetString() ?? "",
            x.GetProperty("sid").GetString() ?? "",
            false,
            x.TryGetProperty("isAdministrator", out var admin) && admin.ValueKind == JsonValueKind.True))
            .Where(x => x.Name.Length > 0 && x.Sid.Length > 0)];

    /// <summary>
    /// Both name and path must be non-empty; appx: paths pass through unchanged.
    /// </summary>
    private static List<SetupApplication> ReadApplications(JsonElement value) =>
        [.. value.EnumerateArray().Select(x => new SetupApplication(
            x.GetProperty("name").GetString() ?? "",
            x.GetProperty("path").GetString() ?? ""))
            .Where(x => x.Name.Length > 0 && x.Path.Length > 0)];

    // Add saved approvals that the scan did not list and record which accounts
    // saved each path. Unlisted entries are skipped when they are package
    // selections or no longer a normal .exe/.msi file.
    private static void MergeAddedFiles(List<SetupApplication> applications, IReadOnlyList<SetupAccount> accounts)
    {
        // Reads the same data-root file as Preview; only the "*" legacy list and lists for
        // currently detected accounts are used.
        var savedSelections = ReadAddedFiles(Core.Store.DataPaths.Root);
        var existingSids = accounts.Select(account => account.Sid).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Flattening to (path, SID) pairs and grouping by path case-insensitively gives one entry
        // per path, together with every SID that saved it.
        foreach (var entry in savedSelections
                     .Where(pair => pair.Key == "*" || existingSids.Contains(pair.Key))
                     .SelectMany(pair => pair.Value.Files.Select(path => (Path: path, Sid: pair.Key)))
                     .GroupBy(item => item.Path, StringComparer.OrdinalIgnoreCase))
        {
            var path = entry.Key;
            var existingIndex = applications.FindIndex(item => item.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
            if (existingIndex < 0)
            {
                // Paths the scan did not list are checked again: packages absent from the scan are
                // dropped, as are paths that are missing, behind a reparse point, or not
                // .exe/.msi.
                if (IsPackage(path) ||
                    !File.Exists(path) || HasReparsePoint(path) ||
                    Path.GetExtension(path).ToLowerInvariant() is not (".exe" or ".msi")) continue;
            }
            // "*" is not a detected SID, so a path saved only in the legacy list gets an empty
            // SavedFor. Saved under both "*" and S-1-5-21-x-1001, it gets just that SID.
            var savedFor = entry.Select(item => item.Sid).Distinct().Where(existingSids.Contains).ToArray();
            // New entries use the file name with its extension as the display name, so
            // C:\Tools\calc2.exe shows as calc2.exe.
            if (existingIndex >= 0)
            {
                // Keep the scanned entry in place and only record who saved it.
                applications[existingIndex] = applications[existingIndex] with { SavedFor = savedFor };
            }
            else
                applications.Add(new(Path.GetFileName(path), path, savedFor));
        }
    }

    /// <summary>
    /// Returns saved selections keyed by SID, compared case-insensitively. A missing file, invalid
    /// JSON or an IOException gives an empty dictionary; exceptions of other types reach the
    /// caller.
    /// </summary>
    private static Dictionary<string, SavedSelection> ReadAddedFiles(string root)
    {
        var file = Path.Combine(root, AddedFilesName);
        if (!File.Exists(file)) return new(StringComparer.OrdinalIgnoreCase);
        try
        {
            StrictDirectory.RequireTrustedFile(file);
            using var document = JsonDocument.Parse(File.ReadAllText(file));
            var result = new Dictionary<string, SavedSelection>(StringComparer.OrdinalIgnoreCase);
            // A top-level array is read as the shared "*" list, never as a snapshot.
            if (document.RootElement.ValueKind == JsonValueKind.Array)
            {
                // Legacy flat array of approved absolute paths.
                result["*"] = new(ReadPaths(document.RootElement), false);
                return result;
            }
            if (document.RootElement.ValueKind != JsonValueKind.Object) return result;
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // A bare array is a non-snapshot list. An object counts only with a Files array,
                // and is a snapshot only when IsSnapshot is JSON true. Other shapes are skipped,
                // and a later duplicate key overwrites an earlier one.
                if (property.Value.ValueKind == JsonValueKind.Array)
                    result[property.Name] = new(ReadPaths(property.Value), false);
                else if (property.Value.ValueKind == JsonValueKind.Object &&
                         property.Value.TryGetProperty("Files", out var files) &&
                         files.ValueKind == JsonValueKind.Array)
                    result[property.Name] = new(ReadPaths(files),
                        property.Value.TryGetProperty("IsSnapshot", out var snapshot) &&
                        snapshot.ValueKind == JsonValueKind.True);
            }
            return result;
        }
        catch (JsonException) { return new(StringComparer.OrdinalIgnoreCase); }
        catch (IOException) { return new(StringComparer.OrdinalIgnoreCase); }
    }

    /// <summary>
    /// Files holds the saved paths or appx: selections for one key; IsSnapshot marks entries
    /// written by SaveAddedFiles.
    /// </summary>
    private sealed record SavedSelection(List<string> Files, bool IsSnapshot);

    /// <summary>
    /// Keeps only string elements that are not blank; numbers, nulls and empty strings are dropped
    /// without error.
    /// </summary>
    private static List<string> ReadPaths(JsonElement array) =>
        array.EnumerateArray().Where(value => value.ValueKind == JsonValueKind.String)
            .Select(value => value.GetString()!).Where(value => !string.IsNullOrWhiteSpace(value)).ToList();

    /// <summary>
    /// Replaces one account's saved selection. appx: entries are kept as written, other values are
    /// made absolute with GetFullPath, and duplicates are removed case-insensitively. Entries of
    /// other accounts are read first and written back unchanged.
    /// </summary>
    private static void SaveAddedFiles(string root, string userSid, IReadOnlyList<string> approvedFiles)
    {
        var file = Path.Combine(root, AddedFilesName);
        var paths = approvedFiles
            .Select(selection => IsPackage(selection) ? (string?)selection : System.IO.Path.GetFullPath(selection))
            .Where(path => path is not null)
            .Cast<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var selections = ReadAddedFiles(root);
        // The legacy shared list is dropped once an account saves its own selection.
        selections.Remove("*");
        selections[userSid] = new(paths.ToList(), true);
        // The content goes to a uniquely named temporary file that is then moved over the target
        // with overwrite, so the target is only replaced by a fully written file. After a
        // successful move the Delete in finally finds nothing; after a failed write it removes the
        // partial file.
        var temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // Default serializer naming writes the record properties as Files and IsSnapshot, the
            // same names ReadAddedFiles looks for.
            File.WriteAllText(temporary,
                JsonSerializer.Serialize(selections, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temporary, file, true);
        }
        finally
        {
            File.Delete(temporary);
        }
    }

    private static bool IsPackage(string value) =>
        value.StartsWith(PackagePrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns true when the path or any ancestor directory up to the drive root carries the
    /// reparse-point attribute. The loop starts at the parent directory and ends when Parent
    /// returns null at the root. The final File.GetAttributes throws if the path does not exist, so
    /// callers check existence first.
    /// </summary>
    private static bool HasReparsePoint(string path)
    {
        // Refuse paths under junction or symlink ancestors.
        for (var parent = new DirectoryInfo(Path.GetDirectoryName(path)!); parent is not null; parent = parent.Parent)
        {
            if ((parent.Attributes & FileAttributes.ReparsePoint) != 0)
                return true;
        }
        return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
    }

    /// <summary>
    /// Supported is the verdict and Message the text shown either way; Accounts and Applications
    /// may be filled even when Supported is false.
    /// </summary>
    public sealed record StrictSetupPreview(bool Supported, string Message, IReadOnlyList<SetupAccount> Accounts, IReadOnlyList<SetupApplication> Applications);
    /// <summary>
    /// HasSavedSelection is set by Preview from the saved-selection file; IsAdministrator comes
    /// from Administrators group membership in the script.
    /// </summary>
    public sealed record SetupAccount(string Name, string Sid, bool HasSavedSelection = false,
        bool IsAdministrator = false);
    /// <summary>
    /// Path is an absolute executable path or an appx: package family. SavedFor lists the detected
    /// SIDs that saved this path, and is null for scanned entries with no saved record.
    /// </summary>
    public sealed record SetupApplication(string Name, string Path, string[]? SavedFor = null);
}

/*
 * Drives one install request through a service subcommand channel: it reads the stored approval
 * and install state, lets a Windows administrator launch the approved installer, then lists
 * candidate programs and sends the ticked paths to be allowed. Every service call goes through the
 * injected _command delegate, with a 90-second timeout for reads and no timeout for the installer
 * launch. The flags _canStart and _canChoose are set by PresentState or ShowProblem, and
 * RefreshControls combines them with _administrator and _busy to enable buttons. After each call
 * that changes state, the window reads the state again, so the display follows what the service
 * recorded.
 */
using System.Runtime.InteropServices;
using PellaNia.Core.Models;
using PellaNia.Core.Protocol;
using PellaNia.Core.Security;
using PellaNia.Shell.Services;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Windows;

namespace PellaNia.Shell.Windows;

/// <summary>安装解除向导：启动批准过的安装包，Windows 核验后再暴露程序候选。</summary>
public partial class StrictInstallWindow : Window
{
    /// <summary>
    /// Web defaults mean camelCase names and case-insensitive property matching when parsing the
    /// service's JSON output.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Bound to ApplicationList; holds both service candidates and hand-picked files, with paths
    /// kept unique ignoring case.
    /// </summary>
    private readonly ObservableCollection<ApplicationChoice> _applications = new();
    private readonly string _requestId;
    /// <summary>
    /// True while a service call runs; it blocks window closing and makes the button handlers
    /// return early.
    /// </summary>
    private bool _busy;
    private readonly bool _administrator;
    /// <summary>
    /// Takes a timeout and an argument array, and yields the exit code plus both output streams.
    /// </summary>
    private readonly Func<TimeSpan, string[], Task<(int Code, string StandardOutput, string StandardError)>> _command;
    private InstallationPhase _phase;
    private bool _canStart;
    private bool _canChoose;

    /// <summary>守护人控制台打开某个申请的安装向导。</summary>
    public StrictInstallWindow(string requestId)
        : this(requestId, WindowsAdministrator.IsElevated)
    {
    }

    /// <summary>
    /// Uses StrictServiceCommand.RunAsync as the channel, so only the public constructor's
    /// elevation check differs from the test path.
    /// </summary>
    internal StrictInstallWindow(string requestId, bool administrator)
        : this(requestId, administrator, StrictServiceCommand.RunAsync)
    {
    }

    /// <summary>测试替身与产品流程共用同一条带超时的服务子命令通道。</summary>
    internal StrictInstallWindow(
        string requestId,
        bool administrator,
        Func<TimeSpan, string[], Task<(int Code, string StandardOutput, string StandardError)>> command)
    {
        _command = command; _administrator = administrator;
        _requestId = requestId;
        InitializeComponent();
        ApplicationList.ItemsSource = _applications;
        // State is read only after the window has loaded, so the named controls already exist when
        // PresentState writes to them.
        Loaded += async (_, _) => await ReadStateAsync();
        // Closing is cancelled while a call is in flight, so the window cannot vanish mid-install
        // or mid-allow.
        Closing += (_, e) => e.Cancel = _busy;
    }

    private void PresentState(InstallationStateView result)
    {
        // Cloud-automatic requests get no start or choose actions at all; the heading and message
        // come from CloudAutomaticPresentation built on a request view, and blank messages become
        // null.
        if (result.CloudAutomatic)
        {
            _canChoose = _canStart = false; _applications.Clear();
            var cloud = new InstallRequestView
            {
                ApprovalMode = RequestApprovalMode.CloudAutomatic,
                Status = result.ApprovalStatus,
                CloudExecutionState = result.CloudExecutionState,
                CloudExecutionMessage = string.IsNullOrWhiteSpace(result.Message) ? null : result.Message
            };
            StateTitleText.Text = CloudAutomaticPresentation.Heading(cloud);
            StateText.Text = CloudAutomaticPresentation.Message(cloud);
            NextStepText.Text = "此申请由守护服务自动处理，无需开通码或再次启动安装。需要家属检查时，请核对上方原因后重新申请。";
            EmptyStateText.Text = "安装及程序许可由受控流程核验，不需要手工选择程序。关闭本窗口不影响后台任务。";
            ListNoticeText.Text = "";
            RefreshControls();
            return;
        }
        // This branch goes through ShowProblem, so start and choose stay disabled whether or not
        // Completed is set; only the title and next-step text change.
        if (result.InstallAsOriginalUser)
        {
            ShowProblem(result.Completed ? "安装及核验已完成" : "老人账户安装流程", result.Message,
                result.Completed
                    ? "请在老人账户从桌面或开始菜单打开软件。"
                    : "请老人输入家属给的6位开通码，继续原安装向导；本流程自动核验程序，无需手工选择放行。");
            return;
        }
        // Starting needs both the service's CanStart and the NotStarted phase; choosing is allowed
        // only in Succeeded or Ready, and any other phase clears stale candidates.
        _phase = InstallationProgress.Phase(result.Started, result.Completed, result.ExitCode, result.ApplicationsAllowed, result.NeedsReview);
        _canStart = result.CanStart && _phase == InstallationPhase.NotStarted;
        _canChoose = _phase is InstallationPhase.Succeeded or InstallationPhase.Ready;
        if (!_canChoose) _applications.Clear();
        ListNoticeText.Text = "";

        StateTitleText.Foreground = _phase == InstallationPhase.Failed ? System.Windows.Media.Brushes.Firebrick : System.Windows.Media.Brushes.Black;
        switch (_phase)
        {
            case InstallationPhase.NotStarted:
                // When start is blocked, the title follows the approval status; any status other
                // than Pending, Expired or Rejected falls to the generic invalid-request title.
                StateTitleText.Text = _canStart ? "审批通过，尚未安装" : result.ApprovalStatus switch
                {
                    RequestStatus.Pending => "等待审批，尚未安装",
                    RequestStatus.Expired => "审批已过期，尚未安装",
                    RequestStatus.Rejected => "审批未通过，尚未安装",
                    _ => "申请已失效，尚未安装"
                };
                StateText.Text = _canStart ? "家属已批准本次申请，安装包还没有启动。" : "当前申请不能启动安装。审批通过与安装完成会分别显示。";
                NextStepText.Text = _canStart ? "点击「启动原安装包」，在安装向导中完成安装。可选择时，请为所有用户安装。" : "返回控制台处理审批；已过期或已失效的申请，请由老人账户重新提交适用的官方安装包。";
                EmptyStateText.Text = "安装尚未完成，这里暂不列出程序。";
                break;
            case InstallationPhase.Installing:
                StateTitleText.Text = "安装中";
                StateText.Text = string.IsNullOrWhiteSpace(result.Message) ? "管理员已启动安装包，尚未收到结束结果。" : result.Message;
                NextStepText.Text = "请在安装向导中完成操作，再点击「刷新安装状态」。若安装窗口已经退出且结果一直不更新，请重新提交申请。";
                EmptyStateText.Text = "正在等待安装结果，暂不能选择或放行程序。";
                break;
            case InstallationPhase.Unconfirmed:
                StateTitleText.Text = "安装结果待核验";
                StateText.Text = string.IsNullOrWhiteSpace(result.Message) ? "这份申请已有启动记录，但没有可确认的成功结果。" : result.Message;
                NextStepText.Text = "请先等待后台核验或点击「刷新安装状态」。结果持续不明时，请由管理员检查安装情况或重新提交申请；当前不能直接放行程序。";
                EmptyStateText.Text = "安装尚未通过成功核验，暂不能选择程序。";
                break;
            case InstallationPhase.Failed:
                StateTitleText.Text = "安装失败";
                StateText.Text = InstallationProgress.FailureDetails(result.ExitCode, result.Message);
                NextStepText.Text = "请先查看安装器的提示。若提示已有新版，请关闭这条旧申请，到白名单扫描页面确认已有软件；其他失败请从官方来源取得适用的安装包，再由老人账户重新提交申请。此失败申请不能直接放行程序。";
                EmptyStateText.Text = "本次安装失败，没有可确认的程序列表。\n请按上方提示处理；审批通过不会将失败安装变成成功。";
                break;
            // Reached for Succeeded, Ready and any other phase value; the title depends only on
            // whether applications are already allowed.
            default:
                StateTitleText.Text = result.ApplicationsAllowed ? "安装成功，已允许运行" : "安装成功，待确认程序";
                // 1641 and 3010 are the Windows Installer success codes that mean a restart was
                // started or is required.
                StateText.Text = result.ExitCode is 1641 or 3010 ? "安装程序报告成功，需要重启电脑。" : "安装程序已报告成功。请确认实际装好的软件。";
                NextStepText.Text = result.ApplicationsAllowed ? "请让老人从开始菜单打开软件，确认可以使用。" : "勾选需要使用的程序，再点击「允许老人使用」。未自动找到时，可刷新或手动选择 Program Files 中装好的程序。";
                EmptyStateText.Text = "安装成功，但尚未找到可确认的程序。\n可点击「刷新已安装程序」或「选择程序文件…」。";
                break;
        }
        RefreshControls();
    }

    /// <summary>
    /// Locks the window: no start, no choosing, list cleared and a red title; a blank reason is
    /// replaced with a fallback sentence.
    /// </summary>
    private void ShowProblem(string title, string reason, string nextStep)
    {
        _canStart = _canChoose = false; _applications.Clear();
        StateTitleText.Text = title;
        StateTitleText.Foreground = System.Windows.Media.Brushes.Firebrick;
        StateText.Text = string.IsNullOrWhiteSpace(reason) ? "没有收到可用的结果。" : reason;
        NextStepText.Text = nextStep;
        EmptyStateText.Text = "状态尚未确认，暂不能选择或放行程序。";
        ListNoticeText.Text = "";
        RefreshControls();
    }

    private async void OnRefreshState(object sender, RoutedEventArgs e) => await ReadStateAsync();
    private void OnChoicesChanged(object sender, RoutedEventArgs e) => RefreshControls();
    private void OnClose(object sender, RoutedEventArgs e) => Close();

    private void RefreshControls()
    {
        // Returns early while the named buttons do not exist yet.
        if (StartButton is null || RefreshStateButton is null) return;
        // Every action needs administrator rights and no call in flight; Allow also needs at least
        // one ticked entry.
        StartButton.IsEnabled = _administrator && !_busy && _canStart;
        RefreshStateButton.IsEnabled = _administrator && !_busy;
        RefreshButton.IsEnabled = AddButton.IsEnabled = _administrator && !_busy && _canChoose;
        AllowButton.IsEnabled = _administrator && !_busy && _canChoose && _applications.Any(app => app.IsSelected);
        EmptyStateBorder.Visibility = _applications.Count == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }

    /// <summary>读取服务中保存的审批与安装状态；只读，不修改批准内容。</summary>
    private async Task<bool> ReadStateAsync()
    {
        // Without elevation no service call is made; the problem view is shown and false tells
        // callers the state was not read.
        if (!_administrator)
        {
            ShowProblem("需要 Windows 管理员权限", "此操作需要 Windows 管理员权限。请切换到管理员账户，在守护人控制台重新打开此功能。守护人密码用于审批，不会提升 Windows 账户权限。", "切换到管理员账户后，从守护人控制台重新打开安装窗口。");
            return false;
        }
        SetBusy(true);
        try
        {
            var result = await RunAsync("--strict-install-state", _requestId);
            // A nonzero exit becomes an exception carrying stderr (or stdout) as text, which the
            // catch below turns into a problem view.
            if (result.Code != 0) throw new InvalidOperationException(Message(result));
            // A literal JSON null deserializes to null and is treated as missing data.
            var state = JsonSerializer.Deserialize<InstallationStateView>(result.StandardOutput, Json) ??
                throw new InvalidDataException("未返回审批和安装状态。");
            PresentState(state);
            // Candidates load inside the same busy period, and only when the new state allows
            // choosing.
            if (_canChoose) await LoadApplicationsAsync();
            return true;
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException or InvalidOperationException)
        { ShowProblem("无法读取安装状态", ex.Message, "点击「刷新安装状态」重试；若服务无响应，请关闭窗口并由管理员检查守护服务。"); return false; }
        finally { SetBusy(false); }
    }

    private async void OnStart(object sender, RoutedEventArgs e)
    {
        // Re-checked here because a click can arrive before the button state catches up.
        if (!_administrator || !_canStart || _busy) return;
        StartButton.IsEnabled = false;
        SetBusy(true);
        StateTitleText.Text = "安装中";
        StateText.Text = "正在运行批准过的安装包，请完成安装向导。";
        EmptyStateText.Text = "正在等待安装结果，暂不能放行程序。";
        try
        {
            // 指定 --wait 让管理员在安装向导关闭后立刻得到确定结果。
            var result = await _command(Timeout.InfiniteTimeSpan, ["--install-approved", _requestId, "--wait"]);
            // State is re-read whatever the exit code, since the service may have recorded a
            // failure or a completion.
            var stateUpdated = await ReadStateAsync();
            // The start error is shown only if the state could not be read or the phase is still
            // NotStarted; otherwise the phase view, such as Failed, already explains the outcome.
            if (result.Code != 0 && (!stateUpdated || _phase == InstallationPhase.NotStarted))
                ShowProblem("未能启动安装", Message(result), "请核对管理员权限和审批有效期；原包失效时，请重新提交官方安装包申请。");
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Reloads candidates without re-reading the state; existing entries and their ticks are kept
    /// and new paths are appended.
    /// </summary>
    private async void OnRefresh(object sender, RoutedEventArgs e)
    {
        if (!_canChoose || _busy) return;
        SetBusy(true);
        try { await LoadApplicationsAsync(); }
        finally { SetBusy(false); }
    }

    private async Task LoadApplicationsAsync()
    {
        var result = await RunAsync("--strict-install-candidates", _requestId);
        // On failure this returns before RefreshControls; both callers refresh afterwards through
        // SetBusy(false) in their finally blocks.
        if (result.Code != 0)
        {
            ListNoticeText.Text = "安装成功，但程序列表读取失败：" + Message(result) + "\n可刷新重试，或点击「选择程序文件…」。";
            return;
        }
        try
        {
            var apps = JsonSerializer.Deserialize<ApplicationChoice[]>(result.StandardOutput, Json) ?? [];
            // Paths are compared ignoring case, so repeated refreshes add no duplicates and an
            // existing entry keeps its tick.
            foreach (var app in apps)
                if (!_applications.Any(existing => existing.Path.Equals(app.Path, StringComparison.OrdinalIgnoreCase)))
                    _applications.Add(app);
            ListNoticeText.Text = _applications.Count == 0 ? "未自动找到程序，请刷新或手动选择安装后的 EXE。" : $"找到 {_applications.Count} 个候选程序，请核对名称和路径后勾选。";
        }
        catch (JsonException)
        { ListNoticeText.Text = "安装成功，但程序列表无法解析。请刷新重试，或手动选择装好的程序。"; }
        RefreshControls();
    }

    private void OnAdd(object sender, RoutedEventArgs e)
    {
        if (!_canChoose || _busy) return;
        // Starts in Program Files, allows several EXE files and requires that each file exists.
        var dialog = new OpenFileDialog { Title = "选择装好的程序", Filter = "程序 (*.exe)|*.exe", InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), CheckFileExists = true, Multiselect = true };
        if (dialog.ShowDialog(this) != true) return;
        // New picks are added ticked and named by their file name; paths already listed are
        // skipped and keep their current tick.
        foreach (var path in dialog.FileNames)
            if (_applications.FirstOrDefault(app => app.Path.Equals(path, StringComparison.OrdinalIgnoreCase)) is null)
                _applications.Add(new ApplicationChoice(Path.GetFileName(path), path) { IsSelected = true });
        RefreshControls();
    }

    private async void OnAllow(object sender, RoutedEventArgs e)
    {
        if (!_administrator || !_canChoose || _busy) return;
        // Only ticked paths are sent; with none ticked a notice is shown and no service call is
        // made.
        var selected = _applications.Where(app => app.IsSelected).Select(app => app.Path).ToArray();
        if (selected.Length == 0) { ListNoticeText.Text = "请先勾选装好的程序。"; return; }
        SetBusy(true);
        try
        {
            // Arguments are the request id followed by each selected path, in list order.
            var result = await RunAsync(["--strict-allow-installed", _requestId, .. selected]);
            // On success the state is re-read so the title shows that applications are allowed;
            // the bool result is ignored.
            if (result.Code == 0) _ = await ReadStateAsync();
            else ListNoticeText.Text = "安装已成功，但放行未完成：" + Message(result) + "\n请核对程序文件，或在白名单扫描页面重新确认。";
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Disables the whole window content, not just the buttons, then recomputes button states.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        ((UIElement)Content).IsEnabled = !busy;
        RefreshControls();
    }

    /// <summary>
    /// Fixed 90-second timeout for every call except the installer launch, which waits without a
    /// limit.
    /// </summary>
    private Task<(int Code, string StandardOutput, string StandardError)> RunAsync(params string[] args)
        => _command(TimeSpan.FromSeconds(90), args);

    /// <summary>
    /// Non-blank stderr wins; otherwise trimmed stdout is used, which may be empty.
    /// </summary>
    private static string Message((int Code, string StandardOutput, string StandardError) result)
    {
        if (!string.IsNullOrWhiteSpace(result.StandardError)) return result.StandardError.Trim();
        return result.StandardOutput.Trim();
    }

    /// <summary>
    /// Path identifies an entry within the list; IsSelected is the only mutable member and is read
    /// by RefreshControls and OnAllow.
    /// </summary>
    private sealed record ApplicationChoice(string Name, string Path) { public bool IsSelected { get; set; } }
}

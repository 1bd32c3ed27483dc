using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using PellaNia.Core.Models;
using PellaNia.Core.Protocol;
using PellaNia.Shell.Services;

namespace PellaNia.Shell.Windows;

/// <summary>
/// 程序被拦下时的弹窗：发起安装或运行申请，等家人同意或输入开通码，获批后启动安装。
/// </summary>
public partial class BlockedPopupWindow : Window
{
    private readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromSeconds(3) };
    private InstallRequestView? _request;
    private Func<Task>? _action;

    public string ForFilePath { get; }
    public string? ForRequestId => _request?.Id;

    /// <summary>服务报告的一次拦截。</summary>
    public BlockedPopupWindow(BlockedEvent blocked) : this(blocked.FilePath)
    {
        HeadText.Text = $"「{blocked.SoftwareName ?? Path.GetFileName(blocked.FilePath)}」需要家人同意";
        Loaded += async (_, _) => await ShowBlockedAsync(blocked);
    }

    /// <summary>家人已经同意的申请：直接进入可以安装的状态。</summary>
    public BlockedPopupWindow(InstallRequestView request) : this(request.FilePath)
    {
        Loaded += (_, _) => UpdateToApproved(request);
    }

    /// <summary>刚提交的申请：等待家人同意或输入开通码。</summary>
    public BlockedPopupWindow(string filePath, InstallRequestView request) : this(filePath)
    {
        Loaded += (_, _) => GoWaiting(request, poll: true);
    }

    private BlockedPopupWindow(string filePath)
    {
        InitializeComponent();
        ForFilePath = filePath;
        _poll.Tick += async (_, _) => await PollAsync();
        Closed += (_, _) =>
        {
            _poll.Stop();
            App.ShowNextBlockedProgram();
        };
    }

    /// <summary>界面自检：不连接服务，直接显示等待状态。</summary>
    public void TestGoWaiting(InstallRequestView request) => GoWaiting(request, poll: false);

    public void UpdateToApproved(InstallRequestView request)
    {
        _request = request;
        _poll.Stop();
        HeadText.Text = $"家人已同意「{request.SoftwareName}」";
        CodePanel.Visibility = Visibility.Collapsed;
        if (request.RunOnly || request.Status == RequestStatus.RunAllowed)
        {
            Finish("已允许运行，请重新打开原软件。");
        }
        else if (request.RequiresGuardianInstall)
        {
            Finish("请等待家人在电脑上完成安装。");
        }
        else
        {
            StateText.Text = "现在可以安装了，请点击「开始安装」。";
            SetAction("开始安装", async () =>
            {
                await App.Hub.LaunchInstallerAsync(request, CancellationToken.None);
                Close();
            });
        }
    }

    private async Task ShowBlockedAsync(BlockedEvent blocked)
    {
        if (blocked.RequestId is { } requestId)
        {
            var current = PipeClient.DataOf<InstallRequestView>(await App.Pipe.CallAsync("get-request", new RequestIdPayload(requestId)));
            if (current is not null)
            {
                GoWaiting(current, poll: true);
                return;
            }
        }
        if (blocked.RunApprovalUnavailableReason is { } reason)
        {
            StateText.Text = reason;
            return;
        }
        if (blocked.Source == "AppLocker" && blocked.RunOnly)
        {
            StateText.Text = "这个程序还没有获准运行。需要时可以向家人申请。";
            SetAction("申请运行", async () => Submit(await App.Pipe.CallStrictCodeAsync("strict-run-request", new RunRequestPayload(blocked.Id))));
        }
        else if (blocked.Source == "AppLocker")
        {
            StateText.Text = "这个安装包需要家人同意才能安装。";
            SetAction("申请安装", async () => Submit(await App.Pipe.StrictRequestAsync(blocked.FilePath)));
        }
        else
        {
            StateText.Text = "电脑守护拦下了这个程序。需要时可以向家人申请。";
            SetAction("申请安装", async () => Submit(await App.Pipe.CallAsync("create-request",
                new CreateRequestPayload(blocked.FilePath, blocked.SoftwareName, null))));
        }
    }

    private void Submit(PipeReply? reply)
    {
        if (PipeClient.DataOf<InstallRequestView>(reply) is { } request) GoWaiting(request, poll: true);
        else StateText.Text = reply?.Error ?? "无法连接电脑守护服务，请稍后重试。";
    }

    private void GoWaiting(InstallRequestView request, bool poll)
    {
        _request = request;
        HeadText.Text = $"「{request.SoftwareName}」需要家人同意";
        ActionButton.Visibility = Visibility.Collapsed;
        var cloud = request.ApprovalMode == RequestApprovalMode.CloudAutomatic;
        StateText.Text = cloud
            ? CloudAutomaticPresentation.Message(request)
            : "已通知家人，请等待家人同意，或输入家人给的 6 位开通码。";
        if (request.Report is { } report)
        {
            ReportBox.Text = report.ConclusionText + "\n\n" + report.Summary;
            ReportBox.Visibility = Visibility.Visible;
        }
        CodePanel.Visibility = !cloud && request.Status is RequestStatus.Pending or RequestStatus.Approved
            ? Visibility.Visible : Visibility.Collapsed;
        if (poll) _poll.Start();
    }

    private async Task PollAsync()
    {
        if (_request is null) return;
        var current = PipeClient.DataOf<InstallRequestView>(await App.Pipe.CallAsync("get-request", new RequestIdPayload(_request.Id)));
        if (current is null) return;
        _request = current;
        switch (current.Status)
        {
            case RequestStatus.Approved when !current.RequiresGuardianInstall:
            case RequestStatus.RunAllowed:
                UpdateToApproved(current);
                break;
            case RequestStatus.Rejected:
                Finish("家人暂未同意。" + (string.IsNullOrWhiteSpace(current.GuardianNote) ? "" : "\n家人留言：" + current.GuardianNote));
                break;
            case RequestStatus.Expired or RequestStatus.Cancelled or RequestStatus.Failed:
                Finish("这份申请已结束。需要时请重新申请。");
                break;
            default:
                if (current.ApprovalMode == RequestApprovalMode.CloudAutomatic) StateText.Text = CloudAutomaticPresentation.Message(current);
                break;
        }
    }

    private async void OnCode(object sender, RoutedEventArgs e)
    {
        if (_request is not { } request) return;
        var code = CodeBox.Text.Trim();
        if (code.Length != 6 || !code.All(char.IsAsciiDigit))
        {
            StateText.Text = "请输入完整的 6 位开通码。";
            return;
        }
        CodeButton.IsEnabled = false;
        try
        {
            if (App.Hub.CanSubmitStrictRequest) await RedeemStrictCodeAsync(request, code);
            else
            {
                var reply = await App.Pipe.CallAsync("approve-by-code", new ApproveByCodePayload(request.Id, code));
                if (PipeClient.DataOf<InstallRequestView>(reply) is { } approved) UpdateToApproved(approved);
                else StateText.Text = reply?.Error ?? "无法连接电脑守护服务，请稍后重试。";
            }
        }
        finally
        {
            CodeButton.IsEnabled = true;
        }
    }

    /// <summary>严格保护下兑换开通码：运行申请直接放行，安装包或交给后台，或临时放行暂存的原安装包。</summary>
    private async Task RedeemStrictCodeAsync(InstallRequestView request, string code)
    {
        var reply = await App.Pipe.CallStrictCodeAsync("strict-code", new ApproveByCodePayload(request.Id, code));
        if (PipeClient.DataOf<StrictCodeLaunchData>(reply) is not { } launch)
        {
            StateText.Text = reply?.Error ?? "无法连接电脑守护服务，请稍后重试。";
            return;
        }
        _poll.Stop();
        CodePanel.Visibility = Visibility.Collapsed;
        if (launch.Request.RunOnly)
        {
            Finish("已允许运行，请重新打开原软件。");
            return;
        }
        if (launch.Background || string.IsNullOrEmpty(launch.StagedPath))
        {
            Finish("家人已同意，安装正在进行，完成后会出现在开始菜单。");
            return;
        }
        StateText.Text = "正在打开安装程序，请按提示完成安装。";
        try
        {
            using var process = Process.Start(new ProcessStartInfo(launch.StagedPath)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(launch.StagedPath) ?? "",
            });
            if (process is not null) await process.WaitForExitAsync();
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            StateText.Text = "安装程序没有打开：" + ex.Message;
        }
        finally
        {
            // 安装结束（或没能打开）后立即收回这次临时放行。
            await App.Pipe.CallStrictCodeAsync("strict-code-complete", new RequestIdPayload(request.Id));
        }
        Finish("安装程序已结束。如果软件没有出现在开始菜单，请联系家人。");
    }

    private void OnCodeKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) OnCode(sender, e);
    }

    private async void OnAction(object sender, RoutedEventArgs e)
    {
        if (_action is null) return;
        ActionButton.IsEnabled = false;
        try { await _action(); }
        catch (InvalidOperationException ex) { StateText.Text = ex.Message; }
        finally { ActionButton.IsEnabled = true; }
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Close();

    private void SetAction(string text, Func<Task> action)
    {
        _action = action;
        ActionButton.Content = text;
        ActionButton.Visibility = Visibility.Visible;
    }

    private void Finish(string message)
    {
        _poll.Stop();
        StateText.Text = message;
        CodePanel.Visibility = Visibility.Collapsed;
        ActionButton.Visibility = Visibility.Collapsed;
        CancelButton.Content = "好的";
    }
}

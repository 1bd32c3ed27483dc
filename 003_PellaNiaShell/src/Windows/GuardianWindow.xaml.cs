using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using PellaNia.Core.Models;
using PellaNia.Core.Protocol;
using PellaNia.Core.Security;
using PellaNia.Shell.Services;

namespace PellaNia.Shell.Windows;

/// <summary>守护人控制台：打开时验证守护人密码，之后的操作都带着这个密码调用守护服务。</summary>
public partial class GuardianWindow : Window
{
    private string _password = "";
    private List<WhitelistEntry> _whitelist = [];
    private List<InstallRequestView> _requests = [];
    private WhitelistEntry? _editing;

    private sealed record Row(string Id, string Text);

    public GuardianWindow()
    {
        InitializeComponent();
        Loaded += async (_, _) => await SignInAsync();
    }

    private async Task SignInAsync()
    {
        // 还没有（或刚清空了）守护人密码：没有能验证的密码，和 App.ShowFirstRunSetup 一样先设置。
        if (PipeClient.DataOf<StatusData>(await App.Pipe.CallAsync("get-status")) is { Status.PasswordSet: false })
        {
            // The wizard is shown modeless and this console closes. The wizard's own OnClosing
            // keeps it open until a password is saved.
            new FirstRunWizardWindow("守护人密码尚未设置或已被清空，请设置新的守护人密码。").Show();
            Close();
            return;
        }
        var prompt = new PasswordPromptWindow("请输入守护人密码") { Owner = this };
        if (prompt.ShowDialog() != true)
        {
            Close();
            return;
        }
        // The typed password goes in the same argument slot that CallAsync later fills with
        // _password.
        var reply = await App.Pipe.CallAsync("verify-password", null, prompt.Password);
        if (PipeClient.DataOf<VerifyPasswordResult>(reply) is not { Valid: true })
        {
            // A null reply means no connection. Any other reply without Valid true, including an
            // error reply, is reported as a wrong password.
            MessageBox.Show(reply is null ? "无法连接电脑守护服务。" : "守护人密码不正确。", "守护人控制台");
            Close();
            return;
        }
        // Stored only after the service accepted it, since every later CallAsync sends it. Config
        // loads first, so its summary shows unless a later load fails and overwrites StatusText.
        _password = prompt.Password;
        await LoadConfigAsync();
        await LoadWhitelistAsync();
        await LoadRequestsAsync();
        await LoadRecordsAsync();
    }

    /// <summary>调用服务；失败时在底部显示原因并返回 null。</summary>
    private async Task<PipeReply?> CallAsync(string type, object? payload = null)
    {
        var reply = await App.Pipe.CallAsync(type, payload, _password);
        if (reply is null) StatusText.Text = "无法连接电脑守护服务。";
        else if (!reply.Ok) StatusText.Text = reply.Error;
        // Callers only test for null, so a reply with Ok false is treated like no connection. The
        // reason is already in StatusText.
        return reply is { Ok: true } ? reply : null;
    }

    private async Task LoadConfigAsync()
    {
        if (PipeClient.DataOf<ConfigView>(await CallAsync("get-config")) is not { } config) return;
        ProtectionBox.IsChecked = config.ProtectionEnabled;
        WatchdogBox.IsChecked = config.WatchdogEnabled;
        AutoAllowBox.IsChecked = config.AutoAllowWhitelistedInstallers;
        LocalAppDataBox.IsChecked = config.StrictLocalAppData;
        RemovableBox.IsChecked = config.BlockRemovableDrives;
        ApproveAllBox.IsChecked = config.ApproveAllInstalls;
        PermitMinutesBox.Text = config.TempPermitMinutes.ToString();
        ExpiresHoursBox.Text = config.RequestExpiresHours.ToString();
        MachineNameBox.Text = config.MachineName;
        PushChannelBox.Text = config.PushChannel;
        CloudUrlBox.Text = config.CloudBaseUrl ?? "";
        CloudAutomaticBox.IsChecked = config.CloudAutomaticApprovalEnabled;
        StatusText.Text = $"推送：{(config.PushReady ? "已配置" : "未配置")}　VirusTotal：{(config.VirusTotalSet ? "已配置" : "未配置")}　云端：{(config.CloudReady ? "已连接" : "未连接")}";
    }

    private async void OnSaveConfig(object sender, RoutedEventArgs e)
    {
        // Blank text becomes null instead of an empty string. The secret boxes are never filled
        // from get-config, so leaving them empty sends null.
        static string? Changed(TextBox box) => string.IsNullOrWhiteSpace(box.Text) ? null : box.Text.Trim();
        var payload = new SetConfigPayload
        {
            ProtectionEnabled = ProtectionBox.IsChecked == true,
            WatchdogEnabled = WatchdogBox.IsChecked == true,
            AutoAllowWhitelistedInstallers = AutoAllowBox.IsChecked == true,
            StrictLocalAppData = LocalAppDataBox.IsChecked == true,
            BlockRemovableDrives = RemovableBox.IsChecked == true,
            ApproveAllInstalls = ApproveAllBox.IsChecked == true,
            TempPermitMinutes = int.TryParse(PermitMinutesBox.Text, out var minutes) ? minutes : null,
            RequestExpiresHours = int.TryParse(ExpiresHoursBox.Text, out var hours) ? hours : null,
            MachineName = Changed(MachineNameBox),
            PushChannel = PushChannelBox.Text,
            PushServerChanKey = Changed(ServerChanBox),
            PushPushPlusToken = Changed(PushPlusBox),
            VirusTotalApiKey = Changed(VirusTotalBox),
            CloudBaseUrl = CloudUrlBox.Text.Trim(),
            FamilyKey = Changed(FamilyKeyBox),
            DeviceToken = Changed(DeviceTokenBox),
            CloudAutomaticApprovalEnabled = CloudAutomaticBox.IsChecked == true,
        };
        if (await CallAsync("set-config", payload) is null) return;
        // Reloading rewrites StatusText with the config summary, so the saved notice is prefixed
        // after the reload.
        await LoadConfigAsync();
        StatusText.Text = "设置已保存。" + StatusText.Text;
    }

    private async void OnTestPush(object sender, RoutedEventArgs e)
    {
        if (await CallAsync("test-push") is not null) StatusText.Text = "测试推送已发出，请查看微信。";
    }

    private async void OnTestVirusTotal(object sender, RoutedEventArgs e)
    {
        if (await CallAsync("test-virustotal", new TestVirusTotalPayload(VirusTotalBox.Text.Trim())) is { } reply)
            StatusText.Text = "VirusTotal 连接正常：" + reply.Data;
    }

    private async void OnSetPassword(object sender, RoutedEventArgs e)
    {
        if (await CallAsync("set-password", new SetPasswordPayload(NewPasswordBox.Password)) is null) return;
        // Updated only after the service accepted the change, because every later call must carry
        // the new password.
        _password = NewPasswordBox.Password;
        NewPasswordBox.Clear();
        StatusText.Text = "守护人密码已修改。";
    }

    private async Task LoadWhitelistAsync()
    {
        // Null data gives an empty list, so the list is cleared rather than left stale.
        _whitelist = PipeClient.DataOf<List<WhitelistEntry>>(await CallAsync("get-whitelist")) ?? [];
        WhitelistList.ItemsSource = _whitelist;
    }

    private void OnWhitelistSelected(object sender, SelectionChangedEventArgs e)
    {
        if (WhitelistList.SelectedItem is not WhitelistEntry entry) return;
        _editing = entry;
        EntryNameBox.Text = entry.Name;
        EntryProcessBox.Text = string.Join(Environment.NewLine, entry.ProcessNames);
        EntryPathBox.Text = string.Join(Environment.NewLine, entry.PathPatterns);
        EntrySignerBox.Text = string.Join(Environment.NewLine, entry.SignerKeywords);
    }

    private void OnNewEntry(object sender, RoutedEventArgs e)
    {
        _editing = null;
        WhitelistList.SelectedItem = null;
        EntryNameBox.Text = EntryProcessBox.Text = EntryPathBox.Text = EntrySignerBox.Text = "";
    }

    private async void OnSaveEntry(object sender, RoutedEventArgs e)
    {
        // The text is split on '\n' only. TrimEntries strips the '\r' left by Environment.NewLine,
        // and blank lines are dropped, so "a\r\n\r\nb" gives ["a", "b"].
        static List<string> Lines(TextBox box) => box.Text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        // This edits the selected entry object itself. A new WhitelistEntry is made only when
        // nothing is selected.
        var entry = _editing ?? new WhitelistEntry();
        entry.Name = EntryNameBox.Text.Trim();
        entry.ProcessNames = Lines(EntryProcessBox);
        entry.PathPatterns = Lines(EntryPathBox);
        entry.SignerKeywords = Lines(EntrySignerBox);
        if (await CallAsync("save-whitelist-entry", new SaveWhitelistEntryPayload(entry)) is null) return;
        await LoadWhitelistAsync();
        StatusText.Text = "白名单已保存，规则已重新应用。";
    }

    private async void OnRemoveEntry(object sender, RoutedEventArgs e)
    {
        if (WhitelistList.SelectedItem is not WhitelistEntry entry) return;
        if (MessageBox.Show($"删除白名单「{entry.Name}」？", "白名单", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        if (await CallAsync("remove-whitelist", new RemoveWhitelistPayload(entry.Id)) is null) return;
        // Clears the editor so _editing no longer points at the removed entry.
        OnNewEntry(sender, e);
        await LoadWhitelistAsync();
    }

    private async Task LoadRequestsAsync()
    {
        _requests = PipeClient.DataOf<List<InstallRequestView>>(await CallAsync("get-requests")) ?? [];
        // The list shows Row projections, and the Id is what ties a row back to _requests and to
        // decide-request.
        RequestList.ItemsSource = _requests.Select(r => new Row(r.Id,
            $"{r.CreatedAt:MM-dd HH:mm}  {r.SoftwareName}  [{r.Status}]  {r.Report?.ConclusionText}")).ToList();
    }

    /// <summary>由家人安装（不以老人身份安装）的申请，才有守护人控制台打开的安装向导。</summary>
    private InstallRequestView? SelectedFamilyInstall => RequestList.SelectedItem is Row row
        ? _requests.Find(r => r.Id == row.Id && r.RequiresGuardianInstall && !r.InstallAsOriginalUser)
        : null;

    private void OnRequestSelected(object sender, SelectionChangedEventArgs e)
        => InstallButton.Visibility = SelectedFamilyInstall is null ? Visibility.Collapsed : Visibility.Visible;

    private void OnOpenInstall(object sender, RoutedEventArgs e)
    {
        if (SelectedFamilyInstall is not { } request) return;
        // An elevated console opens the install window in this process.
        if (WindowsAdministrator.IsElevated) { new StrictInstallWindow(request.Id).Show(); return; }
        try
        {
            // 控制台没有管理员权限：以 "runas" 另起一个只显示安装窗口的 Shell，由 Windows 弹出提权确认。
            using var _ = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                Environment.ProcessPath!, $"--strict-install {request.Id}") { UseShellExecute = true, Verb = "runas" });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            MessageBox.Show("已取消管理员授权，安装窗口未打开。", "提示");
        }
    }

    private async void OnRefreshRequests(object sender, RoutedEventArgs e) => await LoadRequestsAsync();

    private async void OnApprove(object sender, RoutedEventArgs e) => await DecideAsync(true);

    private async void OnReject(object sender, RoutedEventArgs e) => await DecideAsync(false);

    private async Task DecideAsync(bool approved)
    {
        // A note that is blank or only whitespace is sent as null.
        if (RequestList.SelectedItem is not Row row) { StatusText.Text = "请先选中一条申请。"; return; }
        var note = string.IsNullOrWhiteSpace(NoteBox.Text) ? null : NoteBox.Text.Trim();
        if (await CallAsync("decide-request", new DecideRequestPayload(row.Id, approved, note)) is null) return;
        StatusText.Text = approved ? "已同意。" : "已拒绝。";
        await LoadRequestsAsync();
    }

    private async Task LoadRecordsAsync()
    {
        var events = PipeClient.DataOf<List<BlockedEvent>>(await CallAsync("get-events")) ?? [];
        EventList.ItemsSource = events.Select(evt => new Row(evt.Id, $"{evt.Time:MM-dd HH:mm}  {evt.SoftwareName ?? evt.ProcessName}  {evt.Action}  {evt.FilePath}")).ToList();
        var software = PipeClient.DataOf<List<NewSoftwareEvent>>(await CallAsync("get-software")) ?? [];
        SoftwareList.ItemsSource = software.Select(item => new Row(item.Id,
            $"{item.Time:MM-dd HH:mm}  {item.DisplayName}  {item.Publisher}{(item.WhitelistMatch ? "  （白名单：" + item.WhitelistEntryName + "）" : "")}")).ToList();
    }

    private async void OnRefreshRecords(object sender, RoutedEventArgs e) => await LoadRecordsAsync();

    private async void OnResetPolicy(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("重置会删除电脑守护写入的全部软件限制规则，继续吗？", "重置策略", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        if (await CallAsync("reset-policy", new ResetPolicyPayload(ResetEnableBox.IsChecked == true)) is not null)
            StatusText.Text = "策略已重置。";
    }

    private async void OnReloadPolicy(object sender, RoutedEventArgs e)
    {
        if (await CallAsync("reload-policy") is { } reply) StatusText.Text = "策略已重新应用：" + reply.Data;
    }

    private async void OnPauseStrict(object sender, RoutedEventArgs e)
    {
        // Only non-numeric text is rejected here. The number itself is passed on unchecked.
        if (!int.TryParse(PauseMinutesBox.Text, out var minutes)) { StatusText.Text = "请输入暂停的分钟数。"; return; }
        if (await CallAsync("pause-strict", new PauseStrictPayload(minutes)) is not null) StatusText.Text = $"已暂停拦截 {minutes} 分钟。";
    }

    private async void OnResumeStrict(object sender, RoutedEventArgs e)
    {
        if (await CallAsync("resume-strict") is not null) StatusText.Text = "已恢复拦截。";
    }

    private async void OnExportDiagnostics(object sender, RoutedEventArgs e)
    {
        // A successful reply without Data stops here before any file dialog appears.
        if (await CallAsync("export-diagnostics") is not { Data: { } data }) return;
        var dialog = new SaveFileDialog { FileName = $"pellania-diagnostics-{DateTime.Now:yyyyMMdd-HHmm}.json", Filter = "JSON (*.json)|*.json" };
        if (dialog.ShowDialog(this) != true) return;
        // The JSON is written exactly as the service sent it.
        await File.WriteAllTextAsync(dialog.FileName, data.GetRawText());
        StatusText.Text = "诊断信息已导出（密钥与密码已隐去）：" + dialog.FileName;
    }

    private async void OnAccountOverview(object sender, RoutedEventArgs e)
    {
        if (PipeClient.DataOf<AccountOverviewView>(await CallAsync("get-account-overview")) is not { } account) return;
        // ExpiresAtUtc is converted to local time before only the date part is shown.
        AccountText.Text = $"家庭：{account.FamilyName}　套餐：{account.PlanName}{(account.ExpiresAtUtc is { } until ? "（到期 " + until.ToLocalTime().ToString("yyyy-MM-dd") + "）" : "")}\n" +
                           $"设备数：{account.DeviceCount}　AI 试用剩余：{account.AiTrialRemaining}/{account.AiTrialQuota}";
    }

    private async void OnLoadCloudAdmin(object sender, RoutedEventArgs e)
    {
        if (PipeClient.DataOf<CloudAdminConfigView>(await CallAsync("get-cloud-admin-config")) is not { } config) return;
        CloudPushChannelBox.Text = config.PushChannel;
        WeChatAppIdBox.Text = config.WeChatAppId;
        WeChatTemplateBox.Text = config.WeChatTemplateId;
        WeChatOpenIdBox.Text = config.WeChatRecipientOpenId;
        LlmProviderBox.Text = config.LlmProvider;
        LlmBaseUrlBox.Text = config.LlmBaseUrl;
        LlmModelBox.Text = config.LlmModel;
        LlmSearchBox.IsChecked = config.LlmEnableSearch;
        LlmTimeoutBox.Text = config.LlmTimeoutSeconds.ToString();
        // Secrets are only reported as set or unset. WeChatSecretBox and LlmKeyBox are never
        // filled, so a blank box sends null.
        StatusText.Text = $"AppSecret：{(config.WeChatAppSecretSet ? "已设置" : "未设置")}　AI Key：{(config.LlmApiKeySet ? "已设置" : "未设置")}";
    }

    private async void OnSaveCloudAdmin(object sender, RoutedEventArgs e)
    {
        static string? Changed(TextBox box) => string.IsNullOrWhiteSpace(box.Text) ? null : box.Text.Trim();
        var payload = new SaveCloudAdminConfigPayload
        {
            PushChannel = Changed(CloudPushChannelBox),
            WeChatAppId = Changed(WeChatAppIdBox),
            WeChatAppSecret = Changed(WeChatSecretBox),
            WeChatTemplateId = Changed(WeChatTemplateBox),
            WeChatRecipientOpenId = Changed(WeChatOpenIdBox),
            LlmProvider = Changed(LlmProviderBox),
            LlmBaseUrl = Changed(LlmBaseUrlBox),
            LlmModel = Changed(LlmModelBox),
            LlmEnableSearch = LlmSearchBox.IsChecked == true,
            LlmTimeoutSeconds = int.TryParse(LlmTimeoutBox.Text, out var seconds) ? seconds : null,
            LlmApiKey = Changed(LlmKeyBox),
        };
        if (await CallAsync("save-cloud-admin-config", payload) is not null) StatusText.Text = "云端设置已保存。";
    }
}

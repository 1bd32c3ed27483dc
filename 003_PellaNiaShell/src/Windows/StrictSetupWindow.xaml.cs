/*
 * Runs strict-protection setup by calling the guardian service's command-line program through
 * StrictServiceCommand.RunAsync and showing what it prints. When the window loads, and when the
 * recheck button is used, a preview command returns JSON that fills the account box and a ticked
 * list keyed by application path. A scan instead fills the list with scan item ids and remembers
 * the scan id. _scanId therefore says which kind of list is showing: audit accepts only a preview
 * list, while apply and revoke need a scan list. RunAsync lets one command run at a time and
 * disables the window until it ends.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using PellaNia.Shell.Services;

namespace PellaNia.Shell.Windows;

/// <summary>
/// 严格保护设置：通过守护服务的命令行预览账户与软件（--strict-setup-preview）、试用检查
/// （--strict-setup-audit）、一键开启（--strict-quick-enable），以及按扫描清单放行或收回软件
/// （--strict-inventory-scan / -apply / -revoke）。
/// </summary>
public partial class StrictSetupWindow : Window
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching, so the service's JSON
    /// fields bind to the positional records below.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Each service command gets five minutes.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(5);
    private readonly ObservableCollection<Choice> _choices = new();
    /// <summary>
    /// Null while the list comes from a preview; set by a scan, whose item ids are only meaningful
    /// together with this id.
    /// </summary>
    private string? _scanId;
    /// <summary>
    /// Set only inside RunAsync; it also blocks closing the window.
    /// </summary>
    private bool _busy;

    private sealed record Account(string Name, string Sid, bool HasSavedSelection, bool IsAdministrator)
    {
        public string Label => Name + (IsAdministrator ? "（管理员）" : "") + (HasSavedSelection ? "（已有选择）" : "");
    }
    private sealed record SetupApplication(string Name, string Path);
    private sealed record Preview(bool Supported, string Message, List<Account> Accounts, List<SetupApplication> Applications);
    private sealed record ScanApplication(string Id, string Name, string Path);
    private sealed record Scan(string ScanId, List<ScanApplication> Applications);

    /// <summary>
    /// Id is what gets sent to the service: the application path for preview rows, the scan item id
    /// for scan rows.
    /// </summary>
    private sealed class Choice(string id, string name, string path) : INotifyPropertyChanged
    {
        private bool _selected;
        public string Id { get; } = id;
        public string Name { get; } = name;
        public string Path { get; } = path;
        public bool IsSelected
        {
            get => _selected;
            set { _selected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); }
        }
        public event PropertyChangedEventHandler? PropertyChanged;
    }

    public StrictSetupWindow()
    {
        InitializeComponent();
        ApplicationList.ItemsSource = _choices;
        Loaded += async (_, _) => await PreviewAsync();
        // Closing is refused while a command runs; RunAsync's finally clears _busy again.
        Closing += (_, e) => e.Cancel = _busy;
    }

    private string? SelectedSid => (AccountBox.SelectedItem as Account)?.Sid;
    /// <summary>
    /// Ids of the ticked rows, in list order.
    /// </summary>
    private string[] Selected => _choices.Where(choice => choice.IsSelected).Select(choice => choice.Id).ToArray();

    private async Task PreviewAsync()
    {
        var output = await RunAsync("正在检查本机账户与软件…", "--strict-setup-preview");
        if (output is null) return;
        var preview = JsonSerializer.Deserialize<Preview>(output, Json);
        if (preview is null) return;
        MessageText.Text = preview.Message;
        AccountBox.ItemsSource = preview.Accounts;
        // Prefers the first non-administrator account. For accounts [Admin (administrator),
        // Grandma] FindIndex gives 1. If every account is an administrator, FindIndex gives -1 and
        // the first account is used.
        AccountBox.SelectedIndex = preview.Accounts.FindIndex(account => !account.IsAdministrator) is var index and >= 0 ? index : 0;
        // Preview rows replace any scan list, so the scan id is dropped and apply or revoke refuse
        // to run until a new scan.
        _scanId = null;
        _choices.Clear();
        foreach (var application in preview.Applications) _choices.Add(new Choice(application.Path, application.Name, application.Path));
        ListNoticeText.Text = $"共 {_choices.Count} 款软件，勾选老人要用的。";
    }

    private async void OnPreview(object sender, RoutedEventArgs e) => await PreviewAsync();

    private async void OnAudit(object sender, RoutedEventArgs e)
    {
        // A scan list would send scan ids where paths are expected, hence the check. An empty
        // selection still runs the audit with only the SID.
        if (SelectedSid is not { } sid || _scanId is not null) { MessageText.Text = "请先选择账户，并在「重新检查」列出的软件中勾选。"; return; }
        await RunAsync("正在生成白名单并开始试用检查…", ["--strict-setup-audit", sid, .. Selected]);
    }

    private async void OnQuickEnable(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("将放行本机现有软件并立即开启严格保护，继续吗？", "一键开启保护", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        // With no account selected, the command is sent without a SID.
        await RunAsync("正在开启严格保护…", SelectedSid is { } sid ? ["--strict-quick-enable", sid] : ["--strict-quick-enable"]);
    }

    private async void OnScan(object sender, RoutedEventArgs e)
    {
        if (SelectedSid is not { } sid) { MessageText.Text = "请先选择要保护的账户。"; return; }
        var output = await RunAsync("正在扫描已装软件…", "--strict-inventory-scan", sid);
        // If the JSON deserializes to null, the previous list and scan id stay as they were.
        if (output is null || JsonSerializer.Deserialize<Scan>(output, Json) is not { } scan) return;
        _scanId = scan.ScanId;
        _choices.Clear();
        foreach (var application in scan.Applications) _choices.Add(new Choice(application.Id, application.Name, application.Path));
        ListNoticeText.Text = $"扫描到 {_choices.Count} 款软件，勾选后可放行或收回。";
    }

    private async void OnApply(object sender, RoutedEventArgs e) => await InventoryAsync("--strict-inventory-apply", "正在放行所选软件…");

    private async void OnRevoke(object sender, RoutedEventArgs e) => await InventoryAsync("--strict-inventory-revoke", "正在收回所选软件…");

    private async Task InventoryAsync(string command, string working)
    {
        if (SelectedSid is not { } sid || _scanId is not { } scanId || Selected.Length == 0)
        {
            MessageText.Text = "请先「扫描已装软件」，再勾选要处理的软件。";
            return;
        }
        // Argument order is command, SID, scan id, then the ticked scan ids.
        await RunAsync(working, [command, sid, scanId, .. Selected]);
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    /// <summary>运行一条服务命令；成功返回标准输出，失败把原因显示出来并返回 null。</summary>
    private async Task<string?> RunAsync(string working, params string[] args)
    {
        // A call made while another is running returns null, just as a failed command does.
        if (_busy) return null;
        _busy = true;
        // Disabling the window greys out every control, so no other handler can start a command
        // meanwhile.
        IsEnabled = false;
        MessageText.Text = working;
        try
        {
            var (code, output, error) = await StrictServiceCommand.RunAsync(Timeout, args);
            if (code != 0)
            {
                // Shows stderr when it has text, otherwise stdout.
                MessageText.Text = string.IsNullOrWhiteSpace(error) ? output : error;
                return null;
            }
            // Preview and scan output is JSON that the caller parses, so it is not shown. Every
            // other command shows its output, or "已完成" when the output is blank.
            if (!args[0].EndsWith("-preview") && !args[0].EndsWith("-scan"))
                MessageText.Text = string.IsNullOrWhiteSpace(output) ? "已完成。" : output;
            return output;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or JsonException)
        {
            MessageText.Text = "无法运行守护服务程序：" + ex.Message;
            return null;
        }
        finally
        {
            // Runs on every path, including exceptions not caught above, so the window never stays
            // locked.
            _busy = false;
            IsEnabled = true;
        }
    }
}

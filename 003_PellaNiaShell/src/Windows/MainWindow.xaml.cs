/*
 * Shows the shell's main window: a status banner, metric tiles, a request list and a
 * background-event list, all drawn from App.Hub's cached status, plus an update centre driven by
 * App.Pipe calls. RefreshFromHub is the one rendering pass, and SwitchNav re-runs it so the list
 * length follows the active tab. _recentRequests holds the requests behind the visible rows, so
 * selection indices map back to requests. Update state flows from "get-update-status" replies into
 * ApplyMainUpdateProgressUi, with at most one polling loop at a time. Closing the window only
 * hides it.
 */
using System.Windows;
using System.Windows.Media;
using PellaNia.Core;
using PellaNia.Core.Models;
using PellaNia.Core.Protocol;
using PellaNia.Shell.Services;
using Microsoft.Win32;

namespace PellaNia.Shell.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Requests behind the rows of RequestList, in the same order. Row index i is request i only
    /// while this array is non-empty; the placeholder row is not in it, so the bounds checks in
    /// SelectedRequest and OnRemoteCode reject that row.
    /// </summary>
    private InstallRequestView[] _recentRequests = [];
    /// <summary>
    /// Set on the first hide so the tray balloon appears only once per window instance.
    /// </summary>
    private bool _hiddenOnce;
    /// <summary>
    /// Non-null while a strict upload is running. OnStrictApply reads it to turn its button into a
    /// cancel button, and the progress callback reads it to drop late reports.
    /// </summary>
    private CancellationTokenSource? _strictUpload;
    /// <summary>
    /// True while the update service reports the "restoring-strict" state. RefreshFromHub uses it
    /// to show the restoring banner instead of the basic-protection or unprotected banner, and
    /// clears it once the mode reads "enforced".
    /// </summary>
    private bool _restoringStrictAfterUpdate;

    public MainWindow()
    {
        InitializeComponent();
        HeaderText.Text = "电脑守护";
        VersionBadgeText.Text = $"PellaNia {Brand.Version}";
        MainUpdateVersionText.Text = $"当前版本：v{Brand.Version}";
        // 先用缓存立即展示，再从服务端刷新，避免窗口首屏空白。
        RefreshFromHub();
        // Order matters: the update state is synced first so a shell restarted mid-upgrade shows
        // the restoring banner at once. The hub refresh follows. The forced update check is not
        // awaited, so it cannot hold up the handler.
        Loaded += async (_, _) =>
        {
            await SyncUpdateStateOnStartupAsync();
            // 服务端权威状态（含 Shell 尚未收到过的已拦截记录）先于用户交互落地。
            await App.Hub.RefreshAsync();
            _ = CheckUpdateSilentlyAsync(true);
        };
        IsVisibleChanged += (_, _) =>
        {
            // Each time the window is shown again it asks for an update check. The 60-second
            // throttle in CheckUpdateSilentlyAsync keeps repeated show/hide cycles from flooding
            // the pipe.
            if (IsVisible)
            {
                _ = CheckUpdateSilentlyAsync();
            }
        };
    }


    /// <summary>
    /// Key of the current tab. SwitchNav sets it, and RefreshFromHub reads it to pick how many
    /// requests to list.
    /// </summary>
    private string _activeNav = "overview";
    /// <summary>
    /// Starts at MinValue so the first non-forced check is never throttled.
    /// </summary>
    private DateTime _lastSilentUpdateCheckUtc = DateTime.MinValue;

    private void OnSelectOverview(object sender, RoutedEventArgs e) => SwitchNav("overview");
    private void OnSelectApprovals(object sender, RoutedEventArgs e) => SwitchNav("approvals");
    private void OnSelectBackground(object sender, RoutedEventArgs e) => SwitchNav("background");
    private void OnSelectUpdate(object sender, RoutedEventArgs e)
    {
        // Opening the update tab both re-syncs any in-flight upgrade and asks for a fresh check;
        // neither call is awaited.
        SwitchNav("update");
        _ = SyncUpdateStateOnStartupAsync();
        _ = CheckUpdateSilentlyAsync();
    }

    /// <summary>
    /// Visibility of the sections depends on the tab. Overview shows the banner, the metrics and
    /// the request list; approvals shows only the request list; background shows the
    /// background-event list; update shows the update panel. The closing RefreshFromHub is needed
    /// because the request count (6 or 25) depends on _activeNav.
    /// </summary>
    private void SwitchNav(string tab)
    {
        _activeNav = tab;
        var activeBg = new SolidColorBrush(Color.FromRgb(0xE5, 0xE5, 0xEA));
        NavOverviewButton.Background = tab == "overview" ? activeBg : Brushes.Transparent;
        NavApprovalsButton.Background = tab == "approvals" ? activeBg : Brushes.Transparent;
        NavBackgroundButton.Background = tab == "background" ? activeBg : Brushes.Transparent;
        NavUpdateButton.Background = tab == "update" ? activeBg : Brushes.Transparent;
        StatusBanner.Visibility = tab == "overview" ? Visibility.Visible : Visibility.Collapsed;
        MetricStrip.Visibility = tab == "overview" ? Visibility.Visible : Visibility.Collapsed;
        RequestList.Visibility = tab is "overview" or "approvals" ? Visibility.Visible : Visibility.Collapsed;
        BackgroundEventList.Visibility = tab == "background" ? Visibility.Visible : Visibility.Collapsed;
        UpdateViewPanel.Visibility = tab == "update" ? Visibility.Visible : Visibility.Collapsed;
        SectionTitleText.Text = tab switch
        {
            "approvals" => "全部安装与运行申请",
            "background" => "静默拦截的后台组件记录（不打扰老人）",
            "update" => "软件版本与系统升级",
            _ => "最近安装与放行"
        };
        RefreshFromHub();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Cancelling the close and hiding keeps the window object, and the App state it shows,
        // alive. base.OnClosing still runs, so any Closing handlers see the cancelled event.
        e.Cancel = true;
        Hide();
        if (!_hiddenOnce)
        {
            _hiddenOnce = true;
            App.ShowBalloon("电脑保护仍在运行", "窗口已最小化到右下角托盘，双击盾牌图标可重新打开。");
        }
        base.OnClosing(e);
    }

    /// <summary>把 Shell 当前缓存渲染到界面。</summary>
    public void RefreshFromHub()
    {
        // The pending-block button shows only for a positive count. The label always carries the
        // current count, even when hidden.
        PendingBlocksButton.Visibility = App.PendingBlockCount > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        PendingBlocksButton.Content = $"待处理提醒（{App.PendingBlockCount}）";
        StrictApplyButton.Visibility = App.Hub.CanSubmitStrictRequest
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Computed from the previous request list, so it stays valid on the early returns below.
        // It is recomputed after _recentRequests is rebuilt.
        RemoteCodeButton.Visibility = App.Hub.CanSubmitStrictRequest
            && _recentRequests.Any(CanEnterRemoteCode)
                ? Visibility.Visible
                : Visibility.Collapsed;

        // When the service is down, the banner is the only thing refreshed. Metrics and lists keep
        // their last rendered content.
        if (App.Hub.ServiceDown)
        {
            SetBanner(
                "无法读取保护状态",
                "服务连接异常",
                "请联系家人检查电脑守护服务是否正常运行",
                Color.FromRgb(0xC6, 0x28, 0x28),
                Color.FromRgb(0xFD, 0xEC, 0xEC),
                Color.FromRgb(0xF8, 0xD7, 0xD7));
            return;
        }

        var status = App.Hub.Status;
        if (status is null)
        {
            return;
        }

        if (status.StrictProtection.Mode == "error")
        {
            SetBanner(
                "严格保护策略异常",
                "需要家人检查",
                "请联系家人打开“家人设置”核对保护策略",
                Color.FromRgb(0xB4, 0x53, 0x09),
                Color.FromRgb(0xFF, 0xF4, 0xE0),
                Color.FromRgb(0xF7, 0xE1, 0xB5));
        }
        else if (status.StrictProtection.Mode == "paused")
        {
            // Minutes are rounded up and floored at 1 while a pause deadline exists. For example,
            // 90 seconds left gives ceil(1.5) = 2. A deadline already passed still gives 1. Only a
            // missing deadline gives 0, which selects the "resuming soon" subtitle.
            var leftMinutes = status.StrictProtection.PausedUntilUtc is { } until
                ? Math.Max(1, (int)Math.Ceiling((until - DateTime.UtcNow).TotalMinutes))
                : 0;
            var subtitle = leftMinutes > 0
                ? $"剩余约 {leftMinutes} 分钟，到期将自动恢复并放行新装软件"
                : "即将自动恢复严格保护";
            SetBanner(
                "维护模式 · 暂未拦截",
                "家属维护中",
                subtitle,
                Color.FromRgb(0xB4, 0x53, 0x09),
                Color.FromRgb(0xFF, 0xF4, 0xE0),
                Color.FromRgb(0xF7, 0xE1, 0xB5));
        }
        else if (status.StrictProtection.Mode == "enforced")
        {
            // Reaching "enforced" ends the post-upgrade restore phase, so the restoring banner
            // cannot stick once protection is back.
            _restoringStrictAfterUpdate = false;
            SetBanner(
                "电脑已受保护",
                "严格保护运行中",
                "所有新软件安装均需家人远程同意，老人可安心使用",
                Color.FromRgb(0x1B, 0x6E, 0x2D),
                Color.FromRgb(0xE8, 0xF8, 0xED),
                Color.FromRgb(0xD6, 0xF0, 0xDD));
        }
        else if (_restoringStrictAfterUpdate)
        {
            SetBanner(
                "升级完成，正在恢复保护…",
                "自动恢复严格保护中",
                $"已升级至 v{Brand.Version}，后台正在自动重新开启严格保护（约 25 秒），请稍候",
                Color.FromRgb(0x00, 0x51, 0xA8),
                Color.FromRgb(0xEB, 0xF4, 0xFF),
                Color.FromRgb(0xCF, 0xE0, 0xF5));
        }
        else if (status.Status.ProtectionEnabled)
        {
            SetBanner(
                "安装监测运行中",
                "基础保护中",
                "当前正在监测新软件安装，建议开启严格保护",
                Color.FromRgb(0x1B, 0x6E, 0x2D),
                Color.FromRgb(0xE8, 0xF8, 0xED),
                Color.FromRgb(0xD6, 0xF0, 0xDD));
        }
        else
        {
            SetBanner(
                "保护未开启",
                "暂未启用保护",
                "请联系家人打开“家人设置”启用保护",
                Color.FromRgb(0xB4, 0x53, 0x09),
                Color.FromRgb(0xFF, 0xF4, 0xE0),
                Color.FromRgb(0xF7, 0xE1, 0xB5));
        }

        // At most 20 silent background events, in the order status.Events gives them. The metric
        // below counts this capped array, so it never shows more than 20.
        var backgroundEvents = status.Events
            .Where(e => e.SilentBackground)
            .Take(20)
            .ToArray();
        MetricBlockedText.Text = $"{status.Status.BlockedToday} 次";
        MetricRemoteText.Text = status.StrictProtection.Mode == "enforced"
            ? "已开启"
            : "未开启";
        MetricBackgroundText.Text = $"{backgroundEvents.Length} 条";

        // 刷新重建列表项，先记下当前选中的请求并在新列表里按 Id 恢复选中位置。
        var selectedId = RequestList.SelectedIndex >= 0 && RequestList.SelectedIndex < _recentRequests.Length
            ? _recentRequests[RequestList.SelectedIndex].Id
            : null;
        // The selected Id is read from the old array before it is replaced. FindIndex on the new
        // array then returns -1 when that request dropped out, which clears the selection. If
        // nothing was selected, selectedId is null, and the lookup only matches a request whose Id
        // is null.
        _recentRequests = [.. status.Requests.Take(_activeNav == "approvals" ? 25 : 6)];
        RemoteCodeButton.Visibility = App.Hub.CanSubmitStrictRequest && _recentRequests.Any(CanEnterRemoteCode)
            ? Visibility.Visible
            : Visibility.Collapsed;
        RequestList.Items.Clear();
        foreach (var r in _recentRequests)
        {
            RequestList.Items.Add(BuildRequestRow(r));
        }
        RequestList.SelectedIndex = Array.FindIndex(_recentRequests, r => r.Id == selectedId);
        // Called explicitly because the rebuild may leave the selection unchanged. The
        // open-approved button must still reflect the new request data.
        RefreshOpenApproved();
        if (RequestList.Items.Count == 0)
        {
            // Placeholder row only; _recentRequests stays empty, so selecting it yields no
            // request.
            RequestList.Items.Add(new ListRowItem(
                "还没有申请过安装新软件",
                "",
                "老人双击新安装包后会自动出现在这里",
                "正常", "#F2F2F7", "#6E6E73"));
        }

        BackgroundEventList.Items.Clear();
        foreach (var e in backgroundEvents)
        {
            // Falls back to the process name when the software name is blank or whitespace.
            var name = string.IsNullOrWhiteSpace(e.SoftwareName)
                ? e.ProcessName
                : e.SoftwareName;
            BackgroundEventList.Items.Add(new ListRowItem(
                name,
                $"{e.Time:MM月dd日 HH:mm}",
                e.FilePath,
                "后台静默",
                "#F2F2F7",
                "#6E6E73"));
        }
        if (BackgroundEventList.Items.Count == 0)
        {
            BackgroundEventList.Items.Add(new ListRowItem(
                "暂无静默拦截的后台组件记录",
                "",
                "系统与 Office 等后台组件拦截会自动静默记录在这里，不打扰老人。",
                "",
                "#FFFFFF", "#8E8E93"));
        }
    }

    /// <summary>
    /// Row model bound by the XAML list templates. Badge colours are hex strings for the binding to
    /// convert.
    /// </summary>
    private sealed record ListRowItem(
        string Title,
        string TimeText,
        string Detail,
        string BadgeText,
        string BadgeBg,
        string BadgeFg);

    private static ListRowItem BuildRequestRow(InstallRequestView r)
    {
        var text = RequestText(r);
        string badge;
        string badgeBg;
        string badgeFg;
        // Case order decides the badge. An Installed request counts as usable only when its
        // applications are allowed; otherwise it falls to the cloud-state checks and, failing
        // those, to the ended badge. Status cases listed earlier win over cloud states: a Pending
        // request whose cloud state is "Failed" still shows as awaiting approval, while a
        // Cancelled one with that cloud state shows as needing a check.
        switch (r.Status)
        {
            case RequestStatus.Installed when r.GuardianApplicationsAllowed:
                (badge, badgeBg, badgeFg) = ("可直接使用", "#E8F7EC", "#1B6E2D");
                break;
            case RequestStatus.RunAllowed:
                (badge, badgeBg, badgeFg) = ("已放行", "#E8F7EC", "#1B6E2D");
                break;
            case RequestStatus.Pending:
                (badge, badgeBg, badgeFg) = ("待审批", "#FFF4E0", "#8A5300");
                break;
            case RequestStatus.Rejected:
                (badge, badgeBg, badgeFg) = ("已拒绝", "#FDECEC", "#A51D17");
                break;
            case RequestStatus.Failed:
            // Reached for any status not matched above, so the cloud execution state can override
            // the ended badge. Failed status shares this badge.
            case var _
            when r.CloudExecutionState is "Failed" or "NeedsReview":
                (badge, badgeBg, badgeFg) = ("待检查", "#FDECEC", "#A51D17");
                break;
            case var _
            when r.CloudExecutionState == "WaitingForUser":
                (badge, badgeBg, badgeFg) = ("等待安装", "#E8F0FE", "#1A56DB");
                break;
            case RequestStatus.Approved:
                (badge, badgeBg, badgeFg) = ("处理中", "#E8F0FE", "#1A56DB");
                break;
            default:
                (badge, badgeBg, badgeFg) = ("已结束", "#F2F2F7", "#6E6E73");
                break;
        }

        return new ListRowItem(
            r.SoftwareName,
            $"{r.CreatedAt:MM月dd日 HH:mm}",
            text,
            badge,
            badgeBg,
            badgeFg);
    }

    /// <summary>
    /// Each click hands one queued blocked program to App; the count on the button is updated on
    /// the next RefreshFromHub.
    /// </summary>
    private void OnPendingBlocks(object sender, RoutedEventArgs e) => App.ShowNextBlockedProgram();

    /// <summary>把一条申请翻成老人看得懂的进度文案。</summary>
    private static string RequestText(InstallRequestView r)
    {
        // Cloud-automatic requests get their wording from CloudAutomaticPresentation and skip
        // every arm below.
        if (r.ApprovalMode == RequestApprovalMode.CloudAutomatic)
        {
            return CloudAutomaticPresentation.Message(r);
        }

        // Arms are tried top to bottom, and the guardian-install flags are checked before the
        // plain status arms. For example, an Approved request with GuardianInstallStarted == false
        // reads "install failed, can reapply", not "approved". GuardianInstallStarted is a
        // nullable bool: true means started, false means a failed start, and null means no install
        // yet, which lets control reach the status arms.
        return (r.RunOnly, r.Status, r.GuardianInstallStarted) switch
        {
            (_, RequestStatus.RunAllowed, _) => "✔ 已允许运行",
            (true, RequestStatus.Rejected, _) => "❌ 家人暂未同意运行",
            _ when r.GuardianInstallCompleted && r.GuardianInstallRebootRequired
                => "安装完成，需要重启",
            // 直接部署或原用户安装完成：若也放行成功，让老人直接打开；放行失败则如实提示，绝不能误报可打开。
            _ when r.GuardianInstallCompleted && (r.DirectDeployment || r.InstallAsOriginalUser)
                => r.GuardianApplicationsAllowed
                    ? "✅ 安装成功，可以直接打开"
                    : "✅ 安装成功，程序未能自动放行",
            _ when r.GuardianApplicationsAllowed
                => "家人已允许使用装好的软件",
            _ when r.GuardianInstallCompleted => "安装成功，等待家人允许使用",
            _ when r.GuardianInstallNeedsReview => "安装结果待核验" + FailureSuffix(r),
            _ when r.GuardianInstallStarted is true && r.InstallAsOriginalUser => "正在继续原安装流程",
            _ when r.GuardianInstallStarted is true => "家人已启动安装",
            _ when r.GuardianInstallStarted is false => "安装失败，可以重新申请" + FailureSuffix(r),
            (_, RequestStatus.Rejected, _) => "❌ 家人觉得先不装",
            (_, RequestStatus.Pending, _) => "🕐 正在等家人同意",
            (_, RequestStatus.Approved, _) when r.DirectDeployment => "✅ 开通码已验证，等待后台安装",
            // 远程自动部署：家人已同意，等老人输入开通码由服务执行安装。
            (_, RequestStatus.Approved, _) when r.RemoteDeployment => "✅ 家人已同意，等待输入开通码",
            // 非远程的老人本人安装：同意后等老人输入开通码继续原安装。
            (_, RequestStatus.Approved, _) when r.InstallAsOriginalUser => "✅ 家人已同意，请输入开通码继续原安装",
            // 家属安装方式：必须先等家人装完。
            (_, RequestStatus.Approved, _) when r.RequiresGuardianInstall => "✅ 家人已同意，等待家人安装",
            (_, RequestStatus.Approved, _) => "✅ 家人已同意，可以安装",
            (_, RequestStatus.Expired, _) => "⏰ 申请过期了，可重新申请",
            (_, RequestStatus.Installed, _) => "✔ 已装好",
            (_, RequestStatus.Failed, _) => "⚠ 没装成功，可再试",
            (_, RequestStatus.Cancelled, _) => "已取消",
            _ => r.Status.ToString(),
        };
    }

    /// <summary>
    /// Adds the guardian's message after a full-width colon, or nothing when the message is blank.
    /// </summary>
    private static string FailureSuffix(InstallRequestView request) =>
        string.IsNullOrWhiteSpace(request.GuardianInstallMessage)
            ? string.Empty
            : "：" + request.GuardianInstallMessage;

    /// <summary>
    /// One accent colour drives the pill text and the dot. The border colour is reused as the pill
    /// background, and the lighter background fills the banner.
    /// </summary>
    private void SetBanner(
        string title,
        string pill,
        string subtitle,
        Color accent,
        Color accentBg,
        Color accentBorder)
    {
        StatusText.Text = title;
        StatusPillText.Text = pill;
        StatusPillText.Foreground = new SolidColorBrush(accent);
        StatusDot.Fill = new SolidColorBrush(accent);
        StatusPill.Background = new SolidColorBrush(accentBorder);
        StatusSubtitleText.Text = subtitle;

        StatusBanner.Background = new SolidColorBrush(accentBg);
        StatusBanner.BorderBrush = new SolidColorBrush(accentBorder);
    }

    private void OnOpenGuardian(object sender, RoutedEventArgs e) => App.OpenGuardianWindow();

    /// <summary>列表中当前选中的申请，未选中时为 null。</summary>
    private InstallRequestView? SelectedRequest()
    {
        // Rejects -1 (no selection) and the index of any placeholder row, since the placeholder
        // has no entry in _recentRequests.
        if (RequestList.SelectedIndex < 0 || RequestList.SelectedIndex >= _recentRequests.Length)
        {
            return null;
        }
        return _recentRequests[RequestList.SelectedIndex];
    }

    private void OnRequestSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        RefreshOpenApproved();
    }

    private void RefreshOpenApproved()
    {
        // Selection changes can fire before the named button is connected, so this returns while
        // it is still null.
        if (OpenApprovedButton is null)
        {
            return;
        }
        var request = SelectedRequest();
        // Visible only when strict requests can be submitted and the selected request is
        // Installed, has its applications allowed, and lists at least one approved application.
        // The null-conditional makes a missing selection fail the Installed pattern.
        OpenApprovedButton.Visibility =
            App.Hub.CanSubmitStrictRequest
            && request?.Status is RequestStatus.Installed
            && request.GuardianApplicationsAllowed
            && request.ApprovedApplications.Count > 0
                ? Visibility.Visible
                : Visibility.Collapsed;
    }

    private void OnOpenApproved(object sender, RoutedEventArgs e)
    {
        var request = SelectedRequest();
        if (request is null)
        {
            return;
        }
        // A single approved application launches directly. With several, a fresh context menu is
        // built on each click, attached to the button and opened in place.
        if (request.ApprovedApplications.Count == 1)
        {
            Launch(request, request.ApprovedApplications[0]);
            return;
        }

        var menu = new System.Windows.Controls.ContextMenu();
        foreach (var application in request.ApprovedApplications)
        {
            var item = new System.Windows.Controls.MenuItem { Header = application.DisplayName };
            // The lambda captures this iteration's application, so each menu item launches its own
            // entry.
            item.Click += (_, _) => Launch(request, application);
            menu.Items.Add(item);
        }
        OpenApprovedButton.ContextMenu = menu;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Decides whether a request still expects a code from the user. It is true for a pending
    /// run-only request, and for original-user or remote-deployment requests that are Pending or
    /// Approved with no guardian install attempted yet (GuardianInstallStarted null).
    /// Cloud-automatic requests are judged by CloudAutomaticPresentation.
    /// </summary>
    private static bool CanEnterRemoteCode(InstallRequestView request)
    {
        if (request.ApprovalMode == RequestApprovalMode.CloudAutomatic)
        {
            return CloudAutomaticPresentation.CanEnterRemoteCode(request);
        }

        return (request.RunOnly && request.Status == RequestStatus.Pending)
            || (request.InstallAsOriginalUser
                && request.Status is RequestStatus.Pending or RequestStatus.Approved
                && request.GuardianInstallStarted is null)
            || (request.RemoteDeployment
                && request.Status is RequestStatus.Pending or RequestStatus.Approved
                && request.GuardianInstallStarted is null);
    }

    private void OnRemoteCode(object sender, RoutedEventArgs e)
    {
        if (!App.Hub.CanSubmitStrictRequest)
        {
            return;
        }
        var index = RequestList.SelectedIndex;
        // Re-checks eligibility here because the button is shown when any listed request
        // qualifies, not only the selected one.
        if (index < 0 || index >= _recentRequests.Length || !CanEnterRemoteCode(_recentRequests[index]))
        {
            MessageBox.Show("请先在列表里选中需要输入开通码的那条申请。", "输入开通码");
            return;
        }
        var request = _recentRequests[index];
        // 只保留一个开通码弹窗：重复打开会窗口叠窗口→一堆重复任务。已开着就激活它。
        var existing = System.Windows.Application.Current.Windows.OfType<BlockedPopupWindow>()
            .FirstOrDefault(w => w.ForRequestId == request.Id);
        if (existing is not null)
        {
            existing.Activate();
            return;
        }
        new BlockedPopupWindow(request.FilePath, request).Show();
    }

    private async void OnStrictApply(object sender, RoutedEventArgs e)
    {
        // A second click during an upload cancels it. The finally block of the first invocation
        // then resets the button and the field.
        if (_strictUpload is not null)
        {
            _strictUpload.Cancel();
            return;
        }
        if (!App.Hub.CanSubmitStrictRequest)
        {
            return;
        }
        var dialog = new OpenFileDialog
        {
            Title = "选择要申请安装的软件",
            Filter = "安装程序 (*.exe;*.msi)|*.exe;*.msi",
            CheckFileExists = true,
            Multiselect = false,
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        // Declared before the try, so the token source is disposed only after the finally block
        // has cleared _strictUpload.
        using var upload = new CancellationTokenSource();
        _strictUpload = upload;
        StrictApplyButton.Content = "正在提交，点此取消";
        try
        {
            var progress = new Progress<long>(bytes =>
            {
                // Progress<T> posts reports through the UI context, so a report can arrive after
                // cancellation or after the field was cleared. Those late reports are dropped so
                // the label cannot flip back to an upload message.
                if (!ReferenceEquals(_strictUpload, upload) || upload.IsCancellationRequested)
                {
                    return;
                }
                // Integer division to whole MiB: 5,000,000 bytes shows as 4 MiB.
                StrictApplyButton.Content = $"已上传 {bytes / 1048576:N0} MiB · 点此取消";
            });
            var reply = await App.Pipe.StrictRequestAsync(dialog.FileName, upload.Token, progress);
            // A cancelled submission ends silently, with no popup and no error box, whatever the
            // reply holds.
            if (upload.IsCancellationRequested)
            {
                return;
            }
            // A reply carrying a request opens its popup and then refreshes the hub so the new
            // request appears in the list. Otherwise the reply's error text, or a generic message,
            // is shown.
            var request = PipeClient.DataOf<InstallRequestView>(reply);
            if (request is not null)
            {
                new BlockedPopupWindow(dialog.FileName, request).Show();
                await App.Hub.RefreshAsync();
            }
            else
            {
                MessageBox.Show(
                    reply?.Error ?? "提交申请失败，请稍后重试。",
                    "安装申请", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        finally
        {
            _strictUpload = null;
            StrictApplyButton.Content = "申请安装包";
        }
    }

    private static void Launch(InstallRequestView request, ApprovedApplicationView application)
    {
        try
        {
            // Any exception from opening the application is shown to the user instead of escaping
            // the click handler.
            ApprovedApplicationLauncher.Open(request, application);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"无法打开已安装程序：{ex.Message}\n请家属核验程序文件和当前运行许可。",
                "打开软件", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // ---- 升级中心 ----
    private bool _updatePolling;
    /// <summary>
    /// Last successful check result. OnMainStartUpdate reads its LatestVersion for the confirmation
    /// text.
    /// </summary>
    private UpdateCheckView? _lastUpdateCheck;

    /// <summary>打开或显示窗口时自动检查是否有新版本，有则亮出徽标和升级入口。</summary>
    private async Task CheckUpdateSilentlyAsync(bool force = false)
    {
        // Non-forced checks run at most once per 60 seconds. The timestamp is set before the call,
        // so a failing call also starts the 60-second wait.
        if (!force && (DateTime.UtcNow - _lastSilentUpdateCheckUtc).TotalSeconds < 60)
        {
            return;
        }
        _lastSilentUpdateCheckUtc = DateTime.UtcNow;
        try
        {
            var reply = await App.Pipe.CallAsync("check-update", null);
            var check = PipeClient.DataOf<UpdateCheckView>(reply);
            // Only an Ok reply with data changes the UI. Failures and exceptions leave the
            // previous update display untouched.
            if (reply is { Ok: true } && check is not null)
            {
                ApplyUpdateCheckResult(check);
            }
        }
        catch
        {
            // 静默启动检查：网络/服务异常不打扰老人
        }
    }

    private void ApplyUpdateCheckResult(UpdateCheckView check)
    {
        _lastUpdateCheck = check;
        // An update is offered only when one is reported and a non-blank target version exists.
        // Otherwise the panel shows up to date, using the service's message when present.
        if (check.HasUpdate && !string.IsNullOrWhiteSpace(check.LatestVersion))
        {
            NavUpdateBadge.Visibility = Visibility.Visible;
            MainUpdateVersionText.Text = $"当前版本：v{check.CurrentVersion}  →  发现新版本：v{check.LatestVersion}";
            MainUpdateVersionText.Foreground = new SolidColorBrush(Color.FromRgb(0x00, 0x71, 0xE3));
            // Size in MB with one decimal, e.g. 15,728,640 bytes gives 15.0 MB. The size text is
            // left out when the size is 0 or unknown.
            var sizeText = check.FileSize > 0 ? $"（安装包大小：{check.FileSize / 1024.0 / 1024.0:F1} MB）" : "";
            var notes = string.IsNullOrWhiteSpace(check.ReleaseNotes) ? "" : $"\n更新说明：{check.ReleaseNotes}";
            MainUpdateDetailText.Text = $"有新版本可升级{sizeText}。点击下方按钮将自动暂停保护、静默升级并在完成后自动重新打开软件与恢复保护。{notes}";
            BtnMainStartUpdate.Content = $"⬆ 一键升级到 v{check.LatestVersion}";
            BtnMainStartUpdate.Visibility = Visibility.Visible;
            BtnMainStartUpdate.IsEnabled = true;
        }
        else
        {
            NavUpdateBadge.Visibility = Visibility.Collapsed;
            MainUpdateVersionText.Text = $"当前版本：v{check.CurrentVersion}（已是最新）";
            MainUpdateVersionText.Foreground = new SolidColorBrush(Color.FromRgb(0x1B, 0x6E, 0x2D));
            MainUpdateDetailText.Text = string.IsNullOrWhiteSpace(check.Message)
                ? "您当前使用的是最新版本，无需升级。"
                : check.Message;
            BtnMainStartUpdate.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Manual check. Unlike the silent check, it reports failures in the panel and is never
    /// throttled. The finally block restores the button whatever the outcome.
    /// </summary>
    private async void OnMainCheckUpdate(object sender, RoutedEventArgs e)
    {
        BtnMainCheckUpdate.IsEnabled = false;
        BtnMainCheckUpdate.Content = "⏳ 正在检查…";
        MainUpdateDetailText.Text = "正在连接云端检查最新版本…";
        try
        {
            var reply = await App.Pipe.CallAsync("check-update", null);
            var check = PipeClient.DataOf<UpdateCheckView>(reply);
            if (reply is not { Ok: true } || check is null)
            {
                // A failed reply resets the version line to the local build and hides the upgrade
                // button, so a stale offer cannot be started.
                MainUpdateVersionText.Text = $"当前版本：v{Brand.Version}";
                MainUpdateDetailText.Text = reply?.Error ?? "检查更新失败，请稍后重试。";
                BtnMainStartUpdate.Visibility = Visibility.Collapsed;
                return;
            }
            ApplyUpdateCheckResult(check);
        }
        catch (Exception ex)
        {
            MainUpdateDetailText.Text = $"检查更新异常：{ex.Message}";
        }
        finally
        {
            BtnMainCheckUpdate.IsEnabled = true;
            BtnMainCheckUpdate.Content = "🔍 检查更新";
        }
    }

    private async void OnMainStartUpdate(object sender, RoutedEventArgs e)
    {
        // Falls back to a generic label when no check has succeeded yet.
        var latest = _lastUpdateCheck?.LatestVersion ?? "最新版本";
        if (MessageBox.Show(
                $"确定立即升级到 v{latest} 吗？\n\n升级过程全自动完成，不影响电脑里的资料和保护设置：\n"
                + "1. 下载并校验官方安装包完整性；\n"
                + "2. 自动暂停严格保护并静默覆盖安装；\n"
                + "3. 软件自动重新打开并恢复严格保护。",
                "确认一键升级", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // Both buttons stay disabled from here until a failure re-enables them, or until
        // ApplyMainUpdateProgressUi sees a final state.
        BtnMainStartUpdate.IsEnabled = false;
        BtnMainCheckUpdate.IsEnabled = false;
        MainUpdateProgressPanel.Visibility = Visibility.Visible;
        MainUpdateProgressBar.IsIndeterminate = false;
        // Fixed 5% start value until the service's first progress reply replaces it.
        MainUpdateProgressBar.Value = 5;
        MainUpdateProgressText.Foreground = new SolidColorBrush(Color.FromRgb(0x1B, 0x6E, 0x2D));
        MainUpdateProgressText.Text = "正在启动升级任务…";

        try
        {
            var reply = await App.Pipe.CallAsync("start-update", null);
            if (reply is not { Ok: true })
            {
                MainUpdateProgressText.Foreground = new SolidColorBrush(Color.FromRgb(0xA5, 0x1D, 0x17));
                MainUpdateProgressText.Text = reply?.Error ?? "启动升级失败。";
                BtnMainStartUpdate.IsEnabled = true;
                BtnMainCheckUpdate.IsEnabled = true;
                return;
            }
            var prog = PipeClient.DataOf<UpdateProgressView>(reply);
            if (prog is not null)
            {
                ApplyMainUpdateProgressUi(prog);
            }
            // Polling continues in the background. PollMainUpdateProgressAsync returns at once if
            // a loop is already running.
            _ = PollMainUpdateProgressAsync();
        }
        catch (Exception ex)
        {
            MainUpdateProgressText.Foreground = new SolidColorBrush(Color.FromRgb(0xA5, 0x1D, 0x17));
            MainUpdateProgressText.Text = $"启动升级异常：{ex.Message}";
            BtnMainStartUpdate.IsEnabled = true;
            BtnMainCheckUpdate.IsEnabled = true;
        }
    }
    /// <summary>
    /// Restores the update UI after the shell starts or the tab is opened. Any state other than
    /// idle is shown, and the active states start polling. Completed and failed results are only
    /// displayed. Errors are swallowed, so a missing service leaves the panel as it was.
    /// </summary>
    private async Task SyncUpdateStateOnStartupAsync()
    {
        try
        {
            var status = PipeClient.DataOf<UpdateProgressView>(await App.Pipe.CallAsync("get-update-status", null));
            if (status is not null)
            {
                // Set whether or not it changes, so a stale restoring flag is cleared when the
                // service has moved on.
                _restoringStrictAfterUpdate = status.State == "restoring-strict";
                if (_restoringStrictAfterUpdate)
                {
                    // Shell 可能在升级过程中进程被更新替换/重启，这里立刻纠正恢复保护阶段横幅。
                    RefreshFromHub();
                }
                if (status.State != "idle")
                {
                    ApplyMainUpdateProgressUi(status);
                    if (status.State is "checking" or "downloading" or "verifying" or "disabling-strict" or "installing" or "restoring-strict")
                    {
                        _ = PollMainUpdateProgressAsync();
                    }
                }
            }
        }
        catch
        {
            // ignored
        }
    }
    /// <summary>
    /// Maps one progress reply onto the panel. The checking, verifying, disabling-strict,
    /// installing and restoring-strict states show an indeterminate bar; other states, such as
    /// downloading, show Percent. Failed re-enables both buttons, completed pins the bar at 100 and
    /// hides the upgrade button, and any other state keeps both disabled.
    /// </summary>
    private void ApplyMainUpdateProgressUi(UpdateProgressView prog)
    {
        MainUpdateProgressPanel.Visibility = Visibility.Visible;
        MainUpdateProgressText.Text = prog.Message;
        MainUpdateProgressBar.IsIndeterminate = prog.State is "checking" or "verifying" or "disabling-strict" or "installing" or "restoring-strict";
        if (!MainUpdateProgressBar.IsIndeterminate)
        {
            MainUpdateProgressBar.Value = prog.Percent;
        }

        if (prog.State == "failed")
        {
            MainUpdateProgressText.Foreground = new SolidColorBrush(Color.FromRgb(0xA5, 0x1D, 0x17));
            BtnMainStartUpdate.IsEnabled = true;
            BtnMainCheckUpdate.IsEnabled = true;
        }
        else if (prog.State == "completed")
        {
            MainUpdateProgressText.Foreground = new SolidColorBrush(Color.FromRgb(0x1B, 0x6E, 0x2D));
            MainUpdateProgressBar.IsIndeterminate = false;
            MainUpdateProgressBar.Value = 100;
            BtnMainStartUpdate.Visibility = Visibility.Collapsed;
            BtnMainCheckUpdate.IsEnabled = true;
        }
        else
        {
            MainUpdateProgressText.Foreground = new SolidColorBrush(Color.FromRgb(0x1B, 0x6E, 0x2D));
            BtnMainStartUpdate.IsEnabled = false;
            BtnMainCheckUpdate.IsEnabled = false;
        }
    }

    /// <summary>
    /// The _updatePolling flag allows one loop at a time. All access stays on the UI thread through
    /// awaits, so a plain bool is enough. The loop polls every 500 ms for up to 600 rounds, about
    /// five minutes plus call time, and stops early when the window unloads.
    /// </summary>
    private async Task PollMainUpdateProgressAsync()
    {
        if (_updatePolling)
        {
            return;
        }
        _updatePolling = true;
        try
        {
            for (var i = 0; i < 600 && IsLoaded; i++)
            {
                await Task.Delay(500);
                if (!IsLoaded)
                {
                    break;
                }
                try
                {
                    var status = PipeClient.DataOf<UpdateProgressView>(await App.Pipe.CallAsync("get-update-status", null));
                    if (status is null)
                    {
                        continue;
                    }
                    // Mirrors the service state on every poll so the banner follows the restore
                    // phase as it starts and ends.
                    _restoringStrictAfterUpdate = status.State == "restoring-strict";
                    ApplyMainUpdateProgressUi(status);
                    // On a final state, the restore flag is cleared and the hub is refreshed so
                    // the banner reflects the protection mode reached after the upgrade.
                    if (status.State is "completed" or "failed" or "idle")
                    {
                        _restoringStrictAfterUpdate = false;
                        await App.Hub.RefreshAsync();
                        return;
                    }
                }
                catch
                {
                    // A failing call is treated as the service being replaced during install. The
                    // loop keeps polling and shows an indeterminate bar instead of an error.
                    MainUpdateProgressText.Text = "正在覆盖安装并重启后台服务，软件即将自动重新打开…";
                    MainUpdateProgressBar.IsIndeterminate = true;
                }
            }
        }
        finally
        {
            _updatePolling = false;
        }
    }
}

/*
 * Runs the elder-protection tray shell, and picks its mode from the command line. A popup layout
 * self-test, a strict setup window or a strict install window each start without the
 * single-instance mutex. Otherwise the app takes a named mutex, wires a ShellHub on the shared
 * PipeClient to popup and refresh handlers, starts it, and shows the tray icon and main window.
 * Blocked-program events are queued per file path and shown one popup at a time with a per-path
 * cooldown. Install-ready events update or open popups by request id, and quitting requires a
 * guardian password checked over the pipe.
 */
using System.IO;
using System.Windows;
using PellaNia.Shell.Services;
using PellaNia.Shell.Windows;
using PellaNia.Core.Protocol;

namespace PellaNia.Shell;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Static so Application_Exit can release the singleton mutex taken in normal mode.
    /// </summary>
    private static Mutex? _mutex;
    /// <summary>
    /// True only when this process created the mutex, since ReleaseMutex on a mutex it does not own
    /// throws.
    /// </summary>
    private static bool _ownsMutex;
    private static System.Windows.Forms.NotifyIcon? _tray;

    /// <summary>
    /// Blocked events not yet shown, keyed by file path ignoring case, so repeated blocks of one
    /// file collapse into a single entry holding the latest event.
    /// </summary>
    private readonly Dictionary<string, PellaNia.Core.Models.BlockedEvent> _pendingBlocks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// UTC time each path's popup was last displayed, set in ShowNextBlockedProgram and read for
    /// the cooldown in OnBlockPopup.
    /// </summary>
    private readonly Dictionary<string, DateTime> _lastBlockPrompt = new(StringComparer.OrdinalIgnoreCase);

    public static PipeClient Pipe { get; } = new();
    public static ShellHub Hub { get; private set; } = null!;

    public static int PendingBlockCount => ((App)Current)._pendingBlocks.Count;

    private void Application_Startup(object sender, StartupEventArgs e)
    {
        // Marking UI-thread exceptions handled keeps the shell alive; each one is logged, then
        // reported in a message box.
        DispatcherUnhandledException += (s, ex) =>
        {
            ex.Handled = true;
            TryLogError(ex.Exception);
            System.Windows.MessageBox.Show("程序遇到一个小问题，已自动恢复，不影响电脑保护。\n\n详细信息：" + ex.Exception.Message,
                "老年人电脑防护助手", MessageBoxButton.OK, MessageBoxImage.Warning);
        };
        // Exceptions from other threads can only be logged here; a thrown non-Exception object
        // gets a placeholder exception.
        AppDomain.CurrentDomain.UnhandledException += (s, ex) => TryLogError(ex.ExceptionObject as Exception ?? new Exception("未知致命错误"));

        // The special modes return before the mutex is taken, so they never create Hub handlers,
        // the tray or the main window.
        if (e.Args.Contains("--popup-test"))
        {
            RunPopupLayoutSelfTest();
            return;
        }

        if (e.Args.Contains("--strict-setup"))
        {
            var setup = new StrictSetupWindow();
            MainWindow = setup;
            setup.Show();
            return;
        }

        // Needs exactly two arguments; the second goes to the install window, and closing that
        // window ends the process.
        if (e.Args.Length == 2 && e.Args[0].Equals("--strict-install", StringComparison.OrdinalIgnoreCase))
        {
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            var install = new StrictInstallWindow(e.Args[1]);
            MainWindow = install;
            install.Show();
            return;
        }

        // Requests initial ownership; createdNew is false when another shell already holds the
        // name, and this one then exits.
        _mutex = new Mutex(true, "PellaNiaShellSingleton", out var createdNew);
        _ownsMutex = createdNew;
        if (!createdNew) { Shutdown(); return; }

        // All handlers are attached before Start, so events raised once the hub runs reach them.
        Hub = new ShellHub(Pipe);
        Hub.BlockPopup += OnBlockPopup;
        Hub.InstallReady += OnInstallReady;
        // Marshals to the UI thread because the refresh can arrive from another thread.
        Hub.StatusRefreshed += () => Dispatcher.Invoke(() => (MainWindow as MainWindow)?.RefreshFromHub());
        // 老人首次打开驾驶舱，就是本机的第一次使用：那是一次人工交互，它本身就是可行的密码入口，
        // 一个拿不到就处理不了的对话框于事无补。
        Hub.StatusRefreshed += ShowFirstRunSetup;
        Hub.Start();

        _tray = new System.Windows.Forms.NotifyIcon
        {
            Icon = LoadTrayIcon(),
            Text = "电脑守护 · 老年人电脑防护助手",
            Visible = true,
            ContextMenuStrip = BuildTrayMenu()
        };
        _tray.DoubleClick += (_, _) => ShowMainWindow();

        var main = new MainWindow();
        MainWindow = main;
        main.Show();
    }

    // 没设过守护人密码，就没有可输入的对话框：就默认开着、老人自己点得动的口子。
    private static void ShowFirstRunSetup()
    {
        // Returns while still subscribed, so a later refresh that carries a status tries again.
        if (Hub.Status is null) return;
        // 设计上只在"密码未设置"时弹出一次——FirstRunWizardWindow 本身必然把密码设成功，
        // 所以成功之后密码就有了，不论怎么刷新都不会再触发；这里仍摘掉订阅，
        // 省得只会进第一分支的回调被反复调用。
        Hub.StatusRefreshed -= ShowFirstRunSetup;
        if (!Hub.Status.Status.PasswordSet)
        {
            // StatusRefreshed may be raised off the UI thread, where no window can be created.
            Current.Dispatcher.Invoke(() => new FirstRunWizardWindow("").Show());
        }
    }

    /// <summary>
    /// Loads the embedded icon; a missing resource or any load failure falls back to the system
    /// shield icon.
    /// </summary>
    private static System.Drawing.Icon LoadTrayIcon()
    {
        try
        {
            var resource = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/PellaNia.Shell;component/Assets/pellania.ico"));
            if (resource is not null)
            {
                using var stream = resource.Stream;
                return new System.Drawing.Icon(stream);
            }
        }
        catch { }
        return System.Drawing.SystemIcons.Shield;
    }

    private System.Windows.Forms.ContextMenuStrip BuildTrayMenu()
    {
        var menu = new System.Windows.Forms.ContextMenuStrip
        {
            Font = new System.Drawing.Font("微软雅黑", 12)
        };
        menu.Items.Add("打开主界面", null, (_, _) => ShowMainWindow());
        menu.Items.Add("守护人控制台", null, (_, _) => OpenGuardianWindow());
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add("退出（需守护人密码）", null, (_, _) => ExitWithPassword());
        return menu;
    }

    /// <summary>
    /// Shows a 3-second balloon; does nothing in the special modes where no tray exists, and
    /// swallows tray errors.
    /// </summary>
    public static void ShowBalloon(string title, string message)
    {
        try
        {
            _tray?.ShowBalloonTip(3000, title, message, System.Windows.Forms.ToolTipIcon.Info);
        }
        catch (Exception)
        {
        }
    }

    public static void ShowMainWindow()
    {
        if (Current.MainWindow is { } window)
        {
            window.Show();
            // Show alone does not undo minimizing, so the state is restored before activating.
            if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
            window.Activate();
        }
    }

    public static void OpenGuardianWindow()
    {
        // Keeps a single guardian window by reactivating the open one.
        var existing = Current.Windows.OfType<GuardianWindow>().FirstOrDefault();
        if (existing is not null)
        {
            existing.Activate();
            return;
        }
        new GuardianWindow().Show();
    }

    private void OnBlockPopup(PellaNia.Core.Models.BlockedEvent evt)
    {
        Dispatcher.Invoke(() =>
        {
            // A popup already open for the same path is brought forward and the event is not
            // queued again.
            var existing = Current.Windows.OfType<BlockedPopupWindow>()
                .FirstOrDefault(w => w.ForFilePath.Equals(evt.FilePath, StringComparison.OrdinalIgnoreCase));
            if (existing is not null)
            {
                if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal;
                existing.Topmost = true;
                existing.Activate();
                return;
            }

            // Queued even when cooldown suppresses the popup, so a later ShowNextBlockedProgram
            // call, which does not check cooldown, can still show it.
            _pendingBlocks[evt.FilePath] = evt;

            // UI 冷却：同一程序短时间内不重复弹窗（防止撞运行者连续重试时窗口反复弹出）。
            // 只管"弹窗体验"，底层仍然逐次拦截（ARCHITECTURE.md §5.5）。
            var cooldown = evt.RunOnly ? TimeSpan.FromMinutes(5) : TimeSpan.FromSeconds(3);
            // For example, a run-only block at 10:00 and again at 10:02 is 2 minutes under the
            // 5-minute cooldown, so it stays queued. Any other block waits only 3 seconds. Nothing
            // is shown while any blocked popup is open.
            if (!Current.Windows.OfType<BlockedPopupWindow>().Any()
                && (!_lastBlockPrompt.TryGetValue(evt.FilePath, out var last) || DateTime.UtcNow - last >= cooldown))
            {
                ShowNextBlockedProgram();
            }

            (MainWindow as MainWindow)?.RefreshFromHub();
        });
    }

    /// <summary>弹出队列中下一个程序；关闭上一个弹窗后调用它接着弹。</summary>
    public static void ShowNextBlockedProgram()
    {
        // Only one blocked popup is shown at a time, so an open one is reactivated instead.
        if (Current.Windows.OfType<BlockedPopupWindow>().FirstOrDefault() is { } existing)
        {
            existing.Activate();
            return;
        }

        var app = (App)Current;
        if (app._pendingBlocks.Count == 0) return;
        // Takes the first dictionary entry, removes it and stamps its prompt time, so the cooldown
        // counts from display.
        var first = app._pendingBlocks.First();
        app._pendingBlocks.Remove(first.Key);
        app._lastBlockPrompt[first.Key] = DateTime.UtcNow;

        var popup = new BlockedPopupWindow(first.Value);
        // Refreshes the main window both now and on close so its pending-block count stays
        // current.
        popup.Closed += (_, _) => (app.MainWindow as MainWindow)?.RefreshFromHub();
        popup.Show();
        (app.MainWindow as MainWindow)?.RefreshFromHub();
    }

    /// <summary>用"已是默认浏览器/播放器"妥协弹窗喂一份假但形状真实的申请，跑通它的布局。</summary>
    private void RunPopupLayoutSelfTest()
    {
        // Hub is assigned but Start is never called in this mode, so no pipe events arrive during
        // the test.
        Hub = new ShellHub(Pipe);
        var request = new PellaNia.Core.Protocol.InstallRequestView
        {
            SoftwareName = "测试软件名称特别长特别长特别长的情况",
            FilePath = @"C:\Users\张三\Downloads\某个特别特别长的安装包文件名Setup_102_613750_x64.exe",
            Report = new PellaNia.Core.Models.SoftwareReport
            {
                Signature = PellaNia.Core.Models.SignatureStatus.Valid,
                Signer = "CN=\"Beijing AoLanDe Information Technology Co., Ltd.\", O=\"Beijing AoLanDe Information Technology Co., Ltd.\", S=Beijing, C=CN",
                SignerMatchesWhitelist = false,
                DownloadHost = "www.onlinedown.net",
                DownloadUrl = "https://ohtg.gpigj.cn/download/some/very/long/url/360%E6%B5%8F%E8%A7%88%E5%99%A8.exe",
                VersionProduct = "360安全浏览器 X64 正式版特别长",
                VersionCompany = "北京奇智技术开发有限公司",
                VirusTotal = new PellaNia.Core.Models.VirusTotalResult { Malicious = 45, Suspicious = 3, TotalEngines = 70 },
                Conclusion = PellaNia.Core.Models.ConclusionLevel.Approve,
                ConclusionReason = "疑似冒名：文件像“微信”，但签名公司是“北京奥兰德信息技术有限公司”还有更多更长的说明文字"
            }
        };
        var popup = new BlockedPopupWindow(new PellaNia.Core.Models.BlockedEvent
        {
            FilePath = request.FilePath,
            SoftwareName = request.SoftwareName
        });
        // The waiting state is applied only after Loaded, when the popup's named elements exist.
        popup.Loaded += (_, _) => popup.TestGoWaiting(request);
        popup.Show();

        // Waits 3 seconds for layout to settle before measuring.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            var lines = new List<string> { "=== popup layout selftest ===" };
            try
            {
                lines.Add($"窗口 ActualHeight={RoundPixels(popup.ActualHeight)} (MaxHeight={popup.MaxHeight})");
                var probes = new (string Name, FrameworkElement El)[]
                {
                    ("HeadText", popup.HeadText),
                    ("StateText", popup.StateText),
                    ("ReportBox", popup.ReportBox),
                    ("CodePanel", popup.CodePanel),
                    ("CodeBox", popup.CodeBox),
                    ("CodeButton", popup.CodeButton),
                    ("CancelButton", popup.CancelButton),
                };
                var allInside = true;
                foreach (var (name, el) in probes)
                {
                    // Maps each element's bottom-left corner into window coordinates. With
                    // ActualHeight 640 the limit is 639, so a bottom at 638 passes and 639.5
                    // fails.
                    var bottom = el.TransformToAncestor(popup).Transform(new System.Windows.Point(0, el.ActualHeight));
                    var inside = bottom.Y <= popup.ActualHeight - 1.0;
                    lines.Add($"{name,-12} bottom={RoundPixels(bottom.Y)} inside={inside} visible={el.Visibility}");
                    if (!inside) allInside = false;
                }
                lines.Add(allInside ? "RESULT: PASS —— 所有关键元素均在窗口内" : "RESULT: FAIL —— 有元素被裁剪！");
                // The report goes to the temp folder whether or not measuring threw, and the app
                // then shuts down.
                File.WriteAllLines(Path.Combine(Path.GetTempPath(), "eg_popup_selftest.txt"), lines);
            }
            catch (Exception ex)
            {
                File.WriteAllLines(Path.Combine(Path.GetTempPath(), "eg_popup_selftest.txt"),
                    lines.Append("EXCEPTION: " + ex));
            }
            Shutdown();
        };
        timer.Start();
    }

    /// <summary>
    /// Math.Round defaults to round-half-to-even, so 2.5 becomes 2 and 3.5 becomes 4.
    /// </summary>
    internal static double RoundPixels(double v) => Math.Round(v);

    /// <summary>
    /// Appends a local-time stamped entry with a blank line after it under the common application
    /// data folder. Every failure is swallowed so the exception handlers cannot throw again.
    /// </summary>
    internal static void TryLogError(Exception exception)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PellaNia", "logs");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "shell-errors.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {exception}{Environment.NewLine}{Environment.NewLine}");
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Unlike blocks, install-ready events use no queue or one-popup limit. A popup with the same
    /// request id is switched to approved, otherwise a new one opens.
    /// </summary>
    private void OnInstallReady(InstallRequestView request)
    {
        Dispatcher.Invoke(() =>
        {
            var existing = Current.Windows.OfType<BlockedPopupWindow>()
                .FirstOrDefault(w => w.ForRequestId == request.Id);
            if (existing is not null)
            {
                existing.UpdateToApproved(request);
                existing.Activate();
                return;
            }

            var popup = new BlockedPopupWindow(request);
            popup.Show();
        });
    }

    /// <summary>
    /// A cancelled prompt does nothing. Exit happens only when the pipe reply parses and reports
    /// the password valid.
    /// </summary>
    private void ExitWithPassword()
    {
        var window = new PasswordPromptWindow("退出需要守护人密码");
        window.Owner = MainWindow;
        if (window.ShowDialog() == true)
        {
            var response = Pipe.Call("verify-password", null, window.Password);
            var data = PipeClient.DataOf<VerifyPasswordResult>(response);
            if (data is not null && data.Valid)
            {
                // The tray exists here because this menu is built only in normal mode; hiding it
                // before Shutdown removes the icon at once.
                _tray!.Visible = false;
                Shutdown();
            }
            else
            {
                System.Windows.MessageBox.Show("密码不正确，无法退出。", "老年人电脑防护助手", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }

    private void Application_Exit(object sender, ExitEventArgs e)
    {
        _tray?.Dispose();
        // Releases only an owned mutex and clears the flag so it is not released twice; release
        // and dispose errors are ignored during exit.
        if (_ownsMutex)
        {
            try { _mutex?.ReleaseMutex(); } catch { }
            _ownsMutex = false;
        }
        try { _mutex?.Dispose(); } catch { }
    }
}

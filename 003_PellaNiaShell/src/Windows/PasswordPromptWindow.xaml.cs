/*
 * Shows a modal dialog that asks for the guardian password and exposes the typed text through
 * Password, with DialogResult telling the caller whether the user confirmed. The forgot-password
 * path asks for confirmation and then runs the service executable with administrator rights and a
 * reset argument. If that process exits with code 0, the dialog closes as cancelled.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace PellaNia.Shell.Windows;

public partial class PasswordPromptWindow : Window
{
    public string Password => PasswordBox.Password;

    public PasswordPromptWindow(string prompt = "请输入守护人密码")
    {
        InitializeComponent();
        PromptText.Text = prompt;
        // Focus waits for Loaded so the caret lands in the password box once the window is shown.
        Loaded += (_, _) => PasswordBox.Focus();
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes the window and becomes the return value of ShowDialog.
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void OnForgotPassword(object sender, RoutedEventArgs e)
    {
        const string Message =
            "忘记守护人管理密码时，可通过以下两种方式安全找回（不会破坏已设置的白名单和保护）：\n\n" +
            "方式 1（推荐）：在手机端「家庭守护中心」找到这台电脑，点击「重置管理密码」即可远程设置新密码。\n\n" +
            "方式 2（本机离线重置）：点击下方「是」，通过 Windows 管理员授权清空旧密码，随后即可重新设置新密码。\n\n" +
            "是否立即通过本机管理员权限清空旧密码？";

        var result = MessageBox.Show(
            Message,
            "忘记守护人密码",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        // Looks first in a Service folder beside the application's parent directory, then falls
        // back to a fixed install path.
        var servicePath = System.IO.Path.Combine(AppContext.BaseDirectory, "..", "Service", "PellaNia.Service.exe");
        if (!System.IO.File.Exists(servicePath))
        {
            servicePath = "C:\\Program Files\\PellaNia\\service\\PellaNia.Service.exe";
        }

        if (!System.IO.File.Exists(servicePath))
        {
            MessageBox.Show(
                "未找到服务程序，请从开始菜单运行「应急恢复工具（管理员）」。",
                "提示");
            return;
        }

        try
        {
            // The runas verb needs UseShellExecute and raises the UAC prompt; declining it throws
            // the Win32Exception caught below.
            var psi = new System.Diagnostics.ProcessStartInfo(servicePath, "--reset-guardian-password")
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
            };

            using var proc = System.Diagnostics.Process.Start(psi);
            // Blocks the UI thread until the elevated process exits; only exit code 0 counts as
            // success.
            proc?.WaitForExit();
            if (proc != null && proc.ExitCode == 0)
            {
                MessageBox.Show(
                    "✅ 旧管理密码已清空（白名单与严格保护保持不变）。\n请重新打开向导或设置界面设定新的守护人密码。",
                    "密码已重置");
                DialogResult = false;
            }
            else
            {
                MessageBox.Show("未能完成密码重置，请确认使用管理员身份授权。", "提示");
            }
        }
        catch (System.ComponentModel.Win32Exception)
        {
            MessageBox.Show("已取消管理员授权，密码未修改。", "提示");
        }
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Marking Enter handled stops further processing of the key, so Enter acts like OK.
            e.Handled = true;
            DialogResult = true;
        }
    }
}

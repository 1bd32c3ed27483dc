using System.ComponentModel;
using System.Windows;
using PellaNia.Core.Protocol;

namespace PellaNia.Shell.Windows;

/// <summary>第一次使用时设置守护人密码；密码设好之前窗口不会关闭。</summary>
public partial class FirstRunWizardWindow : Window
{
    private bool _done;

    public FirstRunWizardWindow(string note)
    {
        InitializeComponent();
        if (!string.IsNullOrWhiteSpace(note)) NoteText.Text = note;
        Loaded += (_, _) => PasswordBox.Focus();
    }

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        if (PasswordBox.Password != ConfirmBox.Password)
        {
            ErrorText.Text = "两次输入的密码不一样。";
            return;
        }
        var reply = await App.Pipe.CallAsync("set-password", new SetPasswordPayload(PasswordBox.Password));
        // A null reply (no pipe connection) also lands here, and the window stays open so the user
        // can retry.
        if (reply is not { Ok: true })
        {
            ErrorText.Text = reply?.Error ?? "无法连接电脑守护服务，请稍后重试。";
            return;
        }
        // Set before Close(), because OnClosing cancels every close while this flag is false.
        _done = true;
        MessageBox.Show("守护人密码已设置好。", "电脑守护");
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // 必须设好密码才能离开，否则谁都无法修改设置。
        if (!_done)
        {
            e.Cancel = true;
            ErrorText.Text = "请先设置守护人密码。";
        }
        base.OnClosing(e);
    }
}

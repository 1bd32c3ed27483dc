using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace PellaNia.Service.StrictInstall;

/// <summary>
/// 让预授权管理员的令牌在老人的会话桌面上打开安装向导：复制令牌并移入该会话，
/// 同时由会话里的系统助手把管理员账户加进 WinSta0\Default 的访问列表，结束时再移除。
/// </summary>
internal sealed class InteractiveAdminSession : IDisposable
{
    private const uint WindowStationAccess = 0x37F | 0xF0000;
    private const uint DesktopAccess = 0x1FF | 0xF0000;
    private const uint ReadControlWriteDac = 0x00020000 | 0x00040000;
    private const uint DaclInformation = 4;

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(SafeAccessTokenHandle existing, uint access, nint attributes, int impersonation, int type, out SafeAccessTokenHandle duplicate);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetTokenInformation(SafeAccessTokenHandle token, int informationClass, ref int information, int length);
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint OpenWindowStation(string name, bool inherit, uint access);
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint OpenDesktop(string name, uint flags, bool inherit, uint access);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseWindowStation(nint station);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseDesktop(nint desktop);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetUserObjectSecurity(nint handle, ref uint requested, byte[]? descriptor, uint length, out uint needed);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetUserObjectSecurity(nint handle, ref uint information, byte[] descriptor);

    private readonly string _administratorSid;
    private readonly int _sessionId;
    private bool _disposed;

    private InteractiveAdminSession(SafeAccessTokenHandle token, string administratorSid, int sessionId)
    {
        Token = token;
        _administratorSid = administratorSid;
        _sessionId = sessionId;
    }

    /// <summary>已移入目标会话的管理员主令牌。</summary>
    internal SafeAccessTokenHandle Token { get; }

    internal static InteractiveAdminSession Create(SafeAccessTokenHandle administratorToken, int sessionId)
    {
        using var identity = new WindowsIdentity(administratorToken.DangerousGetHandle());
        var sid = identity.User?.Value ?? throw new InvalidOperationException("无法读取管理员令牌。");
        var token = IntoSession(administratorToken, sessionId);
        try
        {
            RunDesktopHelper(sid, sessionId, add: true);
            return new InteractiveAdminSession(token, sid, sessionId);
        }
        catch
        {
            token.Dispose();
            throw;
        }
    }

    /// <summary>在当前进程所在会话的 WinSta0\Default 上加上（或移除）这个账户的访问权限。</summary>
    internal static void ApplyLocalSessionDesktopAcl(string sid, bool add)
    {
        var account = new SecurityIdentifier(sid);
        if (!account.IsAccountSid()) throw new ArgumentException("账户无效。");
        var station = OpenWindowStation("WinSta0", false, ReadControlWriteDac);
        if (station == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
        try { UpdateAcl(station, account, WindowStationAccess, add); }
        finally { CloseWindowStation(station); }
        var desktop = OpenDesktop("Default", 0, false, ReadControlWriteDac);
        if (desktop == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
        try { UpdateAcl(desktop, account, DesktopAccess, add); }
        finally { CloseDesktop(desktop); }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { RunDesktopHelper(_administratorSid, _sessionId, add: false); }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { Trace.TraceWarning("收回桌面访问权限失败：{0}", ex.Message); }
        finally { Token.Dispose(); }
    }

    private static SafeAccessTokenHandle IntoSession(SafeAccessTokenHandle token, int sessionId)
    {
        // TOKEN_ALL_ACCESS，SecurityImpersonation，TokenPrimary；类别 12 是会话编号（需要系统服务的 SeTcbPrivilege）。
        if (!DuplicateTokenEx(token, 0xF01FF, 0, 2, 1, out var duplicate)) throw new Win32Exception(Marshal.GetLastWin32Error());
        if (!SetTokenInformation(duplicate, 12, ref sessionId, sizeof(int)))
        {
            var error = Marshal.GetLastWin32Error();
            duplicate.Dispose();
            throw new Win32Exception(error);
        }
        return duplicate;
    }

    /// <summary>以系统身份在目标会话里运行 --strict-desktop-acl，只有那个会话里的进程能改它的桌面。</summary>
    private static void RunDesktopHelper(string sid, int sessionId, bool add)
    {
        var executable = Environment.ProcessPath ?? throw new InvalidOperationException("无法定位已安装的守护服务。");
        using var system = WindowsIdentity.GetCurrent(TokenAccessLevels.MaximumAllowed);
        if (!system.IsSystem) throw new UnauthorizedAccessException("桌面授权只能由系统守护服务执行。");
        using var token = IntoSession(system.AccessToken, sessionId);
        var commandLine = new System.Text.StringBuilder(string.Join(' ', RemoteNativeProcess.Quote(executable),
            "--strict-desktop-acl", sid, add ? "add" : "remove"));
        var startup = new RemoteNativeProcess.StartupInfo { Size = Marshal.SizeOf<RemoteNativeProcess.StartupInfo>(), Desktop = @"WinSta0\Default" };
        // CREATE_NO_WINDOW
        if (!RemoteNativeProcess.CreateProcessAsUser(token, executable, commandLine, 0, 0, false, 0x08000000, 0,
                Path.GetDirectoryName(executable)!, ref startup, out var process))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            // 0x102 是 WAIT_TIMEOUT。
            if (RemoteNativeProcess.WaitForSingleObject(process.Process, 30_000) == 0x102) throw new InvalidOperationException("调整桌面权限超时。");
            if (!RemoteNativeProcess.GetExitCodeProcess(process.Process, out var code) || code != 0)
                throw new InvalidOperationException("无法调整老人桌面的访问权限。");
        }
        finally
        {
            RemoteNativeProcess.CloseHandle(process.Thread);
            RemoteNativeProcess.CloseHandle(process.Process);
        }
    }

    private static void UpdateAcl(nint handle, SecurityIdentifier account, uint access, bool add)
    {
        var information = DaclInformation;
        GetUserObjectSecurity(handle, ref information, null, 0, out var needed);
        var buffer = new byte[needed];
        if (!GetUserObjectSecurity(handle, ref information, buffer, needed, out _)) throw new Win32Exception(Marshal.GetLastWin32Error());
        var descriptor = new RawSecurityDescriptor(buffer, 0);
        var acl = descriptor.DiscretionaryAcl ?? new RawAcl(GenericAcl.AclRevision, 1);
        for (var index = acl.Count - 1; index >= 0; index--)
            if (acl[index] is CommonAce ace && ace.SecurityIdentifier == account) acl.RemoveAce(index);
        if (add) acl.InsertAce(0, new CommonAce(AceFlags.None, AceQualifier.AccessAllowed, unchecked((int)access), account, false, null));
        descriptor.DiscretionaryAcl = acl;
        var updated = new byte[descriptor.BinaryLength];
        descriptor.GetBinaryForm(updated, 0);
        information = DaclInformation;
        if (!SetUserObjectSecurity(handle, ref information, updated)) throw new Win32Exception(Marshal.GetLastWin32Error());
    }
}

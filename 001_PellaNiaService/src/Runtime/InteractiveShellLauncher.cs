/*
 * Relaunches a desktop executable inside the interactive user's console session from a service
 * process, reporting whether it is running afterwards. TryLaunch gives up off Windows or when the
 * file is missing, and treats any process already running under the same file name as success.
 * Otherwise it finds the active console session, takes that session user's token and duplicates it
 * as a primary token. It then builds that user's environment and starts the program on the
 * interactive desktop through CreateProcessAsUserW. The native handles and the environment block
 * are released in a finally block on the paths that reach the try.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace PellaNia.Service.Runtime;

/// <summary>
/// 升级后自动把桌面端（PellaNia.Shell）重新拉起来。
///
/// 背景：PellaNia.Service 跑在 SYSTEM 会话 0，
/// 在服务进程里直接 Process.Start 桌面程序，会被 Windows 的会话隔离挡掉且不报错。
/// 正确做法：用"当前活跃控制台会话（用户桌面）的登录 token +
/// 用户身份"通过 CreateProcessAsUser 把桌面程序拉进用户会话。
///
/// 本类只在 isWindows 下生效。
/// </summary>
internal static class InteractiveShellLauncher
{
    /// <summary>
    /// Access rights requested for the duplicated token: assigning it as a process's primary token,
    /// duplicating it and querying it.
    /// </summary>
    private const uint TokenDuplicate = 0x0002;
    private const uint TokenQuery = 0x0008;
    private const uint TokenAssignPrimary = 0x0001;

    /// <summary>
    /// Impersonation level and token type passed to DuplicateTokenEx; TokenPrimary makes the
    /// duplicate usable as the new process's primary token.
    /// </summary>
    private const int SecurityImpersonation = 2;
    private const int TokenPrimary = 1;
    /// <summary>
    /// The Unicode flag tells CreateProcessAsUserW that the environment block built by
    /// CreateEnvironmentBlock holds wide characters.
    /// </summary>
    private const uint CreateUnicodeEnvironment = 0x00000400;
    private const uint NormalPriorityClass = 0x00000020;

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out nint token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(nint hExistingToken, uint dwDesiredAccess,
        nint lpTokenAttributes, int impersonationLevel, int tokenType, out nint phNewToken);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out nint lpEnvironment, nint hToken, bool bInherit);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(nint lpEnvironment);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUserW(nint hToken, string? lpApplicationName,
        string lpCommandLine, nint lpProcessAttributes, nint lpThreadAttributes,
        bool bInheritHandles, uint dwCreationFlags, nint lpEnvironment,
        string? lpCurrentDirectory, ref STARTUPINFO lpStartupInfo,
        out PROCESS_INFORMATION lpProcessInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint hObject);

    /// <summary>
    /// Returns true when it started a process and also when one was already running. Every false
    /// after the first guard is logged, including when no user is on the console.
    /// </summary>
    public static bool TryLaunch(string exePath, ILogger logger)
    {
        if (!OperatingSystem.IsWindows() || !File.Exists(exePath))
        {
            return false;
        }

        // 已经在跑就不重复拉起，避免开多份
        try
        {
            // Matches by file name without extension, so C:\App\PellaNia.Shell.exe looks up
            // PellaNia.Shell. The returned Process objects are only disposed, never inspected.
            var existing = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exePath));
            if (existing.Length > 0)
            {
                foreach (var p in existing)
                {
                    p.Dispose();
                }
                logger.LogInformation("升级后检测到桌面程序已在运行，无需重复启动。");
                return true;
            }
        }
        catch
        {
            // 取进程列表失败时宁可继续尝试拉起
        }

        var sessionId = WTSGetActiveConsoleSessionId();
        // 0xFFFFFFFF is what WTSGetActiveConsoleSessionId returns when no session is attached to
        // the physical console.
        if (sessionId == 0xFFFFFFFF)
        {
            logger.LogInformation("当前无活跃控制台会话，桌面程序将在下次登录时自启动。");
            return false;
        }

        // Zero means not acquired, so the finally block releases only what was actually obtained.
        var userToken = IntPtr.Zero;
        var dupToken = IntPtr.Zero;
        var envBlock = IntPtr.Zero;
        try
        {
            // Fails when the session has no user token or the caller may not query it; the Win32
            // error is logged for diagnosis.
            if (!WTSQueryUserToken(sessionId, out userToken))
            {
                logger.LogWarning("WTSQueryUserToken 失败（Session {Session}, Win32={Err}）",
                    sessionId, Marshal.GetLastWin32Error());
                return false;
            }

            if (!DuplicateTokenEx(userToken, TokenAssignPrimary | TokenDuplicate | TokenQuery,
                    IntPtr.Zero, SecurityImpersonation, TokenPrimary, out dupToken))
            {
                logger.LogWarning("DuplicateTokenEx 失败（Win32={Err}）", Marshal.GetLastWin32Error());
                return false;
            }

            // The result is not checked. If the call fails, envBlock stays zero and the launch
            // still goes ahead without a user environment block.
            CreateEnvironmentBlock(out envBlock, dupToken, false);

            // lpDesktop names the interactive window station and its default desktop so the window
            // shows on the user's screen. cb must carry the structure size.
            var si = new STARTUPINFO
            {
                cb = Marshal.SizeOf<STARTUPINFO>(),
                lpDesktop = "winsta0\\default",
            };
            var workDir = Path.GetDirectoryName(exePath);
            // The path is quoted so a space in the install directory is not split into separate
            // arguments.
            var cmdLine = $"\"{exePath}\"";
            var flags = CreateUnicodeEnvironment | NormalPriorityClass;
            // With no environment block, the Unicode flag is cleared so it is not claimed for a
            // block that isn't passed.
            if (envBlock == IntPtr.Zero)
            {
                flags &= ~CreateUnicodeEnvironment;
            }

            if (!CreateProcessAsUserW(dupToken, exePath, cmdLine, IntPtr.Zero, IntPtr.Zero,
                    false, flags, envBlock, workDir, ref si, out var pi))
            {
                logger.LogWarning("CreateProcessAsUserW 启动桌面程序失败（Win32={Err}）",
                    Marshal.GetLastWin32Error());
                return false;
            }

            // The service keeps no hold on the child, so its thread and process handles are closed
            // at once; the child keeps running.
            if (pi.hThread != IntPtr.Zero) CloseHandle(pi.hThread);
            if (pi.hProcess != IntPtr.Zero) CloseHandle(pi.hProcess);
            logger.LogInformation("升级后已在桌面会话 {Session} 自动重新拉起 PellaNia.Shell（PID {Pid}）。",
                sessionId, pi.dwProcessId);
            return true;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "升级后自动启动桌面程序异常");
            return false;
        }
        finally
        {
            // Released in reverse order of acquisition, on the early failure returns as well as on
            // success.
            if (envBlock != IntPtr.Zero) DestroyEnvironmentBlock(envBlock);
            if (dupToken != IntPtr.Zero) CloseHandle(dupToken);
            if (userToken != IntPtr.Zero) CloseHandle(userToken);
        }
    }

    /// <summary>
    /// Marshaled by ref with wide-character strings, so field order and types must match the native
    /// startup structure exactly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow;
        public short cbReserved2;
        public nint lpReserved2;
        public nint hStdInput, hStdOutput, hStdError;
    }

    /// <summary>
    /// Filled by CreateProcessAsUserW. Only the two handles and the process id are used here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION
    {
        public nint hProcess;
        public nint hThread;
        public int dwProcessId;
        public int dwThreadId;
    }
}

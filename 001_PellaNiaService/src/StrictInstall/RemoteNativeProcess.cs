/*
 * Runs an installer command as a chosen logged-on user or as a supplied administrator token, from
 * a service that must itself be SYSTEM. Sessions enumerates interactive sessions, and Run picks
 * exactly one of them, builds a primary token and environment, and starts the executable suspended
 * inside a job object. Before resuming it, Run locks down the DACLs on the new process and thread
 * and re-reads the token to confirm owner, session and elevation. After the main process exits,
 * Run waits a bounded time for descendants in the job. Closing the job still carrying
 * kill-on-close ends whatever is left.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace PellaNia.Service.StrictInstall;

internal static class RemoteNativeProcess
{
    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessions(nint server, uint reserved, uint version, out nint data, out int count);
    [DllImport("wtsapi32.dll")] private static extern void WTSFreeMemory(nint memory);
    [DllImport("wtsapi32.dll", SetLastError = true)] private static extern bool WTSQueryUserToken(uint session, out SafeAccessTokenHandle token);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(SafeAccessTokenHandle token, uint access, nint attributes, int level, int type, out SafeAccessTokenHandle duplicate);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CreateRestrictedToken(SafeAccessTokenHandle existing, uint flags, uint disabledCount, nint disabled, uint privilegeCount, nint privileges, uint restrictedCount, nint restricted, out SafeAccessTokenHandle token);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool GetTokenInformation(SafeAccessTokenHandle token, int type, out int value, int length, out int returned);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool SetTokenInformation(SafeAccessTokenHandle token, int type, ref int value, int length);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetKernelObjectSecurity(nint handle, uint information, byte[] descriptor);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(nint process, uint access, out SafeAccessTokenHandle token);
    [DllImport("kernel32.dll")] private static extern nint GetCurrentProcess();
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint OpenProcess(uint access, bool inherit, uint id);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint OpenThread(uint access, bool inherit, uint id);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool TerminateProcess(nint process, uint code);
    [DllImport("userenv.dll", SetLastError = true)] private static extern bool CreateEnvironmentBlock(out nint environment, nint token, bool inherit);
    [DllImport("userenv.dll")] private static extern bool DestroyEnvironmentBlock(nint environment);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern SafeFileHandle CreateJobObject(nint attributes, string? name);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetInformationJobObject(SafeFileHandle job, int type, ref ExtendedLimits info, uint length);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool QueryInformationJobObject(SafeFileHandle job, int type, out BasicAccounting info, uint length, nint returned);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool AssignProcessToJobObject(SafeFileHandle job, nint process);
    [DllImport("kernel32.dll")] private static extern bool TerminateJobObject(SafeFileHandle job, uint code);
    [DllImport("kernel32.dll")] internal static extern uint WaitForSingleObject(nint handle, uint milliseconds);
    [DllImport("kernel32.dll", SetLastError = true)] internal static extern bool GetExitCodeProcess(nint process, out uint code);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern uint ResumeThread(nint thread);
    [DllImport("kernel32.dll")] internal static extern bool CloseHandle(nint handle);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern bool CreateProcessAsUser(SafeAccessTokenHandle token, string? app, StringBuilder command, nint processAttributes, nint threadAttributes, bool inherit, uint flags, nint environment, string directory, ref StartupInfo startup, out ProcessInfo process);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool LookupPrivilegeValue(string? system, string name, out Luid luid);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool AdjustTokenPrivileges(SafeAccessTokenHandle token, bool disable, ref TokenPrivileges privileges, uint length, nint previous, nint returned);
    /// <summary>
    /// Needs SYSTEM because WTSQueryUserToken only succeeds for LocalSystem callers. The buffer
    /// from WTSEnumerateSessions is an array of WtsSession records read by offset, and it is freed
    /// in finally even if a token or identity throws.
    /// </summary>
    internal static IReadOnlyList<InstallSession> Sessions()
    {
        RequireSystem();
        if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out var data, out var count))
            throw Error();
        try
        {
            var sessions = new List<InstallSession>();
            var item = Marshal.SizeOf<WtsSession>();
            for (var index = 0; index < count; index++)
            {
                var session = Marshal.PtrToStructure<WtsSession>(IntPtr.Add(data, index * item));
                // Session 0 and every state other than WTS active (0) or disconnected (4) are
                // skipped, as is any session with no user token. A disconnected session is still
                // listed, but with Active false.
                if (session.Id == 0 || session.State is not (0 or 4)
                    || !WTSQueryUserToken(session.Id, out var raw)) continue;
                // WindowsIdentity works on its own copy of the token, so disposing raw right after
                // is fine.
                using (raw)
                using (var identity = new WindowsIdentity(raw.DangerousGetHandle()))
                    sessions.Add(new InstallSession((int)session.Id,
                        identity.User!.Value,
                        InAdministrators(identity),
                        session.State == 0));
            }
            return sessions;
        }
        finally { WTSFreeMemory(data); }
    }
    /// <summary>
    /// Order matters: validate scope and paths, pick the single target session, create the job,
    /// obtain the token, build the environment, create the process suspended, verify it, put it in
    /// the job, fire the callbacks, resume, then wait. Every failure before the resume leaves
    /// resumed false, so finally kills the job and the process.
    /// </summary>
    internal static RemoteProcessResult Run(RemoteProcessCommand command, Action? suspendedCreated,
        Action<int, int>? started, CancellationToken cancellationToken,
        SafeAccessTokenHandle? administratorToken = null)
    {
        RequireSystem();
        // Any scope other than CurrentUser needs an explicit administrator token, and a UserWizard
        // presentation may only run at CurrentUser scope.
        if (command.Scope != Core.Models.InstallScope.CurrentUser && administratorToken is null)
            throw new InvalidOperationException("默认审批通道只沿用老人原有身份，不执行系统权限代安装。");
        if (command.Presentation == Core.Models.InstallPresentation.UserWizard
            && command.Scope != Core.Models.InstallScope.CurrentUser)
            throw new InvalidOperationException("不能向普通用户桌面放置系统权限的安装窗口。");
        if (!Path.IsPathFullyQualified(command.Executable)
            || !Path.IsPathFullyQualified(command.WorkingDirectory)) throw new InvalidDataException("安装执行路径无效。");
        var singleAccount = StrictPolicy.StrictPolicyController.IsSingleAccountState(Core.Store.DataPaths.Root);
        var sessions = Sessions();
        // Unless single-account state is set, the target must not be an administrator account.
        // With an administrator token, a disconnected session only qualifies for Background runs.
        // SingleOrDefault throws on two or more matches, while ?? only covers none.
        var session = sessions.SingleOrDefault(s => s.UserSid == command.UserSid
            && (singleAccount || !s.AdministratorAccount)
            && (administratorToken is null || s.Active
                || command.Presentation == Core.Models.InstallPresentation.Background))
            ?? throw new InvalidOperationException("受保护账户必须已登录；无法定位唯一的目标会话。");
        using var job = CreateJobObject(IntPtr.Zero, null);
        if (job.IsInvalid) throw Error();
        // 0x2008 combines the job's active-process limit (ActiveProcesses = 128) with
        // kill-on-job-close. Because of the latter, disposing job at the end of this method ends
        // every process still in it.
        var limits = new ExtendedLimits { Basic = new BasicLimits {
            Flags = 0x2008, ActiveProcesses = 128 } };
        if (!SetInformationJobObject(job, 9, ref limits, (uint)Marshal.SizeOf<ExtendedLimits>())) throw Error();
        // Three token paths exist. An administrator token with a visible presentation goes through
        // InteractiveAdminSession, whose Token is used. An administrator token in Background is
        // duplicated into session 0. Otherwise the user's own session token is used.
        using var interactive = administratorToken is not null
            && command.Presentation != Core.Models.InstallPresentation.Background
            ? InteractiveAdminSession.Create(administratorToken, session.SessionId) : null;
        using var token = interactive is not null ? null : administratorToken is null
            ? UserToken((uint)session.SessionId, command.UserSid, command.ApprovedInstaller, singleAccount)
            : AdministratorToken(administratorToken, 0);
        var executionToken = interactive?.Token ?? token;
        using var identity = new WindowsIdentity(executionToken!.DangerousGetHandle());
        var owner = identity.User!.Value;
        var processSessionId = administratorToken is not null
            && command.Presentation == Core.Models.InstallPresentation.Background
            ? 0 : session.SessionId;
        var environment = IntPtr.Zero;
        var values = IntPtr.Zero;
        var resumed = false;
        var process = new ProcessInfo();
        try
        {
            // The block is built from the execution token's own profile with no inheritance from
            // this SYSTEM process, and then command.Environment entries override it
            // case-insensitively.
            if (!CreateEnvironmentBlock(out environment, executionToken!.DangerousGetHandle(), false))
                throw Error();
            var environmentValues = ParseEnvironment(environment);
            foreach (var item in command.Environment)
            {
                // A key containing '=' or NUL, or a value containing NUL, would corrupt the
                // NUL-separated block, so such input is rejected.
                if (item.Key.IndexOfAny(['=', '\0']) >= 0 || item.Value.Contains('\0')) throw new InvalidDataException("安装环境参数无效。");
                environmentValues[item.Key] = item.Value;
            }
            // The entries are sorted case-insensitively and joined with NUL, then two NULs are
            // added. For {B=2, a=1} this gives "a=1\0B=2\0\0", and StringToHGlobalUni adds one
            // more terminator.
            var block = string.Join('\0', environmentValues
                .OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase).Select(p => $"{p.Key}={p.Value}")) + "\0\0";
            values = Marshal.StringToHGlobalUni(block);
            // A null desktop is used for Background runs, and visible runs target the interactive
            // default desktop.
            var startup = new StartupInfo { Size = Marshal.SizeOf<StartupInfo>(),
                Desktop = command.Presentation == Core.Models.InstallPresentation.Background
                ? null : "winsta0\\default" };
            // Only the executable is quoted by Quote. Arguments is appended verbatim after one
            // space and is never re-escaped here.
            var commandLine = new StringBuilder(Quote(command.Executable)
                + (command.Arguments.Length == 0 ? "" : " " + command.Arguments));
            // 0x4 creates the process suspended, and 0x400 marks the environment as UTF-16, which
            // matches StringToHGlobalUni. 0x08000000, no console window, is added only for
            // Background.
            var flags = (uint)(0x4 | 0x400 | (command.Presentation == Core.Models.InstallPresentation.Background ? 0x08000000 : 0));
            // CreateProcessAsUser with a token that is not this process's own needs these two
            // privileges enabled in the service token.
            EnablePrivilege("SeAssignPrimaryTokenPrivilege");
            EnablePrivilege("SeIncreaseQuotaPrivilege");
            if (!CreateProcessAsUser(executionToken!, command.Executable, commandLine, IntPtr.Zero, IntPtr.Zero,
                false, flags, values, command.WorkingDirectory, ref startup, out process)) throw Error();
            // The handles returned by CreateProcessAsUser are swapped for ones opened by id with
            // full access, and each original is closed at once. That way each field holds exactly
            // one handle, which finally closes.
            var ownedProcess = OpenProcess(0x1fffff, false, process.ProcessId);
            if (ownedProcess == IntPtr.Zero) throw Error();
            CloseHandle(process.Process); process.Process = ownedProcess;
            var ownedThread = OpenThread(0x1fffff, false, process.ThreadId);
            if (ownedThread == IntPtr.Zero) throw Error();
            CloseHandle(process.Thread); process.Thread = ownedThread;
            // The target user's SID gets only the narrow masks passed here on the process and the
            // thread. SYSTEM and Administrators keep full access.
            ProtectKernelObject(process.Process, command.UserSid);
            ProtectKernelObject(process.Thread, command.UserSid, "0x00120840");
            var security = InspectProcessToken(process.Process);
            // Checked against the live process token rather than the token that was passed in.
            // With an administrator token the process must be an administrator. Otherwise
            // single-account state passes, or the process must be non-elevated with a
            // sandbox-inert flag equal to ApprovedInstaller.
            if (security.OwnerSid != owner || security.IsSystem || security.SessionId != processSessionId
                || !(administratorToken is not null ? security.Administrator
                : singleAccount || (!security.Elevated && security.SandboxInert == command.ApprovedInstaller)))
                throw new UnauthorizedAccessException("安装进程身份、权限或会话核验失败。");
            // Assigning the process while it is still suspended means no child it spawns can start
            // outside the job.
            if (!AssignProcessToJobObject(job, process.Process)) throw Error();
            // Both callbacks run before the resume. If either throws, resumed is still false and
            // finally terminates the process.
            suspendedCreated?.Invoke();
            started?.Invoke(checked((int)process.ProcessId), processSessionId);
            if (ResumeThread(process.Thread) == uint.MaxValue) throw Error();
            resumed = true;
            // Polls every 200 ms while the wait times out (0x102), so cancellation is seen within
            // about that interval. A cancel after the resume leaves the process running until the
            // job handle closes.
            while (WaitForSingleObject(process.Process, 200) == 0x102)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
            if (!GetExitCodeProcess(process.Process, out var rawCode)) throw Error();
            var code = unchecked((int)rawCode);
            // Success and the two reboot codes (1641, 3010) count as compatible only for visible
            // runs in single-account state. Here lingering children get just 5 seconds, not 30
            // minutes.
            var compatible = singleAccount && command.Presentation != Core.Models.InstallPresentation.Background
                && code is 0 or 1641 or 3010;
            var waiting = System.Diagnostics.Stopwatch.StartNew();
            var grace = compatible ? TimeSpan.FromSeconds(5) : TimeSpan.FromMinutes(30);
            while (ActiveProcesses(job) != 0 && waiting.Elapsed < grace)
            {
                cancellationToken.ThrowIfCancellationRequested();
                Thread.Sleep(100);
            }
            // In the compatible case, the children still running are allowed to outlive this
            // method. Otherwise detached is reported true, and closing the job ends them.
            var detached = ActiveProcesses(job) != 0;
            if (detached && compatible)
            {
                // Flags 8 keeps only the active-process limit and drops kill-on-close, so
                // disposing job no longer ends the remaining processes. The result of this call is
                // not checked.
                limits = new ExtendedLimits { Basic = new BasicLimits { Flags = 8, ActiveProcesses = 128 } };
                SetInformationJobObject(job, 9, ref limits,
                    (uint)Marshal.SizeOf<ExtendedLimits>());
                resumed = true;
                detached = false;
            }
            return new RemoteProcessResult(code, checked((int)process.ProcessId), owner,
                processSessionId, sessions, detached, security.Elevated, security.SandboxInert);
        }
        finally
        {
            // Only before the resume is the new process killed, with exit code 0xc000013a. After
            // the resume, ending it is left to the job's kill-on-close when job is disposed after
            // this block.
            if (!resumed && !job.IsInvalid) TerminateJobObject(job, 0xc000013a);
            if (!resumed && process.Process != IntPtr.Zero)
                TerminateProcess(process.Process, 0xc000013a);
            if (process.Thread != IntPtr.Zero) CloseHandle(process.Thread);
            if (process.Process != IntPtr.Zero) CloseHandle(process.Process);
            if (values != IntPtr.Zero) Marshal.FreeHGlobal(values);
            if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment);
        }
    }
    /// <summary>
    /// Wraps one value in double quotes so the standard Windows argument parser reads it back
    /// unchanged. Backslashes are counted and emitted only when the next character is known.
    /// </summary>
    internal static string Quote(string value)
    {
        if (value.IndexOfAny(['\0', '\r', '\n']) >= 0) throw new InvalidDataException("命令参数包含无效字符。");
        var result = new StringBuilder("\"");
        var slashes = 0;
        foreach (var character in value)
        {
            if (character == '\\') { slashes++; continue; }
            // A run of n backslashes before a quote becomes 2n+1 so the quote stays literal. For
            // example, a\"b becomes "a\\\"b".
            if (character == '"') result.Append('\\', slashes * 2 + 1).Append('"');
            else result.Append('\\', slashes).Append(character);
            slashes = 0;
        }
        // Trailing backslashes are doubled so they cannot escape the closing quote. For example,
        // C:\a b\ becomes "C:\a b\\".
        return result.Append('\\', slashes * 2).Append('"').ToString();
    }
    internal sealed record ProcessSecurity(string OwnerSid, bool IsSystem, int SessionId, bool Elevated,
        bool SandboxInert, bool Administrator);
    internal static ProcessSecurity InspectProcessToken(nint process)
    {
        // 0x000a asks for duplicate and query rights, and WindowsIdentity needs duplicate to take
        // its own copy.
        if (!OpenProcessToken(process, 0x000a, out var token)) throw Error();
        using (token)
        using (var identity = new WindowsIdentity(token.DangerousGetHandle()))
        {
            // Token information classes 12, 20 and 15 give session id, elevation and
            // sandbox-inert. Each is read as a 4-byte integer, and any failure throws.
            if (!GetTokenInformation(token, 12, out var session, 4, out _)
                || !GetTokenInformation(token, 20, out var elevated, 4, out _)
                || !GetTokenInformation(token, 15, out var sandbox, 4, out _)) throw Error();
            return new ProcessSecurity(identity.User!.Value, identity.IsSystem, session,
                elevated != 0, sandbox != 0, new WindowsPrincipal(identity)
                    .IsInRole(WindowsBuiltInRole.Administrator));
        }
    }
    /// <summary>
    /// Reads a NUL-separated UTF-16 block until an empty entry, which is the double NUL. Later
    /// duplicates overwrite earlier ones case-insensitively.
    /// </summary>
    private static Dictionary<string, string> ParseEnvironment(nint block)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var pointer = block;
        while (Marshal.ReadInt16(pointer) != 0)
        {
            var value = Marshal.PtrToStringUni(pointer)!;
            // The search starts at index 1, so per-drive entries such as "=C:=C:\x" keep "=C:" as
            // their key. Entries with no '=' after the first character are dropped.
            var equal = value.IndexOf('=', 1);
            if (equal > 0) result[value[..equal]] = value[(equal + 1)..];
            // Advances the length of the entry plus its terminator, two bytes per UTF-16 char.
            pointer = IntPtr.Add(pointer, (value.Length + 1) * 2);
        }
        return result;
    }
    /// <summary>
    /// Rechecks that the session token belongs to the expected SID and, outside single-account
    /// state, is not an administrator. It then returns a primary token that the caller owns and
    /// must dispose.
    /// </summary>
    private static SafeAccessTokenHandle UserToken(uint session, string sid, bool approvedInstaller, bool singleAccount)
    {
        if (!WTSQueryUserToken(session, out var raw)) throw Error();
        using (raw)
        using (var identity = new WindowsIdentity(raw.DangerousGetHandle()))
        {
            if (identity.User?.Value != sid || (!singleAccount && InAdministrators(identity)))
                throw new UnauthorizedAccessException("安装会话不属于获批账户。");
            SafeAccessTokenHandle restricted;
            // Approved installers outside single-account state get a restricted token with flag
            // 0x2 (sandbox-inert). The token is rejected unless the system reports that flag back
            // as 1.
            if (approvedInstaller && !singleAccount)
            {
                if (!CreateRestrictedToken(raw, 0x2, 0, IntPtr.Zero, 0, IntPtr.Zero, 0, IntPtr.Zero, out restricted))
                    throw Error();
                if (!GetTokenInformation(restricted, 15, out var sandbox, 4, out _) || sandbox != 1)
                {
                    restricted.Dispose();
                    throw new InvalidOperationException("Windows 不支持本次安装进程的受控通行令牌。");
                }
            }
            else if (!DuplicateTokenEx(raw, 0x02000000, IntPtr.Zero, 2, 1, out restricted)) throw Error();
            // Only the restricted token gets a locked-down DACL. If that fails, the token is
            // disposed before the rethrow, so nothing leaks.
            try { if (approvedInstaller && !singleAccount) ProtectToken(restricted, sid); }
            catch { restricted.Dispose(); throw; }
            return restricted;
        }
    }
    /// <summary>
    /// Groups lists only enabled groups; a token filtered by User Account Control holds
    /// Administrators as deny-only, which the claims still show.
    /// </summary>
    private static bool InAdministrators(WindowsIdentity identity) => identity.Claims.Any(claim =>
        claim.Value == "S-1-5-32-544" && claim.Type is System.Security.Claims.ClaimTypes.GroupSid or System.Security.Claims.ClaimTypes.DenyOnlySid);
    /// <summary>
    /// The original must be a non-SYSTEM administrator. The copy is a primary token moved to the
    /// given session.
    /// </summary>
    private static SafeAccessTokenHandle AdministratorToken(SafeAccessTokenHandle original, int session)
    {
        using (var identity = new WindowsIdentity(original.DangerousGetHandle()))
            if (identity.IsSystem || new WindowsPrincipal(identity)
                    .IsInRole(WindowsBuiltInRole.Administrator) != true)
                throw new UnauthorizedAccessException("必须使用预授权管理员令牌，不能使用 SYSTEM 或老人令牌。");
        // Changing a token's session id requires the TCB privilege.
        EnablePrivilege("SeTcbPrivilege");
        if (!DuplicateTokenEx(original, 0x02000000, IntPtr.Zero, 2, 1, out var token)) throw Error();
        try
        {
            // A failure here disposes the duplicate before rethrowing, and on success ownership
            // passes to the caller.
            if (!SetTokenInformation(token, 12, ref session, 4)) throw Error();
            return token;
        }
        catch { token.Dispose(); throw; }
    }
    /// <summary>
    /// Reads the job's basic accounting information and returns how many processes are still alive
    /// in it, counting descendants too.
    /// </summary>
    private static uint ActiveProcesses(SafeFileHandle job)
    {
        if (!QueryInformationJobObject(job, 1, out var accounting,
            (uint)Marshal.SizeOf<BasicAccounting>(), IntPtr.Zero)) throw Error();
        return accounting.Active;
    }
    private static void RequireSystem()
    {
        using (var identity = WindowsIdentity.GetCurrent())
            if (!identity.IsSystem) throw new UnauthorizedAccessException(
                "远程安装执行器只能由系统守护服务调用。");
    }
    private static Win32Exception Error() => new(Marshal.GetLastWin32Error());
    /// <summary>
    /// Sequential Unicode layout mirroring the native STARTUPINFOW, so Size must be set from
    /// Marshal.SizeOf before use.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct StartupInfo
    {
        internal int Size; internal string? Reserved; internal string? Desktop;
        internal string? Title; internal uint X, Y, XSize, YSize, XChars, YChars, Fill, Flags;
        internal ushort Show, ReservedSize; internal nint ReservedBytes, Input, Output, Error;
    }
    internal struct ProcessInfo
    {
        internal nint Process, Thread; internal uint ProcessId, ThreadId;
    }
    private struct Luid { internal uint Low; internal int High; }
    /// <summary>
    /// Fixed to exactly one privilege entry, so Count must stay 1.
    /// </summary>
    private struct TokenPrivileges
    {
        internal uint Count; internal Luid Id; internal uint Attributes;
    }
    /// <summary>
    /// Matches one version-1 session record, and Sessions steps through the buffer by its
    /// marshalled size.
    /// </summary>
    private struct WtsSession
    {
        internal uint Id;
        internal nint Name;
        internal int State;
    }
    /// <summary>
    /// Applied with SetKernelObjectSecurity to the token's DACL (4), giving the user SID only the
    /// rights in the mask.
    /// </summary>
    private static void ProtectToken(SafeAccessTokenHandle token, string sid)
    {
        var descriptor = Descriptor(sid, "0x00020008");
        if (!SetKernelObjectSecurity(token.DangerousGetHandle(), 4, descriptor)) throw Error();
    }
    private static byte[] Descriptor(string sid, string access)
    {
        // A protected DACL (P) with no inheritance: full access for SYSTEM and Administrators, the
        // given mask for sid, and read-control for the owner.
        var security = new System.Security.AccessControl.RawSecurityDescriptor(
            $"D:P(A;;GA;;;SY)(A;;GA;;;BA)(A;;{access};;;{sid})(A;;RC;;;OW)");
        var result = new byte[security.BinaryLength];
        security.GetBinaryForm(result, 0);
        return result;
    }
    private static void ProtectKernelObject(nint handle, string sid,
        string access = "0x00121400")
    {
        if (!SetKernelObjectSecurity(handle, 4, Descriptor(sid, access))) throw Error();
    }
    /// <summary>
    /// Enables one named privilege on this service's own token. It needs adjust and query rights
    /// (0x28).
    /// </summary>
    private static void EnablePrivilege(string name)
    {
        if (!OpenProcessToken(GetCurrentProcess(), 0x28, out var process)) throw Error();
        using (process)
        {
            if (!LookupPrivilegeValue(null, name, out var identifier)) throw Error();
            var privileges = new TokenPrivileges { Count = 1, Id = identifier, Attributes = 2 };
            // AdjustTokenPrivileges also returns true when the privilege is not held at all. Error
            // 1300 (not all assigned) is what reveals that case, so it is treated as failure.
            if (!AdjustTokenPrivileges(process, false, ref privileges, 0, IntPtr.Zero, IntPtr.Zero)
                || Marshal.GetLastWin32Error() == 1300) throw Error();
        }
    }
    /// <summary>
    /// Field order and sizes must match the native job limit structures, since their marshalled
    /// sizes are passed to the job calls.
    /// </summary>
    internal struct BasicLimits
    {
        internal long ProcessTime, JobTime; internal uint Flags; internal nuint MinWorkingSet, MaxWorkingSet;
        internal uint ActiveProcesses; internal nuint Affinity; internal uint Priority, Scheduling;
    }
    internal struct ExtendedLimits
    {
        internal BasicLimits Basic; internal IoCounters Io; internal nuint ProcessMemory, JobMemory, PeakProcessMemory, PeakJobMemory;
    }
    internal struct IoCounters
    {
        internal ulong ReadOperations, WriteOperations, OtherOperations, ReadBytes, WriteBytes, OtherBytes;
    }
    /// <summary>
    /// Active is the live process count that ActiveProcesses returns.
    /// </summary>
    internal struct BasicAccounting
    {
        internal long User, Kernel, PeriodUser, PeriodKernel;
        internal uint PageFaults, Total, Active, Terminated;
    }
}

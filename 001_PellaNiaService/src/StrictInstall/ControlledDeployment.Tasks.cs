/*
 * Helpers for the pre-authorised background install task. They connect to Task Scheduler over COM
 * and fetch the task. They check that its principal, run level, single action, command line and
 * security descriptor match what this service expects. They also check that a guardian identity is
 * a non-system administrator account, read an installer process's token owner and elevation, and
 * save worker evidence through JsonStore.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using PellaNia.Core.Store;
using PellaNia.Service.StrictPolicy;

namespace PellaNia.Service.StrictInstall;

internal sealed partial class ControlledDeployment
{
    /// <summary>Task Scheduler 2.0 的 COM 服务，已连接本机。</summary>
    private static dynamic Scheduler()
    {
        var type = Type.GetTypeFromProgID("Schedule.Service") ?? throw new InvalidOperationException("Windows 任务计划程序不可用。");
        dynamic scheduler = Activator.CreateInstance(type) ?? throw new InvalidOperationException("Windows 任务计划程序不可用。");
        scheduler.Connect();
        return scheduler;
    }

    /// <summary>预授权的后台安装任务；不存在时返回 null。</summary>
    private static dynamic? GetTask(dynamic folder)
    {
        // Only the two listed HRESULTs are treated as "no such task" and give null; other COM
        // errors propagate.
        try { return folder.GetTask(TaskName); }
        catch (COMException ex) when ((uint)ex.HResult is 0x80070002 or 0x80070003) { return null; }
    }

    /// <summary>
    /// 确认任务没有被改过：以管理员账户、最高权限运行本服务的 --strict-deploy-worker，安全描述符不变。
    /// 返回任务账户的 SID。
    /// </summary>
    private static string VerifyTask(dynamic task)
    {
        dynamic definition = task.Definition;
        string userId = definition.Principal.UserId;
        // UserId may be a SID string or an account name; names are translated so both forms end up
        // as a SecurityIdentifier.
        var sid = userId.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase)
            ? new SecurityIdentifier(userId)
            : (SecurityIdentifier)new NTAccount(userId).Translate(typeof(SecurityIdentifier));
        var executable = Environment.ProcessPath ?? throw new InvalidOperationException("无法定位已安装的守护服务。");
        if (!sid.IsAccountSid() || (int)definition.Principal.RunLevel != 1 || (int)definition.Actions.Count != 1)
            throw new InvalidOperationException("预授权的安装任务已被修改，请家属重新登记。");
        dynamic action = definition.Actions.Item(1);
        // The descriptor must equal TaskSecurity case-insensitively, so a changed ACL fails
        // verification just like a changed action.
        string security = task.GetSecurityDescriptor(4);
        if ((int)action.Type != 0 || !string.Equals((string)action.Path, executable, StringComparison.OrdinalIgnoreCase) ||
            (string)action.Arguments != WorkerArgument || !string.Equals(security, TaskSecurity, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("预授权的安装任务已被修改，请家属重新登记。");
        return sid.Value;
    }

    /// <summary>登记与授权只接受家属本人的管理员身份，不接受系统账户。</summary>
    private static void RequireGuardian(WindowsIdentity identity)
    {
        if (identity.IsSystem || identity.User is not { } user || !user.IsAccountSid() ||
            !new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
            throw new UnauthorizedAccessException("后台安装必须由家属的 Windows 管理员账户授权。");
    }

    /// <summary>安装进程的令牌：所属账户 SID 与是否提升。</summary>
    private static (string Evidence, bool? Elevated) ReadInstallerIdentity(Process process)
    {
        try
        {
            var security = RemoteNativeProcess.InspectProcessToken(process.Handle);
            return (security.OwnerSid, security.Elevated);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // A token that cannot be opened or read does not throw; the failure becomes text
            // prefixed "unavailable:" with a null elevation.
            return ("unavailable: " + ex.Message, null);
        }
    }

    private static void WriteWorkerEvidence(string path, WorkerEvidence evidence)
    {
        // Both the evidence file and its .tmp sibling must pass the trust check before JsonStore
        // writes.
        StrictDirectory.RequireTrustedFile(path);
        StrictDirectory.RequireTrustedFile(path + ".tmp");
        new JsonStore<WorkerEvidence>(path).Save(evidence);
    }

    /// <summary>当前远程授权的代次；未授权时为空串，不会与任何申请相符。</summary>
    internal string RemoteAuthorizationId() => ReadRemoteAuthorization()?.Generation ?? "";
}

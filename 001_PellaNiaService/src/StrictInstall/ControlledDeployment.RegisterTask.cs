using System.IO.Pipes;
using System.Security.Principal;
using PellaNia.Service.StrictPolicy;

namespace PellaNia.Service.StrictInstall;

internal sealed partial class ControlledDeployment
{
    private void RegisterTask(string sid)
    {
        var executable = Environment.ProcessPath ??
                       throw new InvalidOperationException("无法定位已安装的守护服务。");
        using var installed = StrictDirectory.OpenInstalledExecutable(executable);
        dynamic schedulerType = Scheduler();
        dynamic root = schedulerType.GetFolder(@"\");
        var existing = GetTask(root);
        // Scheduler state 2 is queued and 4 is running; re-registering then would replace the
        // definition under an active worker.
        if (existing != null &&
            ((int)existing.State == 2 || (int)existing.State == 4))
        {
            throw new InvalidOperationException("正在后台安装，请稍后登记。");
        }

        const int userLogon = 22;
        const int tasksRunOnlyIfLoggedOn = 2;
        const int highestPrivileges = 1;
        const int taskLogonType = 2;

        dynamic definition = schedulerType.NewTask(0);
        definition.Principal.UserId = sid;
        definition.Principal.LogonType = taskLogonType;
        definition.Principal.RunLevel = highestPrivileges;
        // 1 queues a second start behind the running instance rather than running both.
        definition.Settings.MultipleInstances = 1;
        definition.Settings.DisallowStartIfOnBatteries = false;
        definition.Settings.StopIfGoingOnBatteries = false;
        definition.Settings.ExecutionTimeLimit = "PT2H";
        dynamic action = definition.Actions.Create(0);
        action.Path = executable;
        action.Arguments = WorkerArgument;
        action.WorkingDirectory = Path.GetDirectoryName(executable);

        // Flags 22 mean create-or-update without adding a principal ACE, so an existing task of
        // this name is replaced.
        root.RegisterTaskDefinition(
            TaskName,
            definition,
            userLogon,
            sid,
            null,
            tasksRunOnlyIfLoggedOn,
            TaskSecurity);
    }
}

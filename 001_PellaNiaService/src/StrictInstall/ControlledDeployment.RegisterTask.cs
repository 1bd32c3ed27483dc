/*
 * Registers a Windows Task Scheduler task in the root folder that runs the current executable with
 * the worker argument as the given SID, using an S4U logon at the highest run level. Registration
 * is refused while an existing task is queued or running.
 */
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
        // Stays open until the method returns, so it is held for the whole registration.
        using var installed = StrictDirectory.OpenInstalledExecutable(executable);
        dynamic scheduler = Scheduler();
        dynamic root = scheduler.GetFolder(@"\");
        var existing = GetTask(root);
        // In Task Scheduler, state 2 is queued and state 4 is running.
        if (existing != null &&
            ((int)existing.State == 2 || (int)existing.State == 4))
        {
            throw new InvalidOperationException("正在后台安装，请稍后登记。");
        }

        // 22 combines create-or-update (6) with don't-add-principal-ACE (16).
        const int createOrUpdateWithoutPrincipalAce = 22;
        const int highestPrivileges = 1;
        const int s4uLogon = 2;

        dynamic definition = scheduler.NewTask(0);
        definition.Principal.UserId = sid;
        definition.Principal.LogonType = s4uLogon;
        definition.Principal.RunLevel = highestPrivileges;
        // A value of 1 queues a new instance behind one that is already running.
        definition.Settings.MultipleInstances = 1;
        definition.Settings.DisallowStartIfOnBatteries = false;
        definition.Settings.StopIfGoingOnBatteries = false;
        // This is an ISO 8601 duration of two hours.
        definition.Settings.ExecutionTimeLimit = "PT2H";
        dynamic action = definition.Actions.Create(0);
        action.Path = executable;
        action.Arguments = WorkerArgument;
        action.WorkingDirectory = Path.GetDirectoryName(executable);

        // The password is null because S4U logon does not need one.
        root.RegisterTaskDefinition(
            TaskName,
            definition,
            createOrUpdateWithoutPrincipalAce,
            sid,
            null,
            s4uLogon,
            TaskSecurity);
    }
}

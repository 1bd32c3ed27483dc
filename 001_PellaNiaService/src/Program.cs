/*
 * Chooses a mode from the arguments. Strict-protection and install-approval commands run
 * synchronously and turn their response into an exit code plus UTF-8 stdout and stderr. A lone
 * --reset-guardian-password clears only the guardian hash. Anything else builds a generic host
 * that runs ServiceWorker as the Windows service PellaNia, with the parsed switches and the loaded
 * StateStore registered as singletons.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PellaNia.Core.Security;
using PellaNia.Service.Runtime;
using PellaNia.Service.StrictPolicy;

namespace PellaNia.Service;

/// <summary>启动开关：--console 在控制台运行（而不是作为 Windows 服务），--dry-run 不改动真实策略。</summary>
public sealed record ProgramArgs(bool DryRun, bool ConsoleMode)
{
    public static ProgramArgs Parse(IEnumerable<string> args)
    {
        // Flags are matched anywhere in the list, exactly and case-sensitively, and unknown
        // arguments are ignored.
        var list = args.ToList();
        return new ProgramArgs(list.Contains("--dry-run"), list.Contains("--console"));
    }
}

public static class Program
{
    public static int Main(string[] args)
    {
        // 严格保护与安装命令行在宿主启动前执行，结果变成退出码、标准输出和标准错误。
        if (args.Length > 0 && (args[0].StartsWith("--strict-", StringComparison.Ordinal) || args[0] == "--install-approved"))
        {
            var response = StrictCommandRunner.Execute(args);
            // 托盘程序按 UTF-8 读取子命令的输出（JSON 与中文提示）。
            Console.OutputEncoding = new System.Text.UTF8Encoding(false);
            Console.Out.Write(response.Output);
            Console.Error.Write(response.Error);
            return response.ExitCode;
        }
        // The list pattern matches only when this is the sole argument; with extra arguments the
        // call falls through to starting the host.
        if (args is ["--reset-guardian-password"]) return ResetGuardianPassword();

        var builder = Host.CreateApplicationBuilder();
        builder.Services.AddWindowsService(options => options.ServiceName = "PellaNia");
        builder.Services.AddSingleton(ProgramArgs.Parse(args));
        builder.Services.AddSingleton(_ => StateStore.LoadOnly());
        builder.Services.AddHostedService<ServiceWorker>();
        builder.Build().Run();
        return 0;
    }

    /// <summary>只清空守护人密码（与应急恢复的重置密码一步相同），白名单与严格保护不变。</summary>
    private static int ResetGuardianPassword()
    {
        if (!WindowsAdministrator.IsElevated)
        {
            Console.Error.Write("重置守护人密码需要 Windows 管理员授权。");
            return 1;
        }
        var store = StateStore.LoadOnly();
        store.Config.GuardianPasswordHash = "";
        store.SaveConfig();
        Console.Out.Write("已清空守护人管理密码，下次打开主界面可重新设置。");
        return 0;
    }
}

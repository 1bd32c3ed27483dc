/*
 * Enums naming installer engines, the local installation phase, and the stage of an install as
 * reported remotely.
 */
namespace PellaNia.Core.Models;

public enum InstallerEngine
{
    WindowsInstaller,
    InnoSetup,
    Nsis,
    OneDrive,
    /// <summary>交互式运行的 exe 安装程序。</summary>
    InteractiveExe,
}

/// <summary>
/// 安装过程所处的阶段。
/// </summary>
public enum InstallationPhase
{
    NotStarted,
    Installing,
    Unconfirmed,
    Failed,
    Succeeded,
    Ready,
}

/// <summary>远程可见的安装阶段。</summary>
public enum RemoteInstallStage
{
    Queued,
    Installing,
    WaitingForUser,
    Verifying,
    RebootRequired,
    ReadyToOpen,
    Usable,
    Failed,
    Cancelled,
    Interrupted,
}

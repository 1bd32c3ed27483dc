namespace PellaNia.Core.Models;

/// <summary>一个试图运行的程序被拦下或放行的处理方式。</summary>
public enum BlockAction
{
    /// <summary>白名单以外的程序，违反了严格模式的规则。</summary>
    BlockedByPolicy,
    /// <summary>进程被看门狗结束。</summary>
    KilledByWatchdog,
    /// <summary>规则自动放行了它——仍有记录。</summary>
    AutoAllowed,
    /// <summary>它是白名单以外的程序，正在等待批准。</summary>
    AwaitingApproval,
}

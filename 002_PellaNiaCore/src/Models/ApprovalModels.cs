/*
 * Enums for an approval request's lifecycle status and whether it asks to install or to run a
 * program.
 */
namespace PellaNia.Core.Models;

/// <summary>
/// 一条审批请求的当前状态。
/// </summary>
public enum RequestStatus { Pending, Approved, Rejected, Expired, Installed, Failed, Cancelled, RunAllowed }

/// <summary>审批请求的类型：安装或运行。</summary>
public enum ApprovalRequestKind
{
    Install = 0,
    Run = 1,
}

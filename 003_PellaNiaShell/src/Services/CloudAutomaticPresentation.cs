using PellaNia.Core.Cloud;
using PellaNia.Core.Models;
using PellaNia.Core.Protocol;

namespace PellaNia.Shell.Services;

/// <summary>云端自动审批申请在各个执行阶段给老人看的文字。</summary>
public static class CloudAutomaticPresentation
{
    public static string Heading(InstallRequestView request) => request.CloudExecutionState switch
    {
        "Queued" => "家属已同意，正在准备安装",
        "WaitingForUser" => "请按安装向导完成安装",
        "Installing" => "正在安装",
        "Verifying" => "正在核验安装结果",
        "Ready" => "已可以使用",
        "RebootRequired" => "安装完成，需要重启电脑",
        "NeedsReview" => "需要家属检查",
        "Failed" => "安装未成功",
        "Expired" => "申请已过期",
        "Cancelled" => "申请已取消",
        _ => request.Status switch
        {
            RequestStatus.Pending => "等待家属在手机上审批",
            RequestStatus.Rejected => "家属暂未同意",
            RequestStatus.Expired => "申请已过期",
            RequestStatus.Cancelled => "申请已取消",
            RequestStatus.RunAllowed => "已允许运行",
            _ => "家属已处理这份申请",
        },
    };

    /// <summary>标题加上服务报告的说明与进度（第几步，共 4 步）。</summary>
    public static string Message(InstallRequestView request)
    {
        var heading = Heading(request);
        var step = CloudApprovalContract.Progress(request.CloudExecutionState);
        var progress = step > 0 && !CloudApprovalContract.IsFinal(request.CloudExecutionState) ? $"（第 {step}/4 步）" : "";
        var detail = string.IsNullOrWhiteSpace(request.CloudExecutionMessage) ? "" : "\n" + request.CloudExecutionMessage.Trim();
        return heading + progress + detail;
    }

    /// <summary>云端自动审批由守护服务执行，从不需要开通码。</summary>
    public static bool CanEnterRemoteCode(InstallRequestView request) => request.ApprovalMode != RequestApprovalMode.CloudAutomatic;
}

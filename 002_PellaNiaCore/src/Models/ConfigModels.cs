/*
 * Option and verdict enums: install scope and presentation, the three-level conclusion that
 * SoftwareAnalyzer assigns, the approval mode, and the signature status whose Invalid, Valid and
 * None cases drive its rules.
 */
namespace PellaNia.Core.Models;

/// <summary>安装范围：当前用户或所有用户。</summary>
public enum InstallScope { CurrentUser, AllUsers }

/// <summary>老人应如何参与安装。</summary>
public enum InstallPresentation
{
    /// <summary>后台安装。</summary>
    Background,
    /// <summary>用户可见的安装向导。</summary>
    UserWizard,
    /// <summary>以管理员权限运行的安装向导。</summary>
    ElevatedWizard,
}

/// <summary>对某个未知程序的综合结论。</summary>
public enum ConclusionLevel
{
    /// <summary>推荐。</summary>
    Approve,
    /// <summary>谨慎确认。</summary>
    Caution,
    /// <summary>不推荐。</summary>
    Reject,
}

/// <summary>请求的审批方式。</summary>
public enum RequestApprovalMode
{
    /// <summary>
    /// Explicit values keep the stored numbers fixed even if members are reordered.
    /// </summary>
    Legacy = 0,
    CloudAutomatic = 1,
}

/// <summary>文件数字签名的校验结论。</summary>
public enum SignatureStatus
{
    /// <summary>没有数字签名。这会削弱证据，不会直接等同于恶意。</summary>
    None,
    /// <summary>签名校验通过。</summary>
    Valid,
    /// <summary>签名存在但校验失败。</summary>
    Invalid,
}

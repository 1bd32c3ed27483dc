/*
 * Holds a cloud-prepared install plan. IsValid checks its shape, and MethodText turns the method
 * into the Chinese wording shown to users.
 */
namespace PellaNia.Core.Cloud;

/// <summary>云端预备的安装授权草案。</summary>
public sealed record InstallationReview(
    string SignatureStatus,
    string Publisher,
    string DownloadHost,
    string SafetySummary,
    bool RequiresAdministrator,
    string InstallationMethod,
    string PlanDigest)
{
    /// <summary>
    /// A null field fails because null?.Length compared to a number gives null, and == true turns
    /// that into false. PlanDigest.All runs only after the length check has passed.
    /// </summary>
    public bool IsValid =>
        SignatureStatus is "Valid" or "Invalid" or "None" &&
        Publisher?.Length <= 2000 == true &&
        DownloadHost?.Length <= 255 == true &&
        SafetySummary?.Length <= 4000 == true &&
        InstallationMethod is "SilentAdmin" or "UserWizard" or "ElevatedWizard" &&
        PlanDigest?.Length == 64 == true &&
        PlanDigest.All(Uri.IsHexDigit);

    public string MethodText => InstallationMethod switch
    {
        "SilentAdmin" => "管理员后台静默安装",
        "ElevatedWizard" => "将在老人桌面弹出获批的管理员安装向导",
        _ => "老人当前账户的安装向导"
    };
}

/*
 * String constants naming the methods of a local pipe protocol. They cover status and
 * configuration, passwords, whitelist entries, request creation and decisions, events and software
 * lists, pausing and resuming strict mode, cloud admin and account data, updates and diagnostics,
 * and a VirusTotal key test. The string values are what travel over the pipe. Changing a value
 * changes the protocol, while renaming a C# constant does not.
 */
namespace PellaNia.Core.Protocol;

/// <summary>
/// 本地管道协议的方法名。
/// </summary>
public static class PipeMethods
{
    public const string GetStatus = "get-status";
    public const string GetConfig = "get-config";
    public const string SetConfig = "set-config";
    public const string SetPassword = "set-password";
    public const string VerifyPassword = "verify-password";
    public const string GetWhitelist = "get-whitelist";
    public const string SaveWhitelistEntry = "save-whitelist-entry";
    public const string RemoveWhitelist = "remove-whitelist";
    public const string GetRequests = "get-requests";
    public const string GetRequest = "get-request";
    public const string CreateRequest = "create-request";
    public const string CancelRequest = "cancel-request";
    public const string DecideRequest = "decide-request";
    public const string ApproveByCode = "approve-by-code";
    public const string GetEvents = "get-events";
    public const string GetSoftware = "get-software";
    public const string ResetPolicy = "reset-policy";
    public const string ReloadPolicy = "reload-policy";
    public const string TestPush = "test-push";
    public const string PauseStrict = "pause-strict";
    public const string ResumeStrict = "resume-strict";

    public const string GetCloudAdminConfig = "get-cloud-admin-config";
    public const string SaveCloudAdminConfig = "save-cloud-admin-config";
    public const string GetAccountOverview = "get-account-overview";

    public const string CheckUpdate = "check-update";
    public const string StartUpdate = "start-update";
    public const string GetUpdateStatus = "get-update-status";
    public const string ExportDiagnostics = "export-diagnostics";

    // VirusTotal API: test API Key connectivity.
    public const string TestVirusTotal = "test-virustotal";
}

/*
 * Holds the shared settings of the local service. These are the loopback HTTP API prefix, the
 * token file path under the data root and a version string. It also holds a settings patch record
 * whose nullable members each change one setting independently.
 */
using PellaNia.Core.Store;

namespace PellaNia.Core.Protocol;

/// <summary>
/// LocalApiTokenFile is built from DataPaths.Root on every access rather than stored once.
/// </summary>
public static class AppConstants
{
    /// <summary>本地 HTTP API 的前缀，只监听本机回环地址；以 "/" 结尾，调用方在后面接路径。</summary>
    public const string LocalApiBaseUrl = "http://127.0.0.1:47613/";

    /// <summary>服务每次启动写入的访问令牌，位于数据目录下。</summary>
    public static string LocalApiTokenFile => Path.Combine(DataPaths.Root, "local-api.token");
}

public static class Brand
{
    public const string Version = "0.3.39";
}

/// <summary>设置修改：null 表示该项保持不变。</summary>
public sealed record SetConfigPayload
{
    public string? CloudBaseUrl { get; init; }
    public string? FamilyKey { get; init; }
    public string? DeviceToken { get; init; }
    public string? BoundFamilyName { get; init; }
    public string? MachineName { get; init; }
    public string? PushChannel { get; init; }
    public string? PushServerChanKey { get; init; }
    public string? PushPushPlusToken { get; init; }
    public string? VirusTotalApiKey { get; init; }
    public bool? CloudAutomaticApprovalEnabled { get; init; }
    public bool? ProtectionEnabled { get; init; }
    public bool? WatchdogEnabled { get; init; }
    public bool? AutoAllowWhitelistedInstallers { get; init; }
    public bool? StrictLocalAppData { get; init; }
    public bool? BlockRemovableDrives { get; init; }
    public bool? ApproveAllInstalls { get; init; }
    /// <summary>
    /// The record does no range checks on these counts, so any limits rest with whoever applies the
    /// patch.
    /// </summary>
    public int? TempPermitMinutes { get; init; }
    public int? RequestExpiresHours { get; init; }
}

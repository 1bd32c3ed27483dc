using System.Security.Cryptography;

namespace PellaNia.Core.Security;

public static class MachineFingerprint
{
    /// <summary>
    /// 把系统给出的机器 GUID 经 SHA-256 加盐派生为对外暴露的稳定机器 ID。
    /// 不直接返回原始 GUID，避免机器 ID 作为不可变设备摘要被滥用。
    /// </summary>
    private const string SaltPrefix = "pellania:machine:v1:";

    public static string ComputeStableMachineId(string? rawSystemGuid)
    {
        if (string.IsNullOrWhiteSpace(rawSystemGuid))
        {
            // With no system GUID, a random ID is returned, so the result changes on every call.
            return Guid.NewGuid().ToString("N");
        }

        // Trimming and lowercasing make differently formatted copies of the same GUID give the
        // same ID.
        var normalized = rawSystemGuid.Trim().ToLowerInvariant();
        var salted = SaltPrefix + normalized;
        // Example: 32 bytes of SHA-256 are cut to the first 16, giving 32 lowercase hex
        // characters.
        var hash = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(salted));
        // 取前 16 字节（32 hex 字符）作为对外展示的机器 ID，既唯一又紧凑。
        return Convert.ToHexString(hash[..16]).ToLowerInvariant();
    }
}

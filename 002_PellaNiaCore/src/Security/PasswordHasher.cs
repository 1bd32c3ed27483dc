/*
 * Derives and checks PBKDF2-SHA256 password hashes. Hash draws a fresh random salt and packs the
 * prefix, iteration count, hex salt and hex key into one '$'-separated string. Verify splits that
 * string, rebuilds the key with the stored parameters, and returns false for any string it cannot
 * parse.
 */
using System.Security.Cryptography;

namespace PellaNia.Core.Security;

/// <summary>
/// 高级模式密码哈希：PBKDF2-SHA256（100000 次）。
/// 格式：pbkdf2-sha256$迭代数$salt$hex(key)。
/// </summary>
public static class PasswordHasher
{
    private const int SaltSize = 16;
    private const int KeySize = 32;
    private const int Iterations = 100000;
    private const string Prefix = "pbkdf2-sha256";

    public static string Hash(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var key = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, KeySize);
        return $"{Prefix}${Iterations}${Convert.ToHexString(salt)}${Convert.ToHexString(key)}";
    }

    public static bool Verify(string password, string stored)
    {
        if (string.IsNullOrEmpty(stored)) return false;
        var parts = stored.Split('$');
        if (parts.Length != 4 || parts[0] != Prefix) return false;
        // The iteration count comes from the stored string, not the constant, so hashes made with
        // other counts still verify.
        if (!int.TryParse(parts[1], out var iterations)) return false;
        byte[] salt, expected;
        try
        {
            salt = Convert.FromHexString(parts[2]);
            expected = Convert.FromHexString(parts[3]);
        }
        catch (FormatException)
        {
            return false;
        }
        // The key length comes from the stored key, so a 64-hex-character key derives 32 bytes.
        // FixedTimeEquals takes the same time wherever the bytes differ.
        var actual = Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, expected.Length);
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    public static bool IsSet(string? stored) => !string.IsNullOrEmpty(stored);
}

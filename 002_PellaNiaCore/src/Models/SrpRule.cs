/*
 * Describes one software restriction rule, matched by path or by hash, whose identity is derived
 * from its Tag.
 */
namespace PellaNia.Core.Models;
public sealed class SrpRule
{
    public string Tag { get; init; } = "";

    public SrpRuleKind Kind { get; init; }

    public SafetyLevel Level { get; init; }



    public string? PathPattern { get; init; }

    public byte[]? Hash { get; init; }

    public int HashAlgId { get; init; } = 0x800c;  // SHA256

    public long FileSize { get; init; }



    public string FriendlyName { get; init; } = "";

    public string Description { get; init; } = "";



    public Guid RuleId => SrpRuleIds.FromTag(Tag);
}



public static class SrpRuleIds
{
    /// <summary>
    /// Hashes "PellaNia:" plus the tag with MD5, whose 16 bytes fill the Guid exactly, so equal
    /// tags always map to the same RuleId.
    /// </summary>
    public static Guid FromTag(string tag)
    {
        var prefix = "PellaNia:";
        var data = System.Text.Encoding.UTF8.GetBytes(prefix + tag);
        var hash = System.Security.Cryptography.MD5.HashData(data);
        return new Guid(hash);
    }
}

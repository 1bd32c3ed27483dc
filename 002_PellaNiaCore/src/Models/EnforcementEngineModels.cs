/*
 * Enums for a restriction rule's safety level and its rule kind.
 */
namespace PellaNia.Core.Models;

public enum SafetyLevel
{
    Disallowed = 0, // 0x0000
    Unrestricted = 262144, // 0x00040000
}

public enum SrpRuleKind
{
    Path = 0,
    Hash = 1,
}

/*
 * Immutable record pairing an approved application's path, SHA-256 hash and display name.
 */
namespace PellaNia.Core.Protocol;

public sealed record ApprovedApplicationView(string FilePath, string Sha256, string DisplayName);

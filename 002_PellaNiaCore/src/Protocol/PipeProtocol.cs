/*
 * Declares immutable record payloads with value equality: one reports service status flags and
 * counts, and the others carry the identifiers, paths or flags of individual requests.
 */
using PellaNia.Core.Models;

namespace PellaNia.Core.Protocol;

public sealed record StatusPayload(
    bool ProtectionEnabled,
    bool WatchdogEnabled,
    bool PasswordSet,
    bool CloudReady,
    int WhitelistCount,
    int PendingCount,
    int BlockedToday,
    string ServiceVersion);

/// <summary>
/// Only FilePath is non-nullable; SoftwareName and PublisherHint may be null.
/// </summary>
public sealed record CreateRequestPayload(string FilePath, string? SoftwareName, string? PublisherHint);

public sealed record CancelRequestPayload(string RequestId);

/// <summary>
/// Note is nullable, so a decision may carry none.
/// </summary>
public sealed record DecideRequestPayload(string RequestId, bool Approved, string? Note);

public sealed record SaveWhitelistEntryPayload(WhitelistEntry Entry);

public sealed record RemoveWhitelistPayload(string EntryId);

public sealed record ResetPolicyPayload(bool Enable);

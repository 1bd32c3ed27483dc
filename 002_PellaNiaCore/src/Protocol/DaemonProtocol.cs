/*
 * Init-only records that group a required status payload and latest event id with a
 * strict-protection policy view and lists of blocked events and install requests.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using PellaNia.Core.Models;

namespace PellaNia.Core.Protocol;

public sealed record StatusData
{
    public required StatusPayload Status { get; init; }
    /// <summary>
    /// When not set, this defaults to Mode "legacy" with every other policy field null or false.
    /// </summary>
    public StrictPolicyView StrictProtection { get; init; } = new(Mode: "legacy");
    /// <summary>
    /// Starts empty rather than null, so callers can read the list without a null check.
    /// </summary>
    public List<BlockedEvent> Events { get; init; } = new();
    public List<InstallRequestView> Requests { get; init; } = new();
    public required string LatestEventId { get; init; }
}

public sealed record StrictPolicyView(
    string Mode = "legacy",
    string? UserSid = null,
    string? Message = null,
    bool OfficialUpdatesEnabled = false,
    bool HasPendingOperation = false,
    DateTime? PausedUntilUtc = null);

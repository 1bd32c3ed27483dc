namespace PellaNia.Core.Protocol;

/// <summary>Request body to temporarily pause a device's strict control, in minutes.</summary>
public sealed record PauseStrictPayload(int Minutes);

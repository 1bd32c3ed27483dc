/*
 * Holds an exact allowlist that maps inbox package names to the publisher name each must carry. It
 * can be emitted as PowerShell hashtable entries or checked directly from C#.
 */
namespace PellaNia.Service.StrictPolicy;

// Keep this privileged allowlist exact. The protected service must not add a
// broad wildcard just because the child-facing shell references a package by a
// family prefix such as Microsoft.Windows.Photos_8wekyb3d8bbwe.
internal static class InboxAppPackages
{
    /// <summary>
    /// Full distinguished names are used as stored, with no parsing of their parts.
    /// </summary>
    const string Microsoft =
        "CN=Microsoft Corporation, O=Microsoft Corporation, L=Redmond, S=Washington, C=US";
    const string Windows =
        "CN=Microsoft Windows, O=Microsoft Corporation, L=Redmond, S=Washington, C=US";

    /// <summary>
    /// Package names match case-insensitively. Each name has exactly one expected publisher.
    /// </summary>
    static readonly Dictionary<string, string> Publishers =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Microsoft.Windows.StartMenuExperienceHost"] = Windows,
            ["Microsoft.Windows.ShellExperienceHost"] = Windows,
            ["MicrosoftWindows.Client.CBS"] = Windows,
            ["MicrosoftWindows.Client.Core"] = Windows,
            ["windows.immersivecontrolpanel"] = Windows,
            ["Microsoft.LockApp"] = Windows,
            ["Microsoft.Windows.Search"] = Windows,
            ["Microsoft.Windows.CloudExperienceHost"] = Windows,
            ["Microsoft.AAD.BrokerPlugin"] = Windows,
            ["Microsoft.WindowsCalculator"] = Microsoft,
            ["Microsoft.Paint"] = Microsoft,
            ["Microsoft.Windows.Photos"] = Microsoft,
            ["Microsoft.WindowsNotepad"] = Microsoft,
            ["Microsoft.ScreenSketch"] = Microsoft,
            ["Microsoft.StorePurchaseApp"] = Microsoft
        };

    /// <summary>
    /// Each pair becomes a quoted 'name' = 'publisher' entry, and entries are joined by
    /// semicolon-newline. Their order follows dictionary enumeration.
    /// </summary>
    internal static string PowerShellIdentities =>
        string.Join(";\n", Publishers.Select(pair =>
            StrictPolicyController.QuotePowerShell(pair.Key) + " = " +
            StrictPolicyController.QuotePowerShell(pair.Value)));

    /// <summary>
    /// Returns false for a null or unknown name. Example: Microsoft.Paint with the Windows
    /// publisher string fails, because Paint expects the Microsoft one.
    /// </summary>
    internal static bool Contains(string publisher, string name) =>
        name is not null && Publishers.TryGetValue(name, out var expected) &&
        string.Equals(expected, publisher, StringComparison.OrdinalIgnoreCase);
}

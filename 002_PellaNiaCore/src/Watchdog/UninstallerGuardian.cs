using System.Text.RegularExpressions;

namespace PellaNia.Core.Watchdog;

/// <summary>
/// Detects standard uninstaller filenames.
/// Matches "unins.exe", "unins0.exe", "uninstall.exe", "uninst.exe", "remove.exe", etc.
/// </summary>
public static partial class UninstallerGuardian
{
    [GeneratedRegex(@"^(unins|uninst|uninstall|remove)(\d+)?\.exe$", RegexOptions.IgnoreCase)]
    private static partial Regex Pattern();

    public static bool IsUninstaller(string fileName) =>
        Pattern().IsMatch(fileName);
}

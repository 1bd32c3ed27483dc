/*
 * Flags a path as high risk when it lies under the Windows temp folder or a user's Desktop,
 * Downloads, OneDrive Desktop, local Temp or Roaming folder.
 */
using System.Text.RegularExpressions;

namespace PellaNia.Core.Watchdog;

public static partial class HighRiskPathDetector
{
    private static readonly string WindowsTemp = @"C:\Windows\Temp";

    [GeneratedRegex(@"^C:\\Users\\[^\\]+\\(Desktop|Downloads|OneDrive( - [^\\]+)?\\Desktop|AppData\\(Local\\Temp|Roaming))(\\|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Pattern();

    public static bool IsHighRisk(string? path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        // Converts forward slashes so both checks see backslash separators.
        path = path.Replace('/', '\\');
        if (path.StartsWith(WindowsTemp, StringComparison.OrdinalIgnoreCase)) return true;
        return Pattern().IsMatch(path);
    }
}

using System.Reflection.PortableExecutable;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace PellaNia.Service.StrictInstall;

/// <summary>读取程序清单中请求的权限级别，以及账户自己的程序目录。</summary>
internal static partial class RemoteInstallerInspector
{
    private const int ManifestResource = 24;

    [GeneratedRegex(@"requestedExecutionLevel[^>]*\blevel\s*=\s*[""'](\w+)[""']", RegexOptions.IgnoreCase)]
    private static partial Regex ExecutionLevel();

    /// <summary>嵌入清单里的 requestedExecutionLevel（如 requireAdministrator）；没有清单或不是 PE 文件时为 null。</summary>
    internal static string? ReadExecutionLevel(string path)
    {
        try { return ReadManifestLevel(path); }
        catch (BadImageFormatException) { return null; }
    }

    private static string? ReadManifestLevel(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var reader = new PEReader(stream);
        var directory = reader.PEHeaders.PEHeader?.ResourceTableDirectory;
        if (directory is not { RelativeVirtualAddress: > 0 } resources) return null;
        var section = reader.GetSectionData(resources.RelativeVirtualAddress);
        var table = section.GetContent(0, Math.Min(section.Length, resources.Size)).AsSpan();
        // 资源目录三层：类型 → 名称 → 语言，各取清单类型下的第一项。
        var names = FindEntry(table, 0, ManifestResource);
        var languages = names is { } n && (n & 0x80000000) != 0 ? FindEntry(table, (int)(n & 0x7FFFFFFF), null) : null;
        var leaf = languages is { } l && (l & 0x80000000) != 0 ? FindEntry(table, (int)(l & 0x7FFFFFFF), null) : null;
        if (leaf is not { } dataEntry || (dataEntry & 0x80000000) != 0 || dataEntry + 8 > table.Length) return null;
        var rva = BitConverter.ToInt32(table.Slice((int)dataEntry, 4));
        var size = BitConverter.ToInt32(table.Slice((int)dataEntry + 4, 4));
        var data = reader.GetSectionData(rva);
        if (size <= 0 || size > data.Length) return null;
        var manifest = Encoding.UTF8.GetString(data.GetContent(0, size).AsSpan());
        var match = ExecutionLevel().Match(manifest);
        return match.Success ? match.Groups[1].Value : null;
    }

    private static uint? FindEntry(ReadOnlySpan<byte> table, int offset, int? id)
    {
        if (offset + 16 > table.Length) return null;
        int named = BitConverter.ToUInt16(table.Slice(offset + 12, 2)), numbered = BitConverter.ToUInt16(table.Slice(offset + 14, 2));
        for (var index = 0; index < named + numbered; index++)
        {
            var entry = offset + 16 + index * 8;
            if (entry + 8 > table.Length) return null;
            var name = BitConverter.ToUInt32(table.Slice(entry, 4));
            if (id is null || (index >= named && name == id)) return BitConverter.ToUInt32(table.Slice(entry + 4, 4));
        }
        return null;
    }

    /// <summary>账户的 AppData\Local；账户没有本机配置文件时抛出 InvalidDataException。</summary>
    internal static string UserApplicationRoot(string sid)
    {
        if (!OperatingSystem.IsWindows()) throw new InvalidDataException("只有 Windows 账户有程序目录。");
        var profile = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + sid, "ProfileImagePath", null) as string;
        if (string.IsNullOrWhiteSpace(profile)) throw new InvalidDataException("找不到老人账户的用户目录。");
        return Path.Combine(Path.GetFullPath(Environment.ExpandEnvironmentVariables(profile)), "AppData", "Local");
    }
}

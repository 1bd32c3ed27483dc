using System.Text.Json;

namespace PellaNia.Core.Store;

/// <summary>
/// 一个 JSON 文件的读写：先写同目录的 .tmp，再替换目标文件，中途断电不会留下半个文件。
/// </summary>
public sealed class JsonStore<T>
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public JsonStore(string path) => Path = path;

    public string Path { get; }

    /// <summary>文件不存在、为空或内容为 null 时返回 fallback 的结果。</summary>
    public T Load(Func<T> fallback)
    {
        if (!File.Exists(Path)) return fallback();
        var text = File.ReadAllText(Path);
        if (string.IsNullOrWhiteSpace(text)) return fallback();
        return JsonSerializer.Deserialize<T>(text, Options) ?? fallback();
    }

    public void Save(T value)
    {
        var directory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path));
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        var temp = Path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value, Options));
        File.Move(temp, Path, overwrite: true);
    }
}

/// <summary>数据目录：ProgramData\PellaNia。</summary>
public static class DataPaths
{
    public static string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PellaNia");

    public static string ConfigFile => Path.Combine(Root, "config.json");

    public static string RequestsFile => Path.Combine(Root, "requests.json");

    public static void EnsureRoot() => Directory.CreateDirectory(Root);
}

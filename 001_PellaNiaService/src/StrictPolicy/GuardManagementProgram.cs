/*
 * Checks whether a path names the service's own executable and holds the message shown for it.
 */
using System.IO;

namespace PellaNia.Service.StrictPolicy;

internal static class GuardManagementProgram {
    internal const string Restriction = "这是守护软件的后台管理程序，需要 Windows 管理员权限。请切换到管理员账户处理安装或设置，无需申请普通运行许可。";

    internal static bool IsService(string path) {
        string normalized = Path.GetFullPath(path);
        // Assembly path with its extension changed to .exe, compared case-insensitively after
        // full-path normalisation.
        string service = Path.ChangeExtension(typeof(GuardManagementProgram).Assembly.Location, ".exe");
        return string.Equals(normalized, service, StringComparison.OrdinalIgnoreCase);
    }
}

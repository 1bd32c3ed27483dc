using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using PellaNia.Core.Protocol;

namespace PellaNia.Shell.Services;

/// <summary>打开家属批准的已装程序，并在开始菜单放入它们的快捷方式。打开前都核对文件哈希。</summary>
public static class ApprovedApplicationLauncher
{
    private static string MenuFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "家人批准的软件");

    public static void CreateStartMenuEntries(InstallRequestView request)
    {
        Directory.CreateDirectory(MenuFolder);
        var type = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("Windows 快捷方式组件不可用。");
        dynamic shell = Activator.CreateInstance(type)!;
        try
        {
            foreach (var application in request.ApprovedApplications)
            {
                Verify(application);
                var name = string.Concat(application.DisplayName.Split(Path.GetInvalidFileNameChars()));
                dynamic shortcut = shell.CreateShortcut(Path.Combine(MenuFolder, name + ".lnk"));
                try
                {
                    shortcut.TargetPath = application.FilePath;
                    shortcut.WorkingDirectory = Path.GetDirectoryName(application.FilePath);
                    shortcut.Description = request.SoftwareName;
                    shortcut.Save();
                }
                finally { Marshal.FinalReleaseComObject(shortcut); }
            }
        }
        finally { Marshal.FinalReleaseComObject(shell); }
    }

    public static void Open(InstallRequestView request, ApprovedApplicationView application)
    {
        if (!request.ApprovedApplications.Any(item => string.Equals(item.FilePath, application.FilePath, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("这个程序不在家属批准的列表中。");
        Verify(application);
        Process.Start(new ProcessStartInfo(application.FilePath)
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(application.FilePath) ?? "",
        });
    }

    private static void Verify(ApprovedApplicationView application)
    {
        using var stream = new FileStream(application.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(application.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("程序文件已改变：" + application.FilePath);
    }
}

/*
 * Checks whether a Windows Installer package can be installed offline, with a stricter mode for
 * remote installs. ValidateOfflineMsi opens the package through the WindowsInstaller.Installer COM
 * object and reads its table list. It then rejects blocked tables, cabinets that are not embedded
 * and flagged files, throwing InvalidDataException at the first failure. AcceptsRemoteMsi runs
 * those checks in remote mode and returns false instead of throwing. ValidateRemotePackage is a
 * lighter gate: it checks the file header and, for non-EXE files, that the database opens. COM
 * objects are released in finally blocks, even when a check throws.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Timers = System.Timers;

namespace PellaNia.Service.StrictInstall;

internal sealed partial class ControlledDeployment
{
    /// <summary>Whether RunJob's remote check would accept this MSI, for deciding if an upload may be remote.</summary>
    internal static bool AcceptsRemoteMsi(string path)
    {
        // Exception types other than these three are not caught here and reach the caller.
        try { ValidateOfflineMsi(path, true); return true; }
        catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException or System.Runtime.InteropServices.COMException) { return false; }
    }

    /// <summary>
    /// Setting remote adds allow-list checks on table names and InstallExecuteSequence actions on
    /// top of the offline rules.
    /// </summary>
    private static void ValidateOfflineMsi(string path, bool remote = false)
    {
        var type = Type.GetTypeFromProgID("WindowsInstaller.Installer")
            ?? throw new InvalidOperationException("Windows Installer 不可用。");
        var installer = Activator.CreateInstance(type)!;
        object? database = null;
        try
        {
            // OpenDatabase is invoked through reflection with mode 0. A COM failure arrives
            // wrapped in TargetInvocationException, and the catch below unwraps it.
            database = installer.GetType().InvokeMember("OpenDatabase",
                System.Reflection.BindingFlags.InvokeMethod, null, installer, [path, 0]);
            var tables = ReadColumn<string>(database!, "SELECT `Name` FROM `_Tables`",
                (dynamic record) => (string)record.StringData[1]);
            var blocked = new[] { "CustomAction", "MsiEmbeddedChainer", "ServiceInstall", "ServiceControl" };
            // Property and InstallExecuteSequence must both exist. Any blocked table name,
            // compared case-insensitively, rejects the package.
            if (!tables.Contains("Property") || !tables.Contains("InstallExecuteSequence") ||
                tables.Intersect(blocked, StringComparer.OrdinalIgnoreCase).Any())
                throw new InvalidDataException("只支持无自定义操作、无安装链和无服务安装的离线 MSI。");
            if (remote)
            {
                // Every table name and every sequenced action must appear in RemoteMsiTables and
                // RemoteMsiActions. A single unlisted entry rejects the package.
                if (tables.Any(name => !RemoteMsiTables.Contains(name)) ||
                    ReadColumn<string>(database!, "SELECT `Action` FROM `InstallExecuteSequence`",
                        (dynamic record) => (string)record.StringData[1])
                        .Any(action => !RemoteMsiActions.Contains(action)))
                    throw new InvalidDataException("手机审批安装仅支持使用标准文件和注册表操作的离线 MSI。");
            }
            // A package without a File table has no files to check, so the cabinet and attribute
            // rules are skipped.
            if (!tables.Contains("File")) return;
            if (!tables.Contains("Media"))
                throw new InvalidDataException("MSI 必须包含完整的本地文件。");
            var cabinets = ReadColumn<string>(database!, "SELECT `Cabinet` FROM `Media`",
                (dynamic record) => (string)record.StringData[1]);
            // Each Media row needs a cabinet name starting with '#' plus at least one more
            // character. "#data.cab" passes, while "data.cab" or "#" fail, as does a Media table
            // with no rows.
            if (cabinets.Count == 0 || cabinets.Any(cabinet => cabinet.Length < 2 || cabinet[0] != '#'))
                throw new InvalidDataException("只支持包含内嵌安装文件的离线 MSI。");
            var attributes = ReadColumn<int>(database!, "SELECT `Attributes` FROM `File`",
                (dynamic record) => (int)record.IntegerData[1]);
            // Any File row with bit 0x2000 set in Attributes rejects the package.
            if (attributes.Any(value => (value & 0x2000) != 0))
                throw new InvalidDataException("MSI 依赖包外文件，无法后台安装。");
        }
        catch (System.Reflection.TargetInvocationException ex) when (ex.InnerException is System.Runtime.InteropServices.COMException inner)
        {
            // OpenDatabase through InvokeMember wraps the COM failure; callers expect the COMException.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(inner);
        }
        finally
        {
            // The database is released before the installer that created it. It stays null when
            // OpenDatabase failed.
            if (database is not null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(database);
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(installer);
        }
    }

    /// <summary>
    /// Throws InvalidDataException for a bad header or a database that cannot be opened. Other I/O
    /// failures propagate unchanged.
    /// </summary>
    internal static void ValidateRemotePackage(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            Span<byte> prefix = stackalloc byte[8];
            // Throws EndOfStreamException for files shorter than 8 bytes; only COM failures are
            // wrapped below.
            stream.ReadExactly(prefix);
            // EXE files get only the two-byte header check and are never opened as databases.
            if (Path.GetExtension(path).Equals(".exe", StringComparison.OrdinalIgnoreCase))
            {
                if (prefix[0] != 0x4D || prefix[1] != 0x5A)
                    throw new InvalidDataException("EXE 文件头无效。");
                return;
            }
            // Any other extension must begin with exactly these eight bytes before the database is
            // opened.
            if (!prefix.SequenceEqual(new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }))
                throw new InvalidDataException("MSI 文件头无效。");
            var type = Type.GetTypeFromProgID("WindowsInstaller.Installer")
                ?? throw new InvalidOperationException("Windows Installer 不可用。");
            var installer = Activator.CreateInstance(type)!;
            object? database = null;
            try
            {
                // Opening the database is the whole check here. No tables are read, and the handle
                // is released straight away.
                database = installer.GetType().InvokeMember("OpenDatabase",
                    System.Reflection.BindingFlags.InvokeMethod, null, installer, [path, 0]);
            }
            finally
            {
                if (database is not null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(database);
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(installer);
            }
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException
            or System.Reflection.TargetInvocationException { InnerException: System.Runtime.InteropServices.COMException })
        {
            // Both raw and reflection-wrapped COM failures become InvalidDataException, with the
            // original kept as the inner exception.
            throw new InvalidDataException("无法读取离线 MSI 安装数据库。", ex);
        }
    }
}

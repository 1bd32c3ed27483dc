/*
 * Carries an allow-listed command line from an administrator process to a service through a file
 * mailbox under a root directory, and carries the service's answer back. On the calling side,
 * Invoke checks the caller and the arguments, writes a GUID-named .request.json, then polls every
 * 250 ms for the matching .response.json for up to 120 seconds. On the service side,
 * ProcessPending takes the oldest request, renames it to .processing.json, validates it again,
 * runs the handler and writes the response under the same GUID. Both sides share the file-naming
 * scheme, the JSON options and the size limits.
 */
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.Text.Json;

namespace PellaNia.Service.StrictPolicy;

internal static class HomeAdminTransport
{
    /// <summary>
    /// CreatedUtc lets ProcessPending reject a request older than the caller's wait window, so a
    /// request the caller has stopped waiting for is not run late.
    /// </summary>
    private sealed record StrictCommandRequest(string[] Args, DateTime CreatedUtc);
    private const string MailboxName = "strict-home-command-mailbox";
    private const int MaxArguments = 1003;
    private const int MaxArgumentLength = 4096;
    private const int MaxMessageBytes = 256 * 1024;
    private const int MaxResultBytes = 256 * 1024;
    private const int WaitMilliseconds = 120_000;
    /// <summary>
    /// Web defaults give camelCase, case-insensitive property names, and both sides use these same
    /// options, so what one writes the other reads.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Returns the service's response, or code 2 with a message when the caller is not an
    /// administrator, the arguments fail the allow list, a request is already waiting, the request
    /// is too large, no response arrives in time, or a caught validation, I/O or JSON exception
    /// occurs.
    /// </summary>
    internal static StrictCommandResponse Invoke(string root, string[] args)
    {
        try
        {
            RequireAdministrator();
            var mailbox = RequireMailbox(root);
            ValidateArguments(args);
            // Any existing .request.json counts as a pending call, so this call refuses instead of
            // queueing behind it.
            if (Directory.EnumerateFiles(mailbox, "*.request.json", SearchOption.TopDirectoryOnly).Any())
                return new StrictCommandResponse(2, string.Empty, "已有严格保护操作正在执行，请稍后重试。");
            var id = Guid.NewGuid().ToString("N");
            var requestPath = Path.Combine(mailbox, id + ".request.json");
            var responsePath = Path.Combine(mailbox, id + ".response.json");
            var request = new StrictCommandRequest(args.ToArray(), DateTime.UtcNow);
            var requestBytes = JsonSerializer.SerializeToUtf8Bytes(request, Json);
            if (requestBytes.Length > MaxMessageBytes) return new StrictCommandResponse(2, string.Empty, "严格保护请求过大。");
            // The request appears only through a rename of a finished temp file, so ProcessPending
            // never reads a partial request.
            WriteAtomic(mailbox, requestPath, requestBytes);
            var timer = Stopwatch.StartNew();
            while (timer.ElapsedMilliseconds < WaitMilliseconds)
            {
                if (File.Exists(responsePath))
                {
                    // The response file is checked and size-limited before any of it is read.
                    StrictDirectory.RequireTrustedFile(responsePath);
                    if (new FileInfo(responsePath).Length > MaxResultBytes) return new StrictCommandResponse(2, string.Empty, "严格保护响应过大。");
                    var responseBytes = File.ReadAllBytes(responsePath);
                    var response = JsonSerializer.Deserialize<StrictCommandResponse>(responseBytes, Json);
                    if (response == null) return new StrictCommandResponse(2, string.Empty, "严格保护响应无效。");
                    TryDelete(responsePath);
                    return response;
                }
                Thread.Sleep(250);
            }
            // On timeout the request is removed so the service does not pick it up later;
            // TryDelete ignores it if it is already gone.
            TryDelete(requestPath);
            return new StrictCommandResponse(2, string.Empty, "严格保护服务响应超时，请重新查看保护状态。");
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or IOException or JsonException)
        {
            return new StrictCommandResponse(2, string.Empty, ex.Message);
        }
    }

    /// <summary>
    /// Handles at most one request per call: the one with the earliest creation time.
    /// </summary>
    internal static void ProcessPending(string root, Func<string[], StrictCommandResponse> handle)
    {
        var mailbox = RequireMailbox(root);
        var requestPath = Directory.EnumerateFiles(mailbox, "*.request.json", SearchOption.TopDirectoryOnly)
            .OrderBy(File.GetCreationTimeUtc)
            .FirstOrDefault();
        if (requestPath == null) return;
        var fileName = Path.GetFileName(requestPath);
        // Strips the ".request.json" suffix to leave the id. A name that is not a 32-hex-digit
        // GUID gets deleted without a response, since no reply path can be built for it.
        var id = fileName[..^ ".request.json".Length];
        if (!Guid.TryParseExact(id, "N", out _))
        {
            TryDelete(requestPath);
            return;
        }
        var processing = Path.Combine(mailbox, id + ".processing.json");
        StrictCommandResponse pending;
        try
        {
            StrictDirectory.RequireTrustedFile(requestPath);
            // The rename claims the request; the size check and the read then act on the renamed
            // file.
            File.Move(requestPath, processing);
            if (new FileInfo(processing).Length > MaxMessageBytes) throw new InvalidOperationException("严格保护请求过大。");
            var request = JsonSerializer.Deserialize<StrictCommandRequest>(File.ReadAllBytes(processing), Json);
            // A request older than 120 s is refused, matching the longest time Invoke waits.
            if (request == null || DateTime.UtcNow - request.CreatedUtc > TimeSpan.FromMilliseconds(WaitMilliseconds)) throw new InvalidOperationException("严格保护请求无效。");
            // Arguments are checked again here because the file's content is what arrives,
            // whatever Invoke did.
            ValidateArguments(request.Args);
            pending = handle(request.Args);
        }
        catch (Exception ex)
        {
            // Every exception, including those from the handler, becomes a code 2 response, so the
            // caller still gets an answer.
            pending = new StrictCommandResponse(2, string.Empty, ex.Message);
        }
        finally
        {
            // Both names are deleted because a failure can happen either before or after the move.
            TryDelete(processing);
            TryDelete(requestPath);
        }

        var responsePath = Path.Combine(mailbox, id + ".response.json");
        var bytes = JsonSerializer.SerializeToUtf8Bytes(pending, Json);
        // An oversized response is swapped for a short error, so the caller's MaxResultBytes check
        // does not discard it.
        if (bytes.Length > MaxResultBytes) bytes = JsonSerializer.SerializeToUtf8Bytes(new StrictCommandResponse(2, "", "严格保护响应过大。"), Json);
        WriteAtomic(mailbox, responsePath, bytes);
    }

    /// <summary>
    /// Checks the root, creates the mailbox if missing, then checks the mailbox too, which covers a
    /// directory made just now.
    /// </summary>
    private static string RequireMailbox(string root)
    {
        var full = Path.GetFullPath(root);
        StrictDirectory.RequireTrusted(full);
        var path = Path.Combine(full, MailboxName);
        Directory.CreateDirectory(path);
        StrictDirectory.RequireTrusted(path);
        return path;
    }

    private static void RequireAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        // Rejects the SYSTEM identity as well as any non-administrator.
        if (identity.IsSystem || !new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
            throw new UnauthorizedAccessException("严格保护操作需要管理员权限。");
    }

    private static void ValidateArguments(string[] args)
    {
        // General limits apply before the per-command rules: 1 to 1003 arguments, each non-empty,
        // at most 4096 chars, no NUL.
        if (args == null || args.Length == 0 || args.Length > MaxArguments || args.Any(arg => string.IsNullOrEmpty(arg) || arg.Length > MaxArgumentLength || arg.Contains('\0')))
            throw new InvalidOperationException("严格保护命令参数无效。");
        // Each command name fixes an exact argument shape; unknown names give false. For example,
        // "--strict-backup-restore" needs exactly a GUID in N form (32 hex digits, no dashes)
        // followed by the literal "--confirm-overwrite".
        bool allowed = args[0] switch
        {
            "--strict-backup-diff" => args.Length == 2 && Guid.TryParseExact(args[1], "N", out _),
            "--strict-backup-restore" => args.Length == 3 && Guid.TryParseExact(args[1], "N", out _) && args[2] == "--confirm-overwrite",
            "--strict-recover-pending" => args.Length == 2 && args[1] is "accept" or "rollback",
            "--strict-backup-save" or "--strict-backups" => args.Length == 1,
            "--strict-updates" => args.Length == 2 && args[1] is "enable" or "disable",
            "--strict-audit-findings" or "--strict-enforce" or "--strict-restore" or "--strict-status" or "--strict-setup-preview" => args.Length == 1,
            "--strict-setup-audit" => args.Length >= 2 && IsSid(args[1]),
            "--strict-inventory-apply" or "--strict-inventory-revoke" => args.Length >= 4 && IsSid(args[1]) && Guid.TryParseExact(args[2], "N", out _) && args.Skip(3).All(id => Guid.TryParseExact(id, "N", out _)),
            "--strict-allow-installed" => args.Length >= 3 && IsRequestId(args[1]),
            "--strict-allow-controlled-apps" or "--strict-allow-snapshot-apps" => args.Length == 2 && Guid.TryParseExact(args[1], "N", out _),
            "--strict-audit" => args.Length == 3 && IsSid(args[1]) && Path.IsPathFullyQualified(args[2]),
            "--strict-emergency-recover" => args.Length is 1 or 2 && (args.Length == 1 || args[1] == "--reset-password"),
            "--strict-quick-enable" => args.Length is 1 or 2 && (args.Length == 1 || IsSid(args[1])),
            _ => false
        };
        if (!allowed) throw new InvalidOperationException("严格保护命令不在允许列表中或参数数量不正确。");
    }

    private static bool IsSid(string value)
    {
        // The SecurityIdentifier constructor throws ArgumentException for a string that is not in
        // SID form.
        try { _ = new SecurityIdentifier(value); return true; }
        catch (ArgumentException) { return false; }
    }

    /// <summary>
    /// char.IsLetterOrDigit also accepts non-ASCII letters and digits; an empty value was already
    /// rejected by ValidateArguments.
    /// </summary>
    private static bool IsRequestId(string value) => value.Length <= 128 && value.All(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_');

    private static void WriteAtomic(string directory, string target, byte[] bytes)
    {
        // A dot-prefixed .tmp name does not match "*.request.json", so a half-written file is
        // never picked up.
        var path = Path.Combine(directory, "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(bytes, 0, bytes.Length);
                // Flush(true) pushes the bytes to disk before the rename makes the file visible.
                stream.Flush(true);
            }
            StrictDirectory.RequireTrustedFile(path);
            // File.Move without overwrite throws if the target already exists. After a successful
            // move the finally block finds no temp file; after a failure it removes the temp file.
            File.Move(path, target);
        }
        finally { TryDelete(path); }
    }

    /// <summary>
    /// Deletion errors are swallowed, so cleanup never replaces the main result or exception.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}

/*
 * Builds and edits an AppLocker policy XML in which everyone may run anything and one chosen
 * account is denied everything except listed exceptions. Build makes four rule collections in
 * audit mode, each with an Allow-all rule for Everyone and a Deny-all rule for the chosen SID. It
 * then attaches exceptions to the deny rules: fixed Windows paths, wintrust SHA-256 file hashes
 * for chosen EXE and MSI files, and publisher conditions for packages returned by a PowerShell
 * query. The other public methods find a deny rule through FindDeny and add or remove exceptions
 * on it. Validate rejects any document whose structure or exceptions differ from what these
 * methods produce, and Build ends by calling it.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.Win32.SafeHandles;
using System.Security.Principal;
using PellaNia.Service.StrictInstall;

namespace PellaNia.Service.StrictPolicy;

/// <summary>
/// Produces a fresh AppLocker policy document with all four rule collections.
/// Every collection allows all other accounts and restricts only the selected SID.
/// </summary>
internal static class HomeAppLockerRules
{
    /// <summary>
    /// Collection types in output order; Validate requires exactly this many collections, with each
    /// type present once.
    /// </summary>
    private static readonly string[] Types = ["Exe", "Msi", "Script", "Appx"];
    /// <summary>
    /// Validate accepts a path exception in the Exe collection only when it matches one of these
    /// case-insensitively, unless it is a staged path under a given root.
    /// </summary>
    private static readonly string[] WindowsPaths = ["%WINDIR%\\explorer.exe", "%SYSTEM32%\\userinit.exe",
        "%SYSTEM32%\\sihost.exe", "%SYSTEM32%\\taskhostw.exe", "%SYSTEM32%\\RuntimeBroker.exe",
        "%SYSTEM32%\\ApplicationFrameHost.exe", "%SYSTEM32%\\ctfmon.exe", "%SYSTEM32%\\dllhost.exe",
        "%SYSTEM32%\\conhost.exe", "%SYSTEM32%\\msiexec.exe"];
    /// <summary>
    /// Properties match the Select-Object columns of the PowerShell query, so each JSON object maps
    /// directly onto a record.
    /// </summary>
    private sealed record InboxPackage(string Name, string Publisher, string PackageFamilyName);

    /// <summary>
    /// Every Allow rule must target this SID, and Validate rejects any other value.
    /// </summary>
    private const string Everyone = "S-1-1-0";

    /// <summary>
    /// FileHash passes "SHA256" here, so the context yields 32-byte hashes.
    /// </summary>
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    private static extern bool CryptCATAdminAcquireContext2(out nint catalog, nint subsystem,
        string hashAlgorithm, nint strongHashPolicy, uint flags);

    /// <summary>
    /// size goes in as the buffer capacity and comes back as the number of bytes written.
    /// </summary>
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = true)]
    private static extern bool CryptCATAdminCalcHashFromFileHandle2(nint catalog, SafeFileHandle file,
        ref uint size, [Out] byte[] hash, uint flags);

    /// <summary>
    /// FileHash calls this in a finally block so the context is freed even when hashing fails.
    /// </summary>
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern bool CryptCATAdminReleaseContext(nint catalog, uint flags);

    internal static XDocument Build(string userSid, IReadOnlyList<string> files,
        IReadOnlyList<string> families)
    {
        // Checking the SID first means a bad account fails before any file is hashed or PowerShell
        // is started.
        RequireSid(userSid);
        // Rule creates a new GUID for each of the eight rules, which satisfies Validate's rule
        // that ids be unique across the document.
        var document = new XDocument(new XElement("AppLockerPolicy", new XAttribute("Version", "1"),
            Types.Select(type => new XElement("RuleCollection", new XAttribute("Type", type),
                new XAttribute("EnforcementMode", "AuditOnly"),
                Rule(type, Everyone, "Allow", "Other accounts"),
                Rule(type, userSid, "Deny", "Protected account")))));

        foreach (var windowsPath in WindowsPaths)
        {
            AddException(FindDeny(document, "Exe"), new XElement("FilePathCondition",
                new XAttribute("Path", windowsPath)));
        }
        // Paths that differ only in case are hashed once.
        foreach (var path in files.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // The extension alone chooses the collection; "Setup.MSI" maps to Msi, while a script,
            // any other extension or no extension aborts the whole build.
            var type = Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".exe" => "Exe", ".msi" => "Msi",
                _ => throw new InvalidDataException("白名单只接受 EXE 或 MSI。")
            };
            // Only Win32 failures are rewrapped, with the native code shown as eight hex digits (5
            // becomes 00000005). Other errors, such as a missing file, pass through unchanged.
            try
            {
                AddException(FindDeny(document, type), FileHash(path));
            }
            catch (Win32Exception exception)
            {
                throw new InvalidDataException($"无法为 {path} 生成运行规则（{exception.NativeErrorCode:X8}）。", exception);
            }
        }
        // Selects main packages for all users that are signed as System or Store and have status
        // Ok. A package qualifies if its name and publisher match a known inbox identity, or if at
        // least one user has it installed. Results are unique by family.
        var packageJson = StrictPolicyController.PowerShell(
            $$"""
            $identities = @{ {{InboxAppPackages.PowerShellIdentities}} };
            $packages = @(Get-AppxPackage -AllUsers -PackageTypeFilter Main | Where-Object {
                $_.SignatureKind -in @('System','Store') -and $_.Status -eq 'Ok' -and
                (($identities.ContainsKey($_.Name) -and $_.Publisher -eq $identities[$_.Name]) -or
                 @($_.PackageUserInformation | Where-Object InstallState -eq 'Installed').Count -gt 0)
            } | Sort-Object PackageFamilyName -Unique | Select-Object Name,Publisher,PackageFamilyName);
            [Console]::Write((ConvertTo-Json -InputObject $packages -Compress));
            """,
            false, 20000);
        // A JSON "null" deserializes to null and becomes an empty array.
        var packages = JsonSerializer.Deserialize<InboxPackage[]>(packageJson) ?? [];
        var selectedFamilies = families.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // If a family chosen in the wizard no longer appears in the query, the installed set has
        // changed, and the build stops instead of silently dropping that family.
        if (families.Any(family => !packages.Any(package =>
            package.PackageFamilyName.Equals(family, StringComparison.OrdinalIgnoreCase))))
        {
            throw new InvalidDataException("已安装应用列表有变化，请重新打开向导。");
        }
        foreach (var package in packages.Where(package =>
            InboxAppPackages.Contains(package.Publisher, package.Name) ||
            selectedFamilies.Contains(package.PackageFamilyName)))
        {
            // AppX ProductName is the package family; exact publisher plus family
            // deliberately excludes every other package from that publisher.
            AddException(FindDeny(document, "Appx"), PublisherCondition(package.Publisher, package.Name));
        }
        // No root is passed, so the only path exceptions accepted here are the Windows paths.
        Validate(document, userSid);
        return document;
    }

    /// <summary>
    /// Adds hash exceptions for installed files to the Exe deny rule and returns how many were new.
    /// Validation with root first makes staged path exceptions in the policy acceptable.
    /// </summary>
    internal static int AddInstalled(XDocument policy, string userSid,
        IReadOnlyList<string> files, string? originalInstaller, string root)
    {
        Validate(policy, userSid, root);
        var originalHash = originalInstaller is null ? null : HashData(FileHash(originalInstaller));
        var deny = FindDeny(policy, "Exe");
        // Every existing hash exception in the Exe deny rule must carry a Data attribute; the
        // null-forgiving cast does not check this.
        var existing = deny.Descendants("FileHash").Select(hash =>
            (string)hash.Attribute("Data")!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var added = 0;
        foreach (var file in files)
        {
            var hash = FileHash(file);
            var data = HashData(hash);
            // When no original installer is given, originalHash is null and this comparison is
            // always false.
            if (data.Equals(originalHash, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("原安装包不能加入运行白名单。");
            }
            // Add returns false for a hash already present or repeated in files, so such files are
            // neither added again nor counted.
            if (existing.Add(data))
            {
                AddException(deny, hash);
                added++;
            }
        }
        return added;
    }

    /// <summary>
    /// Turns an exact path exception on or off in the given collection and reports whether anything
    /// changed.
    /// </summary>
    internal static bool SetCodeInstallPath(XDocument policy, string type, string path, bool enabled)
    {
        var deny = FindDeny(policy, type);
        var exceptions = deny.Element("Exceptions");
        // Path text can come from tampered XML. Compare the complete exact path rather
        // than StartsWith() so a prefix-extended executable under the same directory
        // can never be enabled or removed by an update-window request.
        var condition = exceptions?.Elements("FilePathCondition").FirstOrDefault(item =>
            string.Equals((string?)item.Attribute("Path"), path, StringComparison.OrdinalIgnoreCase));
        // Parsed as (condition is not null) == enabled, so it returns false when the request
        // matches the current state: enabling a present path or disabling an absent one.
        if (condition is not null == enabled) { return false; }
        if (enabled) { AddException(deny, new XElement("FilePathCondition", new XAttribute("Path", path))); }
        else
        {
            condition!.Remove();
            // An empty Exceptions element is dropped. Validate later rejects an Exe or Appx deny
            // rule that has no exceptions at all.
            if (!deny.Element("Exceptions")!.HasElements) { deny.Element("Exceptions")!.Remove(); }
        }
        return true;
    }

    /// <summary>
    /// Pairs are appended without checking for duplicates, so passing the same package twice yields
    /// two identical conditions.
    /// </summary>
    internal static void AddPackages(XDocument policy,
        IEnumerable<(string Publisher, string ProductName)> packages)
    {
        var deny = FindDeny(policy, "Appx");
        foreach (var package in packages)
        {
            AddException(deny, PublisherCondition(package.Publisher, package.ProductName));
        }
    }

    internal static void Validate(XDocument policy, string userSid, string? root = null)
    {
        RequireSid(userSid);
        var collections = policy.Root?.Elements().ToArray();
        // A missing root leaves collections null, which fails here before any collection is
        // inspected.
        if (policy.Root?.Name != "AppLockerPolicy" || (string?)policy.Root.Attribute("Version") != "1" ||
            collections is null || collections.Length != Types.Length ||
            Types.Any(type => collections.Count(c => c.Name == "RuleCollection" &&
                (string?)c.Attribute("Type") == type) != 1))
        {
            throw new InvalidDataException("家庭版策略必须包含 EXE、MSI、脚本和打包应用四组规则。");
        }
        var ruleIds = new HashSet<Guid>();
        foreach (var collection in collections)
        {
            var type = (string?)collection.Attribute("Type");
            var rules = collection.Elements().ToArray();
            // Each collection needs a recognized enforcement mode and exactly two child rules, one
            // to allow and one to deny.
            if ((string?)collection.Attribute("EnforcementMode") is not ("Enabled" or "AuditOnly") || rules.Length != 2)
            {
                throw new InvalidDataException("家庭版策略规则结构无效。");
            }
            foreach (var rule in rules)
            {
                // Ids must be hyphenated GUIDs and unique across all collections, not only within
                // one collection.
                if (!Guid.TryParseExact((string?)rule.Attribute("Id"), "D", out var id) || !ruleIds.Add(id))
                {
                    throw new InvalidDataException("家庭版策略的规则编号无效。");
                }
            }
            // Single throws InvalidOperationException rather than InvalidDataException when, for
            // example, both rules say Deny.
            var allow = rules.Single(rule => (string?)rule.Attribute("Action") == "Allow");
            var deny = rules.Single(rule => (string?)rule.Attribute("Action") == "Deny");
            var expectedRule = type == "Appx" ? "FilePublisherRule" : "FilePathRule";
            // The deny rule holds Conditions plus an optional Exceptions element, hence one or two
            // children. The allow rule holds Conditions only.
            if (allow.Name != expectedRule || deny.Name != expectedRule ||
                (string?)allow.Attribute("UserOrGroupSid") != Everyone ||
                (string?)deny.Attribute("UserOrGroupSid") != userSid ||
                allow.Elements().Count() != 1 ||
                deny.Elements().Count() is < 1 or > 2 ||
                !HasWildcardCondition(allow, type) || !HasWildcardCondition(deny, type))
            {
                throw new InvalidDataException("家庭版规则超出了选定账户的范围。");
            }
            var exceptions = deny.Element("Exceptions")?.Elements().ToArray() ?? [];
            // && binds tighter than ||, so the second test means Exe or Appx with zero exceptions.
            // Msi and Script deny rules may have no exceptions.
            if (exceptions.Any(condition => !IsAllowedException(type, condition, root)) ||
                type is "Exe" or "Appx" && exceptions.Length == 0)
            {
                throw new InvalidDataException("家庭版策略包含无效的白名单例外。");
            }
        }
    }

    /// <summary>
    /// Appx collections use publisher rules and all other types use path rules, matching
    /// expectedRule in Validate.
    /// </summary>
    private static XElement Rule(string type, string sid, string action, string name) => new(
        type == "Appx" ? "FilePublisherRule" : "FilePathRule",
        new XAttribute("Id", Guid.NewGuid().ToString("D")), new XAttribute("Name", name),
        new XAttribute("Description", name), new XAttribute("UserOrGroupSid", sid),
        new XAttribute("Action", action), WildcardCondition(type));

    private static XElement WildcardCondition(string type) => new("Conditions", type == "Appx" ?
        PublisherCondition("*", "*") : new XElement("FilePathCondition", new XAttribute("Path", "*")));

    /// <summary>
    /// The list pattern requires exactly one condition, so a wildcard mixed with any other
    /// condition fails.
    /// </summary>
    private static bool HasWildcardCondition(XElement rule, string type)
    {
        var conditions = rule.Element("Conditions")?.Elements().ToArray();
        if (conditions is not [var condition]) { return false; }
        if (type != "Appx")
        {
            return condition.Name == "FilePathCondition" && (string?)condition.Attribute("Path") == "*";
        }
        if (condition.Name == "FilePublisherCondition" &&
            (string?)condition.Attribute("PublisherName") == "*" &&
            (string?)condition.Attribute("ProductName") == "*" &&
            (string?)condition.Attribute("BinaryName") == "*")
        {
            var version = condition.Element("BinaryVersionRange");
            return version is not null && (string?)version.Attribute("LowSection") == "0.0.0.0" &&
                (string?)version.Attribute("HighSection") == "*";
        }
        return false;
    }

    private static XElement PublisherCondition(string publisher, string product) => new("FilePublisherCondition",
        new XAttribute("PublisherName", publisher), new XAttribute("ProductName", product),
        new XAttribute("BinaryName", "*"), new XElement("BinaryVersionRange",
            new XAttribute("LowSection", "0.0.0.0"), new XAttribute("HighSection", "*")));

    /// <summary>
    /// Single throws if the collection type is missing or duplicated, or if that collection lacks
    /// exactly one Deny rule.
    /// </summary>
    internal static XElement FindDeny(XDocument policy, string type) => policy.Root!.Elements()
        .Single(c => (string?)c.Attribute("Type") == type).Elements().Single(r => (string?)r.Attribute("Action") == "Deny");

    internal static void AddException(XElement rule, XElement condition)
    {
        // The Exceptions element is reused if present; otherwise a new one is attached once,
        // before the condition is added.
        var exceptions = rule.Element("Exceptions") ?? new XElement("Exceptions");
        if (exceptions.Parent is null) { rule.Add(exceptions); }
        exceptions.Add(condition);
    }

    internal static XElement FileHash(string path)
    {
        // FileShare.Read lets other readers open the file but blocks writers while it is hashed.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return FileHash(stream, path);
    }

    internal static XElement FileHash(FileStream stream, string path)
    {
        stream.Position = 0;
        if (!CryptCATAdminAcquireContext2(out var catalog, nint.Zero, "SHA256", nint.Zero, 0))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "无法获取 Windows 文件签名哈希上下文。");
        }
        // 32 bytes is the SHA-256 digest size; any other reported length is rejected below.
        var hash = new byte[32];
        var length = (uint)hash.Length;
        try
        {
            if (!CryptCATAdminCalcHashFromFileHandle2(catalog, stream.SafeFileHandle, ref length, hash, 0))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "无法计算 Windows 应用控制哈希。");
            }
            if (length != hash.Length)
            {
                throw new InvalidDataException("Windows 返回了意外的应用控制哈希长度。");
            }
        }
        finally
        {
            CryptCATAdminReleaseContext(catalog, 0);
        }
        // Data is "0x" plus 64 uppercase hex digits, 66 characters in all, which is the exact
        // format IsAllowedException checks.
        return new XElement("FileHashCondition", new XElement("FileHash",
            new XAttribute("Type", "SHA256"), new XAttribute("Data", "0x" + Convert.ToHexString(hash)),
            new XAttribute("SourceFileName", Path.GetFileName(path)),
            new XAttribute("SourceFileLength", stream.Length)));
    }

    /// <summary>
    /// Adds copies of captured hash conditions to the Exe deny rule and skips any Data value
    /// already present. The callers' elements stay in their own trees.
    /// </summary>
    internal static void AddCapturedHashes(XDocument policy, IEnumerable<XElement> conditions)
    {
        var deny = FindDeny(policy, "Exe");
        var existing = deny.Descendants("FileHash").Select(hash =>
            (string)hash.Attribute("Data")!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var condition in conditions)
        {
            if (existing.Add(HashData(condition))) { AddException(deny, new XElement(condition)); }
        }
    }

    /// <summary>
    /// A condition without a FileHash child throws NullReferenceException here, because the !
    /// operators perform no check.
    /// </summary>
    internal static string HashData(XElement condition) =>
        (string)condition.Element("FileHash")!.Attribute("Data")!;

    private static bool IsAllowedException(string type, XElement condition, string? root)
    {
        // Exe publisher exceptions are judged entirely by
        // StrictPolicyController.IsPreciseUpdateCondition.
        if (condition.Name == "FilePublisherCondition" && type == "Exe")
        {
            return StrictPolicyController.IsPreciseUpdateCondition(condition);
        }
        if (condition.Name == "FilePathCondition")
        {
            var path = (string?)condition.Attribute("Path");
            // && binds tighter than ||. A Windows path qualifies only in Exe, while a staged path
            // under root qualifies in any collection that IsStagedPath allows.
            return type == "Exe" && WindowsPaths.Contains(path, StringComparer.OrdinalIgnoreCase) ||
                root is not null && StrictCodeInstall.IsStagedPath(root, path, type);
        }
        if (condition.Name == "FilePublisherCondition" && type == "Appx")
        {
            var publisher = (string?)condition.Attribute("PublisherName");
            var family = (string?)condition.Attribute("ProductName");
            // The publisher must be non-empty and contain no wildcards. The product may use only
            // ASCII letters, digits, '-' and '.', so "Vendor.App1" passes and "Vendor_App" fails.
            if (publisher is not { Length: > 0 } || publisher.Contains('*') || publisher.Contains('?') ||
                family is not { Length: > 0 } || !family.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '.') ||
                (string?)condition.Attribute("BinaryName") != "*")
            { return false; }
            var range = condition.Element("BinaryVersionRange");
            return range is not null && (string?)range.Attribute("LowSection") == "0.0.0.0" &&
                (string?)range.Attribute("HighSection") == "*";
        }
        // Any other condition is accepted only as a hash exception in the Exe or Msi collection.
        if (condition.Name != "FileHashCondition" || type is not ("Exe" or "Msi")) { return false; }
        if (condition.Elements().Count() is not 1) { return false; }
        var hash = condition.Element("FileHash");
        if (hash is null || (string?)hash.Attribute("Type") != "SHA256") { return false; }
        var value = (string?)hash.Attribute("Data");
        // 66 is "0x" plus 64 hex digits; Uri.IsHexDigit accepts either letter case.
        if (value is null || value.Length != 66 || !value.StartsWith("0x", StringComparison.Ordinal)) { return false; }
        var digest = value[2..];
        return digest.All(Uri.IsHexDigit);
    }

    private static void RequireSid(string sid)
    {
        // Malformed SID text makes the constructor throw, and IsAccountSid rejects non-account
        // SIDs such as Everyone. The Value comparison rejects any text that parses but differs
        // from the canonical form.
        var parsed = new SecurityIdentifier(sid);
        if (!parsed.IsAccountSid() || parsed.Value != sid)
        {
            throw new ArgumentException("请选择有效的本地标准账户。");
        }
    }
}

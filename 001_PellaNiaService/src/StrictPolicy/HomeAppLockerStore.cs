/*
 * Reads, writes and verifies an AppLocker policy kept in the MDM WMI bridge under one fixed
 * grouping node. All values pass through Canonical, so policies can be compared as strings. Apply
 * takes a snapshot with Read, calls Write, then compares a fresh Read with the requested policy.
 * If any step fails, it writes the snapshot back and checks that too. Write hands the XML to
 * PowerShell through a temporary file in the data root.
 */
using System.IO;
using System.Text;
using System.Xml.Linq;
using PellaNia.Core.Store;

namespace PellaNia.Service.StrictPolicy;

internal static class HomeAppLockerStore
{
    /// <summary>
    /// Only Write uses Namespace and Parent. The Read script repeats both values as literals, so a
    /// change here must be made there too.
    /// </summary>
    const string Namespace = @"root\cimv2\mdm\dmmap";
    const string Grouping =
        "PellaNia-7E83EB45-32B6-4B13-BFB0-E2744DE63B18";
    /// <summary>
    /// Instances whose ParentID equals this path count as this service's own. Any other path under
    /// ApplicationLaunchRestrictions with a non-blank Policy makes Read throw.
    /// </summary>
    const string Parent =
        "./Vendor/MSFT/AppLocker/ApplicationLaunchRestrictions/" +
        Grouping;

    /// <summary>
    /// Throws if the SrpV2 Group Policy key exists or another grouping holds a policy. It also
    /// throws if one type has two instances or a decoded collection has the wrong name or Type.
    /// Otherwise it joins the found collections in key order, and Canonical re-sorts them. With no
    /// instances it returns an AppLockerPolicy element holding only its Version attribute.
    /// </summary>
    internal static string Read() => Canonical(
        StrictPolicyController.PowerShell(
            """
            $policy = 'HKLM:\SOFTWARE\Policies\Microsoft\Windows\SrpV2'
            if (Test-Path -LiteralPath $policy) { throw 'An existing Group Policy AppLocker policy was found.' }
            $namespace = 'root\cimv2\mdm\dmmap'
            $parent = './Vendor/MSFT/AppLocker/ApplicationLaunchRestrictions/PellaNia-7E83EB45-32B6-4B13-BFB0-E2744DE63B18'
            $prefix = './Vendor/MSFT/AppLocker/ApplicationLaunchRestrictions/'
            $keys = @(
                @{ Instance = 'EXE'; Type = 'Exe'; Class = 'MDM_AppLocker_ApplicationLaunchRestrictions01_EXE03' },
                @{ Instance = 'MSI'; Type = 'Msi'; Class = 'MDM_AppLocker_MSI03' },
                @{ Instance = 'Script'; Type = 'Script'; Class = 'MDM_AppLocker_Script03' },
                @{ Instance = 'StoreApps'; Type = 'Appx'; Class = 'MDM_AppLocker_ApplicationLaunchRestrictions01_StoreApps03' }
            )
            $fragments = [Collections.Generic.List[string]]::new()
            foreach ($key in $keys) {
                $all = @(Get-CimInstance -Namespace $namespace -ClassName $key.Class -OperationTimeoutSec 8)
                foreach ($item in $all) {
                    if ($item.ParentID -like "$prefix*" -and $item.ParentID -ne $parent -and
                        -not [string]::IsNullOrWhiteSpace([string]$item.Policy)) {
                        throw 'An AppLocker CSP policy managed by another product was found.'
                    }
                }
                $items = @($all | Where-Object {
                    $_.ParentID -eq $parent -and $_.InstanceID -eq $key.Instance -and
                    -not [string]::IsNullOrWhiteSpace([string]$_.Policy)
                })
                if ($items.Count -gt 1) { throw "More than one PellaNia $($key.Type) CSP policy exists." }
                if ($items.Count -eq 0) { continue }
                [xml]$decoded = [Net.WebUtility]::HtmlDecode([string]$items[0].Policy)
                $collection = $decoded.DocumentElement
                if ($collection.Name -ne 'RuleCollection' -or $collection.Type -ne $key.Type) {
                    throw "PellaNia $($key.Type) CSP policy has an unexpected XML collection."
                }
                $fragments.Add($collection.OuterXml)
            }
            [Console]::Write('<AppLockerPolicy Version="1">' + ($fragments -join '') + '</AppLockerPolicy>')
            """,
            false, 20000));

    /// <summary>
    /// Runs Read only for its exceptions and discards the policy, so it fails exactly when a read
    /// would.
    /// </summary>
    internal static void RequireUnmanaged() => Read();

    /// <summary>
    /// Both sides of each comparison come from Canonical. Attribute order, child order and
    /// formatting therefore never cause a false mismatch.
    /// </summary>
    internal static void Apply(string xml)
    {
        var desired = Canonical(xml);
        var previous = Read();
        try
        {
            Write(desired);
            if (!string.Equals(Read(), desired, StringComparison.Ordinal))
                throw new InvalidOperationException(
                    "Windows CSP readback differed from the requested AppLocker policy.");
        }
        catch (Exception original)
        {
            try
            {
                // The snapshot came from Read before any write, so it is already canonical and can
                // go straight back through Write.
                Write(previous);
                if (!string.Equals(Read(), previous, StringComparison.Ordinal))
                    throw new InvalidOperationException(
                        "Windows CSP rollback readback differed from the original AppLocker policy.");
            }
            catch (Exception rollback)
            {
                // The original failure stays as the inner exception, and the rollback's message is
                // appended.
                throw new InvalidOperationException(
                    "Windows CSP policy update failed and the bounded rollback could not be verified. " +
                    rollback.Message, original);
            }
            // The rollback was verified, so the caller gets the original exception unchanged.
            throw;
        }
    }

    static void Write(string xml)
    {
        // Runs before anything is written, so the temporary file can only go into a directory that
        // passes the check.
        StrictDirectory.RequireTrusted(DataPaths.Root);
        var path = Path.Combine(DataPaths.Root,
            $"home-applocker-{Guid.NewGuid():N}.xml");
        try
        {
            // CreateNew fails instead of overwriting if the generated name already exists. The
            // encoder writes UTF-8 without a byte-order mark, which the script reads back with
            // -Encoding UTF8.
            using (var stream = new FileStream(path, FileMode.CreateNew,
                FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                writer.Write(xml);
            // Checked after the writer is disposed, so the file is complete and closed before
            // PowerShell reads it.
            StrictDirectory.RequireTrustedFile(path);
            // The first loop creates or updates the wanted types in the order Appx, Exe, Msi,
            // Script. The second loop then removes this grouping's instances of any type the XML
            // leaves out. Example: moving from Exe+Msi to Exe alone updates Exe, then removes Msi.
            // Policy values are HTML-encoded, matching the decode in Read.
            StrictPolicyController.PowerShell($$"""
                $namespace = '{{Namespace}}'
                $parent = '{{Parent}}'
                $raw = Get-Content -LiteralPath {{StrictPolicyController.QuotePowerShell(path)}} -Encoding UTF8 -Raw
                [xml]$document = $raw
                if ($document.DocumentElement.Name -ne 'AppLockerPolicy' -or $document.DocumentElement.Version -ne '1') {
                    throw 'Expected AppLockerPolicy XML version 1.'
                }
                $wanted = @{}
                foreach ($node in @($document.SelectNodes('/AppLockerPolicy/RuleCollection'))) {
                    if ($wanted.ContainsKey([string]$node.Type)) { throw "Duplicate $($node.Type) collection." }
                    $wanted[[string]$node.Type] = $node.OuterXml
                }
                $keys = @(
                    @{ Instance = 'EXE'; Type = 'Exe'; Class = 'MDM_AppLocker_ApplicationLaunchRestrictions01_EXE03' },
                    @{ Instance = 'MSI'; Type = 'Msi'; Class = 'MDM_AppLocker_MSI03' },
                    @{ Instance = 'Script'; Type = 'Script'; Class = 'MDM_AppLocker_Script03' },
                    @{ Instance = 'StoreApps'; Type = 'Appx'; Class = 'MDM_AppLocker_ApplicationLaunchRestrictions01_StoreApps03' }
                )
                foreach ($key in @($keys[3], $keys[0], $keys[1], $keys[2])) {
                    $filter = "ParentID='$parent' and InstanceID='$($key.Instance)'"
                    $items = @(Get-CimInstance -Namespace $namespace -ClassName $key.Class -Filter $filter -OperationTimeoutSec 8)
                    if ($items.Count -gt 1) { throw "More than one PellaNia $($key.Type) CSP instance exists." }
                    if (-not $wanted.ContainsKey($key.Type)) { continue }
                    $encoded = [Net.WebUtility]::HtmlEncode([string]$wanted[$key.Type])
                    if ($items.Count -eq 1) {
                        $items[0] | Set-CimInstance -Property @{ Policy = $encoded } -OperationTimeoutSec 8 | Out-Null
                    } else {
                        New-CimInstance -Namespace $namespace -ClassName $key.Class -Property @{
                            ParentID = $parent; InstanceID = $key.Instance; Policy = $encoded
                        } -OperationTimeoutSec 8 | Out-Null
                    }
                }
                foreach ($key in @($keys[0], $keys[1], $keys[2], $keys[3])) {
                    if ($wanted.ContainsKey($key.Type)) { continue }
                    $filter = "ParentID='$parent' and InstanceID='$($key.Instance)'"
                    $items = @(Get-CimInstance -Namespace $namespace -ClassName $key.Class -Filter $filter -OperationTimeoutSec 8)
                    if ($items.Count -gt 1) { throw "More than one PellaNia $($key.Type) CSP instance exists." }
                    if ($items.Count -eq 1) { $items[0] | Remove-CimInstance -OperationTimeoutSec 8 }
                }
                """, false, 20000);
        }
        finally
        {
            // Runs on success and on failure, so no temporary policy file stays in the data root.
            if (File.Exists(path)) File.Delete(path);
        }
    }

    /// <summary>
    /// Throws InvalidDataException unless the root is AppLockerPolicy with Version "1".
    /// </summary>
    static string Canonical(string xml)
    {
        var document = XDocument.Parse(xml, LoadOptions.None);
        if (document.Root?.Name != "AppLockerPolicy" ||
            (string?)document.Root.Attribute("Version") != "1")
            throw new InvalidDataException(
                "Windows CSP did not return valid AppLocker policy XML.");
        // Only direct children are checked. Each must be a RuleCollection whose Type is one of the
        // four known values, with no Type repeated.
        var collections = document.Root.Elements().ToArray();
        var types = collections.Select(collection =>
            (string?)collection.Attribute("Type")).ToArray();
        if (collections.Any(collection => collection.Name != "RuleCollection") ||
            types.Any(type => type is not ("Exe" or "Msi" or "Script" or "Appx")) ||
            types.Distinct(StringComparer.Ordinal).Count() != types.Length)
            throw new InvalidDataException(
                "Windows CSP returned an unexpected AppLocker rule collection.");
        // The root is rebuilt with only Version, and collections are ordered by Type ordinally:
        // Appx, Exe, Msi, Script. Output has no formatting whitespace, so ordinal string equality
        // works as a structural comparison.
        return new XDocument(new XElement("AppLockerPolicy",
            new XAttribute("Version", "1"),
            collections.Select(Normalize).OrderBy(
                collection => (string?)collection.Attribute("Type"),
                StringComparer.Ordinal))).ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Recursively sorts attributes by name and child elements by their serialized text. An element
    /// with children keeps no text of its own. A leaf keeps only its Value, so comments inside it
    /// are dropped. Example: two rules listed in either order normalize to the same string.
    /// </summary>
    static XElement Normalize(XElement element) => new(
        element.Name,
        element.Attributes().OrderBy(attribute =>
            attribute.Name.ToString(), StringComparer.Ordinal),
        element.HasElements
            ? (object)element.Elements().Select(Normalize).OrderBy(
                child => child.ToString(SaveOptions.DisableFormatting),
                StringComparer.Ordinal)
            : element.Value);
}

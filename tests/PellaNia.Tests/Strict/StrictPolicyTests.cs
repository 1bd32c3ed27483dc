/*
 * Tests the strict AppLocker policy by building a policy document in memory and writing temporary
 * data roots that hold a state JSON file next to a policy XML file. HomeAppLockerRules edits these
 * documents directly, and StrictPolicyController reads and changes the roots. Every call to
 * EnforcedRoot makes a new temporary directory, so tests share no files, and the controller
 * instances only see what the helpers wrote.
 */
using System.Text.Json;
using System.Xml.Linq;
using PellaNia.Core.Models;
using PellaNia.Service.StrictPolicy;

namespace PellaNia.Tests.Strict;

public class StrictPolicyTests
{
    /// <summary>
    /// Protected account SID. Every Deny rule targets it while Allow rules target S-1-1-0, the
    /// state file stores it as UserSid, and install requests send it back.
    /// </summary>
    private const string Sid = "S-1-5-21-1111111111-2222222222-3333333333-1001";

    /// <summary>The shape HomeAppLockerRules.Build and the policy generator write, for one protected account.</summary>
    internal static XDocument Policy(string mode = "AuditOnly")
    {
        // Appx collections match packages with a publisher condition and the other collections
        // match paths. The wildcards make the base Allow and Deny rules cover everything.
        static XElement Condition(string type) => type == "Appx"
            ? new XElement("FilePublisherCondition", new XAttribute("PublisherName", "*"), new XAttribute("ProductName", "*"), new XAttribute("BinaryName", "*"),
                new XElement("BinaryVersionRange", new XAttribute("LowSection", "0.0.0.0"), new XAttribute("HighSection", "*")))
            : new XElement("FilePathCondition", new XAttribute("Path", "*"));
        // The element name follows the collection type, and each call gets a fresh GUID Id, so no
        // two generated rules share an Id.
        static XElement Rule(string type, string sid, string action) => new(type == "Appx" ? "FilePublisherRule" : "FilePathRule",
            new XAttribute("Id", Guid.NewGuid().ToString("D")), new XAttribute("Name", action), new XAttribute("Description", action),
            new XAttribute("UserOrGroupSid", sid), new XAttribute("Action", action), new XElement("Conditions", Condition(type)));
        // The collection order Exe, Msi, Script, Appx matters because the lines below reach Exe
        // with First() and Appx with Last(). Each collection holds Allow then Deny, so
        // Elements().Last() inside a collection is always its Deny rule.
        var policy = new XDocument(new XElement("AppLockerPolicy", new XAttribute("Version", "1"),
            new[] { "Exe", "Msi", "Script", "Appx" }.Select(type => new XElement("RuleCollection", new XAttribute("Type", type),
                new XAttribute("EnforcementMode", mode), Rule(type, "S-1-1-0", "Allow"), Rule(type, Sid, "Deny")))));
        var exeDeny = policy.Root!.Elements().First().Elements().Last();
        // The Exe Deny rule starts with one path exception, so staging paths added later join an
        // existing Exceptions element. The Msi Deny rule starts with none.
        exeDeny.Add(new XElement("Exceptions", new XElement("FilePathCondition", new XAttribute("Path", @"%WINDIR%\explorer.exe"))));
        var appxDeny = policy.Root!.Elements().Last().Elements().Last();
        // This is the only non-wildcard publisher exception. The package test expects a count of 2
        // once one more package is added.
        appxDeny.Add(new XElement("Exceptions", new XElement("FilePublisherCondition", new XAttribute("PublisherName", "CN=Microsoft Corporation"),
            new XAttribute("ProductName", "Microsoft.WindowsCalculator"), new XAttribute("BinaryName", "*"),
            new XElement("BinaryVersionRange", new XAttribute("LowSection", "0.0.0.0"), new XAttribute("HighSection", "*")))));
        return policy;
    }

    /// <summary>
    /// Data is the hex text prefixed with "0x", and SourceFileName is the name the backup diff
    /// later shows.
    /// </summary>
    private static XElement Hash(string hex, string name) => new("FileHashCondition", new XElement("FileHash",
        new XAttribute("Type", "SHA256"), new XAttribute("Data", "0x" + hex), new XAttribute("SourceFileName", name), new XAttribute("SourceFileLength", 10)));

    /// <summary>A data root holding an enforced strict state and its policy.</summary>
    internal static string EnforcedRoot(string? pending = null, string mode = "enforced", bool singleAccount = false)
    {
        // A unique directory per call keeps tests isolated.
        var root = Directory.CreateTempSubdirectory("strict-").FullName;
        // The anonymous object's property names become the state file's JSON keys, and
        // PendingPolicy is serialized even when it is null.
        File.WriteAllText(Path.Combine(root, "strict-applocker-state.json"), JsonSerializer.Serialize(new
        {
            Mode = mode, UserSid = Sid, PendingPolicy = pending, Home = false, SingleAccount = singleAccount,
        }));
        // Saved as Enabled, unlike the AuditOnly default that the in-memory tests use.
        Policy("Enabled").Save(Path.Combine(root, "strict-applocker-policy.xml"));
        return root;
    }

    [Fact]
    public void HomeRuleExceptionsAreAddedOnceAndRemovedExactly()
    {
        var policy = Policy();
        // The two hashes differ only in letter case, and Single expects them to collapse into one
        // condition.
        HomeAppLockerRules.AddCapturedHashes(policy, [Hash(new string('A', 64), "a.exe"), Hash(new string('a', 64), "copy.exe")]);
        Assert.Single(policy.Descendants("FileHashCondition"));

        var staged = Path.Combine("/data", "strict-install-staging", Guid.NewGuid().ToString("N") + ".exe");
        // Adding returns true once and false for a duplicate. Removing returns false for an absent
        // path and true for a present one.
        Assert.True(HomeAppLockerRules.SetCodeInstallPath(policy, "Exe", staged, true));
        Assert.False(HomeAppLockerRules.SetCodeInstallPath(policy, "Exe", staged, true));
        Assert.False(HomeAppLockerRules.SetCodeInstallPath(policy, "Exe", staged + "x", false));
        Assert.True(HomeAppLockerRules.SetCodeInstallPath(policy, "Exe", staged, false));
        Assert.DoesNotContain(policy.Descendants("FilePathCondition"), c => (string?)c.Attribute("Path") == staged);

        var msi = Path.Combine("/data", "strict-install-staging", Guid.NewGuid().ToString("N") + ".msi");
        HomeAppLockerRules.SetCodeInstallPath(policy, "Msi", msi, true);
        HomeAppLockerRules.SetCodeInstallPath(policy, "Msi", msi, false);
        // An emptied exception list is dropped from the deny rule.
        Assert.Null(policy.Root!.Elements().Single(c => (string?)c.Attribute("Type") == "Msi").Elements().Last().Element("Exceptions"));

        HomeAppLockerRules.AddPackages(policy, [("CN=Maker", "Maker.App")]);
        // Counts the built-in Appx exception plus the package just added.
        Assert.Equal(2, policy.Root!.Elements().Last().Descendants("FilePublisherCondition").Count(c => (string?)c.Attribute("ProductName") != "*"));
    }

    [Fact]
    public void StateFilesDecideHasStateAndSingleAccount()
    {
        // A directory with no state file reports legacy mode instead of failing.
        var empty = Directory.CreateTempSubdirectory().FullName;
        Assert.False(StrictPolicyController.HasState(empty));
        Assert.Equal("legacy", new StrictPolicyController(empty).GetStatus().Mode);
        Assert.False(StrictPolicyController.IsSingleAccountState(EnforcedRoot()));
        var single = EnforcedRoot(singleAccount: true);
        Assert.True(StrictPolicyController.HasState(single) && StrictPolicyController.IsSingleAccountState(single));
        // Corrupt JSON yields an error status and a false single-account answer rather than an
        // exception.
        File.WriteAllText(Path.Combine(single, "strict-applocker-state.json"), "{ broken");
        Assert.Equal("error", new StrictPolicyController(single).GetStatus().Mode);
        Assert.False(StrictPolicyController.IsSingleAccountState(single));
    }

    [Fact]
    public void MaintenancePauseResumesOnlyAfterItsExpiry()
    {
        var root = EnforcedRoot(mode: "paused");
        var pause = Path.Combine(root, "maintenance-pause.json");
        // Twenty minutes in the future, so the pause is still live.
        var until = DateTime.UtcNow.AddMinutes(20);
        File.WriteAllText(pause, JsonSerializer.Serialize(new { PausedAtUtc = DateTime.UtcNow, UntilUtc = until }));
        var controller = new StrictPolicyController(root);
        Assert.Equal(until, controller.GetStatus().PausedUntilUtc);
        // Auto-resume returns null both for an unexpired pause and for a root that is not paused.
        Assert.Null(controller.TryAutoResumeIfExpired());
        Assert.Null(new StrictPolicyController(EnforcedRoot()).TryAutoResumeIfExpired());
        // A zero-length pause is expected to be rejected.
        Assert.False(controller.PauseForMaintenance(0).Success);
    }

    [Fact]
    public void BackupsAreListedAndDiffedAgainstTheCurrentPolicy()
    {
        var root = EnforcedRoot();
        var controller = new StrictPolicyController(root);
        Assert.True(controller.SavePolicyBackup().Success);
        var backup = Assert.Single(controller.ListBackups());
        var current = XDocument.Load(Path.Combine(root, "strict-applocker-policy.xml"));
        // The live policy gains one hash the backup lacks, so restoring would remove it, which
        // gives zero added and one removed. The next diff line names the collection and source
        // file name.
        HomeAppLockerRules.AddCapturedHashes(current, [Hash(new string('B', 64), "WeChat.exe")]);
        current.Save(Path.Combine(root, "strict-applocker-policy.xml"));
        var diff = controller.PreviewBackupRestore(backup.Id).Split(Environment.NewLine);
        Assert.Contains("新增 0 条、移除 1 条", diff[0]);
        Assert.StartsWith("- Exe: WeChat.exe", diff[1]);
        // Backup ids that step outside the backup folder must throw.
        Assert.Throws<ArgumentException>(() => controller.PreviewBackupRestore("../x"));
        // A restore without confirmOverwrite must not succeed.
        Assert.False(controller.RestorePolicyBackup(backup.Id, confirmOverwrite: false).Success);
    }

    [Fact]
    public void UnfinishedOperationBlocksChangesAndChangedFilesAreRefused()
    {
        // A pending policy marks an unfinished operation, which blocks further changes until it is
        // resolved.
        var pending = EnforcedRoot(pending: "strict-applocker-pending.xml");
        var blocked = new StrictPolicyController(pending).SetOfficialUpdates(true);
        Assert.False(blocked.Success);
        Assert.Contains("未完成", blocked.Message);
        Assert.True(new StrictPolicyController(pending).GetStatus().HasPendingOperation);

        var root = EnforcedRoot();
        var file = Path.Combine(root, "app.exe");
        File.WriteAllText(file, "program");
        var request = new InstallRequest { UserSid = Sid, FilePath = file };
        // The expected hash passed in does not match the file's actual content, so the install is
        // refused as changed.
        var refused = new StrictPolicyController(root).AllowInstalled(request, [file], new Dictionary<string, string> { [file] = new string('0', 64) });
        Assert.False(refused.Success);
        Assert.Contains("发生变化", refused.Message);
        // This path was never written and differs from the request's file, and the call is
        // expected to fail.
        Assert.False(new StrictPolicyController(root).AllowInstalled(request, [Path.ChangeExtension(file, ".dll")]).Success);
    }

    [Fact]
    public void PowerShellQuotingAndPreciseUpdateConditions()
    {
        // Apostrophes are doubled inside single quotes. The typographic right quote is doubled
        // too, because PowerShell also treats it as a single-quote character.
        Assert.Equal("'C:\\It''s here'", StrictPolicyController.QuotePowerShell("C:\\It's here"));
        Assert.Equal("'a\u2019\u2019b'", StrictPolicyController.QuotePowerShell("a\u2019b"));
        XElement Condition(string binary, string low) => new("FilePublisherCondition", new XAttribute("PublisherName", "O=Tencent"),
            new XAttribute("ProductName", "WeChat"), new XAttribute("BinaryName", binary),
            new XElement("BinaryVersionRange", new XAttribute("LowSection", low), new XAttribute("HighSection", "*")));
        // A precise condition needs a concrete binary name, in any case, and a concrete lower
        // version. A wildcard in either one fails.
        Assert.True(StrictPolicyController.IsPreciseUpdateCondition(Condition("WECHAT.EXE", "3.9.0.0")));
        Assert.False(StrictPolicyController.IsPreciseUpdateCondition(Condition("*", "3.9.0.0")));
        Assert.False(StrictPolicyController.IsPreciseUpdateCondition(Condition("WECHAT.EXE", "*")));
    }
}

/*
 * Unit tests for the strict install pieces, run without a service host. They check that a remote
 * install plan is bound to its digest, generation, user, package hash, size, expiry and schema,
 * and that silent install commands depend on the installer engine. They also check that an MSI is
 * verified against the recorded hash, that trace replay credits only writes from the installer's
 * process tree, and that snapshot differences keep only new or changed programs under the
 * protected roots.
 */
using System.Security.Cryptography;
using PellaNia.Core.Models;
using PellaNia.Service.StrictInstall;

namespace PellaNia.Tests.Strict;

public class StrictInstallTests
{
    private const string Sid = "S-1-5-21-1111111111-2222222222-3333333333-1001";
    /// <summary>
    /// 64 characters, the length of a hex SHA-256 digest.
    /// </summary>
    private static readonly string Hash = new('C', 64);

    /// <summary>
    /// A plan with schema version 1, generation "generation", Hash, size 100 and Sid, expiring an
    /// hour from now; the Validate calls below pass the same values unless a case changes one.
    /// </summary>
    private static RemoteInstallPlan Plan(InstallScope scope = InstallScope.CurrentUser, InstallPresentation presentation = InstallPresentation.UserWizard,
        InstallerEngine engine = InstallerEngine.InnoSetup) =>
        new(1, "generation", Hash, 100, Sid, scope, engine, presentation, @"C:\Program Files\App", "App", "Maker", "1.0", DateTime.UtcNow.AddHours(1));

    [Fact]
    public void RemotePlanMustMatchItsDigestPackageAndScope()
    {
        var plan = Plan();
        // The digest of an otherwise equal plan with the Nsis engine does not match, so the plan
        // is refused.
        Assert.Throws<InvalidDataException>(() => RemotePlanSecurity.Validate(plan, Plan(engine: InstallerEngine.Nsis).Digest(), "generation", Sid, Hash, 100, DateTime.UtcNow));
        // Each case changes one input: the generation here, the size 101 next, then a check time
        // two hours ahead, past the plan's one-hour expiry.
        Assert.Throws<InvalidDataException>(() => RemotePlanSecurity.Validate(plan, plan.Digest(), "other", Sid, Hash, 100, DateTime.UtcNow));
        Assert.Throws<InvalidDataException>(() => RemotePlanSecurity.Validate(plan, plan.Digest(), "generation", Sid, Hash, 101, DateTime.UtcNow));
        Assert.Throws<InvalidDataException>(() => RemotePlanSecurity.Validate(plan, plan.Digest(), "generation", Sid, Hash, 100, DateTime.UtcNow.AddHours(2)));
        // A copy with SchemaVersion 2, checked against the version-1 plan's digest, is refused
        // too.
        Assert.Throws<InvalidDataException>(() => RemotePlanSecurity.Validate(plan with { SchemaVersion = 2 }, plan.Digest(), "generation", Sid, Hash, 100, DateTime.UtcNow));
        var id = Guid.NewGuid().ToString("N");
        // For WindowsInstaller the staged package sits in strict-install-staging under the data
        // root, named by the request id with an .msi extension.
        Assert.EndsWith(Path.Combine("strict-install-staging", id + ".msi"), RemotePlanSecurity.CanonicalPackage("/data", id, InstallerEngine.WindowsInstaller));
    }

    [Fact]
    public void SilentCommandFollowsTheInstallerEngine()
    {
        // MSI goes through msiexec.exe with the package as an argument, quiet, no restart and
        // per-machine; Inno and NSIS run the package itself with their own silent switches.
        var msi = ControlledDeployment.BuildSilentCommand(InstallerEngine.WindowsInstaller, "p.msi");
        Assert.EndsWith("msiexec.exe", msi.File);
        Assert.Equal(["/i", "p.msi", "/qn", "/norestart", "ALLUSERS=1"], msi.Args);
        var inno = ControlledDeployment.BuildSilentCommand(InstallerEngine.InnoSetup, "p.exe");
        Assert.Equal("p.exe", inno.File);
        Assert.Equal(["/VERYSILENT", "/SUPPRESSMSGBOXES", "/NORESTART"], inno.Args);
        Assert.Equal(["/S"], ControlledDeployment.BuildSilentCommand(InstallerEngine.Nsis, "p.exe").Args);
        // An interactive EXE has no silent command, so building one throws.
        Assert.Throws<InvalidOperationException>(() => ControlledDeployment.BuildSilentCommand(InstallerEngine.InteractiveExe, "p.exe"));
    }

    [Fact]
    public void MsiComponentTableIsReadOnlyFromTheApprovedPackage()
    {
        var package = Path.Combine(Directory.CreateTempSubdirectory("msi-").FullName, "app.msi");
        File.WriteAllText(package, "approved package");
        // Convert.ToHexString gives uppercase hex of the approved bytes, recorded with the file
        // size.
        var request = new InstallRequest { FileSize = new FileInfo(package).Length, Sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(package))) };
        // "approved package" and "replaced package" are both 16 bytes, so the size still matches
        // and only the hash can reveal the swap.
        File.WriteAllText(package, "replaced package");
        Assert.Throws<InvalidDataException>(() => ControlledMsiApplications.VerifyPayloads(request, package, true));
    }

    [Fact]
    public void TraceReplayCreditsOnlyFilesWrittenByTheInstallerTree()
    {
        var app = Path.Combine(Path.GetTempPath(), "App", "app.exe");
        var shared = Path.Combine(Path.GetTempPath(), "App", "shared.exe");
        InstallTraceRecord R(long t, InstallTraceKind kind, int pid = 0, int parent = 0, ulong file = 0, ulong key = 0, string? path = null, long offset = -1, long size = 0)
            => new(t, kind, pid, parent, 0, file, key, path, offset, size);
        // Pid 10 is the root and 11 its child. Child 11 writes app.exe at offset 0 and at offset
        // 50, 50 bytes each, covering 100 bytes. shared.exe is written by 11 and also, under the
        // same key 8, by pid 99 outside the tree. The root writes a .txt file.
        var ledger = InstallTraceReplay.Replay([
            R(1, InstallTraceKind.Root, 10),
            R(2, InstallTraceKind.ProcessStart, 11, 10),
            R(3, InstallTraceKind.Open, file: 1, path: app),
            R(4, InstallTraceKind.Write, 11, file: 1, key: 7, offset: 0, size: 50),
            R(5, InstallTraceKind.Write, 11, file: 1, key: 7, offset: 50, size: 50),
            R(6, InstallTraceKind.Close, file: 1),
            R(7, InstallTraceKind.Open, file: 2, path: shared),
            R(8, InstallTraceKind.Write, 11, file: 2, key: 8, offset: 0, size: 10),
            R(9, InstallTraceKind.Open, file: 3, path: shared),
            R(10, InstallTraceKind.Write, 99, file: 3, key: 8, offset: 0, size: 10),
            R(11, InstallTraceKind.Open, file: 4, path: Path.ChangeExtension(app, ".txt")),
            R(12, InstallTraceKind.Write, 10, file: 4, key: 9, offset: 0, size: 5),
        ]);
        // Only app.exe counts: shared.exe has an outside writer and the .txt is not a program.
        // Coverage holds for the 100 written bytes and fails at 101.
        Assert.Equal([app], ledger.Programs(true));
        Assert.True(ledger.Covers(app, 100));
        Assert.False(ledger.Covers(app, 101));

        // A write to file 5, which was never opened with a path, makes Programs(true) throw, while
        // Programs(false) returns nothing.
        var unnamed = InstallTraceReplay.Replay([R(1, InstallTraceKind.Root, 10), R(2, InstallTraceKind.Write, 10, file: 5, key: 1, offset: 0, size: 1)]);
        Assert.Throws<InvalidDataException>(() => unnamed.Programs(true));
        Assert.Empty(unnamed.Programs(false));
    }

    [Fact]
    public void SnapshotDifferenceKeepsNewProgramsUnderProtectedRoots()
    {
        // Outside any temp folder (a checkout may sit in one too): paths through a "Temp" folder are never compared.
        var root = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "pellania-snapshot-" + Guid.NewGuid().ToString("N"))).FullName;
        var app = Directory.CreateDirectory(Path.Combine(root, "App")).FullName;
        File.WriteAllText(Path.Combine(app, "old.exe"), "old");
        // The first capture sees only old.exe.
        var before = InstallationSnapshot.Capture([root]);
        File.WriteAllText(Path.Combine(app, "new.exe"), "new");
        File.WriteAllText(Path.Combine(app, "old.exe"), "changed");
        File.WriteAllText(Path.Combine(app, "unins000.exe"), "uninstaller");
        File.WriteAllText(Path.Combine(app, "setup.exe"), "package");
        Directory.CreateDirectory(Path.Combine(app, "Temp"));
        File.WriteAllText(Path.Combine(app, "Temp", "helper.exe"), "temp");
        var after = InstallationSnapshot.Capture([root]);
        // "package" as UTF-8 bytes hashes the same as setup.exe, which File.WriteAllText wrote as
        // UTF-8 with no byte order mark, so setup.exe is the package itself.
        var package = Convert.ToHexString(SHA256.HashData("package"u8.ToArray()));

        var added = InstallationSnapshot.Difference(before, after, package, [root], new HashSet<string>());
        // new.exe and the changed old.exe remain; setup.exe, unins000.exe and Temp/helper.exe do
        // not appear.
        Assert.Equal([Path.Combine(app, "new.exe"), Path.Combine(app, "old.exe")], added.Keys.Order());
        // With a protected root that holds none of the changes, nothing is kept.
        Assert.Empty(InstallationSnapshot.Difference(before, after, package, [Path.Combine(root, "Elsewhere")], new HashSet<string>()));
        var unstable = after with { Unreadable = [app] };
        // When the later capture marks the App folder as unreadable, the difference comes back
        // empty.
        Assert.Empty(InstallationSnapshot.Difference(before, unstable, package, [root], new HashSet<string>()));
        Directory.Delete(root, recursive: true);
    }
}

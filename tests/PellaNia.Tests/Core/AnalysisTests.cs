/*
 * Checks how installers are judged before a guardian sees them. SoftwareAnalyzer turns signature,
 * VirusTotal, whitelist match and download origin into a conclusion and reason. MarkOfTheWeb pulls
 * the download host from Zone.Identifier text, InstallerHeuristics recognises installers and
 * matches them to the preset whitelist, and InstallRequestView decides which path a request shows.
 * Tests that read real files write small ones into fresh temp folders.
 */
using PellaNia.Core.Analysis;
using PellaNia.Core.Cloud;
using PellaNia.Core.Models;
using PellaNia.Core.Presets;
using PellaNia.Core.Protocol;
using PellaNia.Core.Security;
using PellaNia.Core.Watchdog;

namespace PellaNia.Tests.Core;

public class AnalysisTests
{
    /// <summary>
    /// Backslashes become slashes before Path.GetFileName so that Windows-style paths yield their
    /// file name on any host, since on Linux and macOS the backslash is no separator.
    /// </summary>
    private static InstallerIdentity Identity(string path, string? product = null, string? company = null) =>
        new(path, Path.GetFileName(path.Replace('\\', '/')), product, company);

    [Fact]
    public void ConclusionFollowsTheRuleOrder()
    {
        var wechat = new InstallerHeuristics.WhitelistMatchResult(PresetWhitelist.Build().First(e => e.Id == "preset-wechat"));
        // An invalid signature gives Reject even with a whitelist match and zero malicious
        // VirusTotal hits, so that check comes before the others.
        var tampered = new SoftwareReport { Signature = SignatureStatus.Invalid, VirusTotal = new VirusTotalResult { Malicious = 0 } };
        SoftwareAnalyzer.ComputeConclusion(tampered, wechat);
        Assert.Equal(ConclusionLevel.Reject, tampered.Conclusion);

        // A valid signature from a signer the whitelist entry does not name: the reason speaks of
        // impersonation (冒名), and with no VirusTotal result the recomputed level is Caution.
        var impostor = new SoftwareReport { Signature = SignatureStatus.Valid, Signer = "CN=Evil Ltd", SignerMatchesWhitelist = false };
        SoftwareAnalyzer.ComputeConclusion(impostor, wechat);
        Assert.Contains("冒名", impostor.ConclusionReason);
        SoftwareAnalyzer.RecomputeWithVirusTotal(impostor);
        Assert.Equal(ConclusionLevel.Caution, impostor.Conclusion);

        // A known vendor signer is enough for Approve without any whitelist match.
        var known = new SoftwareReport { Signature = SignatureStatus.Valid, Signer = "CN=Google LLC, O=Google LLC" };
        SoftwareAnalyzer.ComputeConclusion(known, null);
        Assert.Equal(ConclusionLevel.Approve, known.Conclusion);
        // A signer that only carries a vendor's name inside its own is no known vendor.
        var lookalike = new SoftwareReport { Signature = SignatureStatus.Valid, Signer = "CN=Fans of Google LLC, O=Fans of Google LLC" };
        SoftwareAnalyzer.ComputeConclusion(lookalike, null);
        Assert.Equal(ConclusionLevel.Caution, lookalike.Conclusion);

        // Unsigned, unknown to VirusTotal and fetched from a third-party download site: Caution,
        // with the reason ending on that host and the advice to refuse when unsure.
        var unsigned = new SoftwareReport { DownloadHost = "dl.pc6.com", VirusTotal = new VirusTotalResult { UnknownSample = true } };
        SoftwareAnalyzer.ComputeConclusion(unsigned, null);
        Assert.Equal(ConclusionLevel.Caution, unsigned.Conclusion);
        Assert.EndsWith("罕见样本），来自第三方下载站（dl.pc6.com）——不确定就拒绝", unsigned.ConclusionReason);
    }

    [Fact]
    public void AnalyzeReadsTheFileAndItsDownloadMark()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "tool.exe");
        File.WriteAllText(file, "x");
        // Written as the Zone.Identifier alternate stream, where ZoneId=3 is the Internet zone;
        // the expected host is the referrer's, not cdn.example.org from HostUrl.
        File.WriteAllText(file + ":Zone.Identifier", "[ZoneTransfer]\nZoneId=3\nHostUrl=https://cdn.example.org/tool.exe\nReferrerUrl=https://www.onlinedown.net/soft/1.htm\n");
        var report = SoftwareAnalyzer.Analyze(file, FileIdentityReader.Read(file), null);
        Assert.Equal(SignatureStatus.None, report.Signature);
        Assert.Equal("www.onlinedown.net", report.DownloadHost);
        Assert.Contains("第三方下载站", report.ConclusionReason);
    }

    [Fact]
    public void ZoneIdentifierPrefersOfficialHostOverPortal()
    {
        // An official vendor HostUrl wins over a download-portal referrer, a non-http HostUrl is
        // passed over for the referrer, and text with neither URL gives (null, null).
        Assert.Equal((string?)"dldir1.qq.com", MarkOfTheWeb.ParseZoneIdentifierContent("HostUrl=https://dldir1.qq.com/a.exe\nReferrerUrl=https://pc6.com/x").host);
        Assert.Equal((string?)"example.org", MarkOfTheWeb.ParseZoneIdentifierContent("HostUrl=ftp://x.org/a\nReferrerUrl=https://example.org/").host);
        Assert.Equal((null, null), MarkOfTheWeb.ParseZoneIdentifierContent("[ZoneTransfer]\nZoneId=3"));
    }

    [Fact]
    public void InstallerHeuristicsRecogniseAndMatchWhitelist()
    {
        var whitelist = PresetWhitelist.Build();
        // Setup-style names and .msi files count as installers; uninstallers and a program with a
        // product name under Program Files do not. The version suffix is dropped when guessing the
        // name, so WeChatSetup_3.9.12 gives WeChat.
        var setup = Identity(@"C:\Users\a\Downloads\WeChatSetup_3.9.12.exe");
        Assert.True(InstallerHeuristics.IsInstaller(setup));
        Assert.True(InstallerHeuristics.IsInstaller(Identity(@"C:\x\tool.msi")));
        Assert.False(InstallerHeuristics.IsInstaller(Identity(@"C:\Program Files\App\unins000.exe")));
        Assert.False(InstallerHeuristics.IsInstaller(Identity(@"C:\Program Files\App\Uninstall App.exe")));
        Assert.False(InstallerHeuristics.IsInstaller(Identity(@"C:\Program Files\App\app.exe", "App")));
        Assert.Equal("WeChat", InstallerHeuristics.GuessSoftwareName(setup));

        // The preset entry is found from the installer name, from the installed executable's path,
        // and from an installed program's display name and folder; unknown names match nothing.
        Assert.Equal("preset-wechat", InstallerHeuristics.MatchWhitelist(setup, whitelist).Entry?.Id);
        Assert.Equal("preset-wechat", InstallerHeuristics.MatchWhitelist(Identity(@"C:\Program Files\Tencent\Weixin\Weixin.exe"), whitelist).Entry?.Id);
        Assert.Null(InstallerHeuristics.MatchWhitelist(Identity(@"C:\x\random.exe", "Random", "Nobody"), whitelist).Entry);
        Assert.Equal("preset-wechat", InstallerHeuristics.MatchInstalledSoftware("Weixin", null, @"C:\Program Files\Tencent\Weixin", whitelist).Entry?.Id);
        Assert.Null(InstallerHeuristics.MatchInstalledSoftware("Random", "Nobody", null, whitelist).Entry);
        // An unsigned file never qualifies for auto-allow, even when it matches.
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "WeChatSetup.exe");
        File.WriteAllText(file, "x");
        Assert.False(InstallerHeuristics.IsAutoAllowEligible(InstallerHeuristics.MatchWhitelist(FileIdentityReader.Read(file), whitelist), FileIdentityReader.Read(file)));
    }

    [Fact]
    public void RequestViewShowsOnlyTheFileNameForGuardianInstalls()
    {
        var request = new InstallRequest
        {
            FilePath = "/staging/a1.exe", RequiresGuardianInstall = true, SoftwareName = "App",
            CloudExecutionResult = new CloudExecutionResult { State = "Installing", Message = "安装中" },
        };
        // A guardian install shows only the staged file's name, or the original name once one is
        // set; otherwise the full path is kept.
        var view = InstallRequestView.From(request);
        Assert.Equal("a1.exe", view.FilePath);
        Assert.Equal("Installing", view.CloudExecutionState);
        request.OriginalFileName = "原始.exe";
        Assert.Equal("原始.exe", InstallRequestView.From(request).FilePath);
        request.RequiresGuardianInstall = false;
        Assert.Equal("/staging/a1.exe", InstallRequestView.From(request).FilePath);
    }
}

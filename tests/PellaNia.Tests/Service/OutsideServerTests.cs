/*
 * Drives ServiceHost against a StubServer that acts as the outside server: push channels, a
 * VirusTotal-style lookup, cloud approvals, remote commands and update packages. StandInFixture
 * starts the stub once and routes every https request in the process through its proxy. Its
 * GuardianAsync plays the phone side, approving requests and queuing commands. Each test builds
 * its own host from Host, which points the config at the stub and sets the family password. Cloud
 * flows follow one order: a first SyncOnceAsync submits, the guardian call decides, and a second
 * SyncOnceAsync fetches the decision and applies it through OnDecision.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using PellaNia.Core.Models;
using PellaNia.Core.Protocol;
using Microsoft.Extensions.Logging.Abstractions;
using PellaNia.Core.Security;
using PellaNia.Service.Runtime;
using PellaNia.Service.StrictInstall;
using PellaNia.Stubs;

namespace PellaNia.Tests.Service;

/// <summary>
/// Starts the outside-server stand-in on loopback and points this process at it as the README points the
/// service: https through its proxy, its certificate authority trusted through SSL_CERT_FILE, which
/// test.runsettings sets for the test process and where the stand-in writes its authority.
/// </summary>
public sealed class StandInFixture : IDisposable
{
    /// <summary>
    /// Only https goes through the stub's proxy. GetProxy hands back the destination itself for any
    /// other scheme, and IsBypassed reports those as bypassed, so they are sent directly.
    /// </summary>
    private sealed class HttpsOnlyProxy(Uri proxy) : IWebProxy
    {
        /// <summary>
        /// Required by IWebProxy; nothing here sets or reads it.
        /// </summary>
        public ICredentials? Credentials { get; set; }
        public Uri GetProxy(Uri destination) => destination.Scheme == Uri.UriSchemeHttps ? proxy : destination;
        public bool IsBypassed(Uri host) => host.Scheme != Uri.UriSchemeHttps;
    }

    public StandInFixture()
    {
        var data = Directory.CreateTempSubdirectory("stand-in-").FullName;
        // The file name carries version 0.4.0, which CheckUpdateSeesTheStandInPackage expects back
        // as latestVersion.
        Package = Path.Combine(Directory.CreateDirectory(Path.Combine(data, "packages")).FullName, "PellaNia-Setup-0.4.0.exe");
        // The content "new version" is 11 bytes, written as UTF-8 without a byte order mark, and
        // that length is the fileSize check-update must report.
        File.WriteAllText(Package, "new version");
        // Both ports are 0; the tests only ever use the URLs read back from Server after Start.
        Server = new StubServer(new StubOptions
        {
            CloudPort = 0, ProxyPort = 0, DataDirectory = data, PackagesDirectory = Path.GetDirectoryName(Package)!,
            AuthorityFile = Environment.GetEnvironmentVariable("SSL_CERT_FILE"),
        });
        Server.Start();
        // HttpClient.DefaultProxy is process-wide, so it also covers the HttpClient instances
        // ServiceHost creates and any other test in this process that does not set its own proxy.
        HttpClient.DefaultProxy = new HttpsOnlyProxy(new Uri(Server.ProxyUrl));
    }

    public StubServer Server { get; }
    public string Package { get; }

    /// <summary>
    /// Sends the request to the stub's cloud base URL with the family key header and returns the
    /// parsed JSON body. A JSON body is attached only when one is given. Any non-success status
    /// throws through EnsureSuccessStatusCode.
    /// </summary>
    public async Task<JsonElement> GuardianAsync(HttpMethod method, string path, object? body = null)
    {
        using var http = new HttpClient();
        using var request = new HttpRequestMessage(method, Server.CloudBaseUrl + path) { Content = body is null ? null : JsonContent.Create(body) };
        request.Headers.Add("X-Family-Key", Server.Options.FamilyKey);
        using var response = await http.SendAsync(request);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    public void Dispose() => Server.Dispose();
}

/// <summary>
/// IClassFixture shares one StandInFixture, and with it one stub server, across all tests in this
/// class. Pushes, submissions and acks therefore pile up, which is why assertions look entries up
/// by machine name, id or command id instead of counting them.
/// </summary>
public class OutsideServerTests(StandInFixture standIn) : IClassFixture<StandInFixture>
{
    private const string Sid = "S-1-5-21-1111111111-2222222222-3333333333-1001";
    private const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";

    /// <summary>
    /// configure runs after the cloud URL and family key are set, so a test can override either.
    /// WithPassword then sets Password, which later calls send through Ok by default.
    /// </summary>
    private ServiceHost Host(Action<AppConfig>? configure = null) => new ServiceHost(store => store.MutateConfig(config =>
    {
        config.CloudBaseUrl = standIn.Server.CloudBaseUrl;
        config.FamilyKey = standIn.Server.Options.FamilyKey;
        configure?.Invoke(config);
    })).WithPassword();

    [Fact]
    public async Task TestPushReachesServerChanAndPushPlus()
    {
        var options = standIn.Server.Options;
        // Ok sends Password by default, and each host gets its own machine name so its push can be
        // told apart later.
        Host(c => { c.PushChannel = "pushplus"; c.PushPushPlusToken = options.PushPlusToken; c.MachineName = "push-plus-pc"; }).Ok("test-push");
        Host(c => { c.PushChannel = "serverchan"; c.PushServerChanKey = options.ServerChanKey; c.MachineName = "server-chan-pc"; }).Ok("test-push");
        // Call sends no password unless given one, so it is passed here explicitly; with an
        // unknown token the push fails with PushPlus code 903 in the error.
        var refused = Host(c => { c.PushChannel = "pushplus"; c.PushPushPlusToken = "unknown"; }).Call("test-push", password: ServiceHost.Password);
        Assert.Contains("PushPlus 返回代码 903", refused.Error);

        // The stub's record includes pushes from other tests, so each channel is matched by the
        // machine name inside the content.
        var pushes = (await standIn.GuardianAsync(HttpMethod.Get, "/guardian/pushes")).EnumerateArray().ToList();
        Assert.Contains(pushes, p => p.GetProperty("channel").GetString() == "pushplus" && p.GetProperty("content").GetString()!.Contains("push-plus-pc"));
        Assert.Contains(pushes, p => p.GetProperty("channel").GetString() == "serverchan" && p.GetProperty("content").GetString()!.Contains("server-chan-pc"));
    }

    [Fact]
    public async Task VirusTotalAnswersTheKeyTestAndARequestsLookup()
    {
        var key = standIn.Server.Options.VirusTotalKey;
        var host = Host(c => c.VirusTotalApiKey = key);
        Assert.True(host.Call("test-virustotal", new TestVirusTotalPayload(key), ServiceHost.Password).Ok);
        // A 64-character key made of 'f' is not one the stub accepts, so the same call fails.
        Assert.False(host.Call("test-virustotal", new TestVirusTotalPayload(new string('f', 64)), ServiceHost.Password).Ok);

        // Sent with no password; the Eicar constant is written as the content of eicar.exe under
        // the host's downloads folder.
        var id = host.Ok("create-request", new CreateRequestPayload(host.WriteFile("eicar.exe", Eicar), null, null), null).GetProperty("id").GetString()!;
        var request = host.Store.FindRequest(id)!;
        // The lookup finishes after create-request returns, so this polls up to 100 times at 100
        // ms, about 10 seconds, until the report has a VirusTotal part.
        for (var i = 0; i < 100 && request.Report!.VirusTotal is null; i++) await Task.Delay(100);
        // The stub's answer for this content counts 62 malicious, and the report's conclusion is
        // expected to be Reject.
        Assert.Equal(62, request.Report!.VirusTotal!.Malicious);
        Assert.Equal(ConclusionLevel.Reject, request.Report.Conclusion);
    }

    [Fact]
    public async Task CloudAutomaticRequestIsSubmittedDecidedAndApplied()
    {
        var host = Host(c => c.CloudAutomaticApprovalEnabled = true);
        host.Store.StrictProtection = new StrictPolicyView("enforced", Sid);
        // ServiceHost leaves OnDecision unset, so a test that wants cloud decisions applied to
        // requests has to wire it before syncing.
        host.Cloud.OnDecision = host.Approval.ApplyCloudDecision;
        var request = new InstallRequest
        {
            SoftwareName = "记事本", FilePath = "notes.exe", UserSid = Sid, RunOnly = true,
            ApprovalMode = RequestApprovalMode.CloudAutomatic, ApprovalMachineId = host.Store.Config.MachineId,
            CloudApprovalExpiresAtUtc = DateTime.UtcNow.AddHours(2), Sha256 = new string('d', 64), FileSize = 42,
        };
        // Added directly to the store under RequestsLock, at the front of the list, in place of
        // going through an upload.
        lock (host.Store.RequestsLock) host.Store.Requests.Insert(0, request);

        // The first sync submits the request, and LastSyncedAt shows that it went out.
        await host.Cloud.SyncOnceAsync();
        Assert.NotNull(request.LastSyncedAt);
        await standIn.GuardianAsync(HttpMethod.Post, $"/guardian/requests/{request.Id}/approve", new { note = "可以用" });
        // The second sync fetches the guardian's decision, and OnDecision applies it with the
        // guardian's note.
        await host.Cloud.SyncOnceAsync();
        Assert.Equal(RequestStatus.Approved, request.Status);
        Assert.Equal("可以用", request.GuardianNote);
        // PermitExpiresAt is in local time, so the UTC cloud expiry is converted before the check;
        // the permit may not outlast the cloud approval.
        Assert.True(request.PermitExpiresAt <= request.CloudApprovalExpiresAtUtc!.Value.ToLocalTime());
    }

    /// <summary>
    /// Writes strict-deploy-remote.json into the host root. The administrator SID is the user SID
    /// with its last four characters swapped: "-1001" becomes "-1000", so it differs from Sid.
    /// </summary>
    private static void EnableRemoteDeployment(ServiceHost host) => File.WriteAllText(Path.Combine(host.Root, "strict-deploy-remote.json"),
        JsonSerializer.Serialize(new { AdministratorSid = Sid[..^4] + "1000", Generation = Guid.NewGuid().ToString("N"), EnabledAtUtc = DateTime.UtcNow }));

    /// <summary>The elder's upload as LocalApiServer's /strict-request hands it to the dispatcher.</summary>
    private static InstallRequest Upload(ServiceHost host, string name)
    {
        // The upload is made under enforced strict protection for Sid.
        host.Store.StrictProtection = new StrictPolicyView("enforced", Sid);
        var bytes = System.Text.Encoding.UTF8.GetBytes("installer " + name);
        // The stream holds the UTF-8 bytes of "installer " plus the name, and its length is given
        // as the declared size.
        var reply = host.Dispatcher.SubmitStrictRequest(new MemoryStream(bytes), name, Sid, bytes.Length, null, null);
        Assert.True(reply.Ok, reply.Error);
        // Returns the stored request found by the id in the reply, so assertions see the object
        // the store holds.
        return host.Store.FindRequest(reply.Data!.Value.GetProperty("id").GetString()!)!;
    }

    [Fact]
    public async Task CloudAutomaticUploadIsSubmittedApprovedAndQueuedByTheCoordinator()
    {
        var host = Host(c => { c.CloudAutomaticApprovalEnabled = true; c.RequestExpiresHours = 0; });
        // With cloud-automatic approval on but no remote deployment file, the upload is refused
        // with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => Upload(host, "Office.msi"));
        EnableRemoteDeployment(host);
        var request = Upload(host, "Office.msi");
        // An MSI upload under remote deployment gets no local approval code, a background plan,
        // and a review tied to that plan's digest.
        Assert.Null(request.ApprovalCode);
        Assert.Equal(InstallPresentation.Background, request.RemoteInstallPlan!.Presentation);
        Assert.Equal(request.RemoteInstallPlanDigest, request.InstallationReview!.PlanDigest);

        host.Cloud.OnDecision = host.Approval.ApplyCloudDecision;
        await host.Cloud.SyncOnceAsync();
        // The stub's Submissions map shows that the first sync sent the request to the cloud.
        Assert.True(standIn.Server.Cloud.Submissions.ContainsKey(request.Id));
        await standIn.GuardianAsync(HttpMethod.Post, $"/guardian/requests/{request.Id}/approve", new { note = "装吧" });
        await host.Cloud.SyncOnceAsync();
        Assert.True(request.Status == RequestStatus.Approved && request.RemoteDeploymentApproved);

        InstallRequest? queued = null;
        // The queue delegate stores the request it is given and returns true, since the assigned
        // value is not null. The inspect delegate reports an Attempt with every flag false and no
        // values. Reconcile is expected to queue the approved request and record its state as
        // "Queued".
        new CloudAutomaticCoordinator(host.Store, NullLogger.Instance, queue: r => (queued = r) is not null,
            inspect: _ => new ControlledDeployment.Attempt(false, false, false, null, null)).Reconcile();
        Assert.Same(request, queued);
        Assert.Equal("Queued", request.CloudExecutionResult!.State);
    }

    /// <summary>
    /// A remote MSI request as CreateStrictRequest makes it from a signed offline package; off Windows no upload
    /// has a valid signature, so the request is placed as the upload would leave it.
    /// </summary>
    private static InstallRequest RemoteRequest(ServiceHost host, bool direct)
    {
        // Placed straight in the store under strict protection. Only a direct request gets a
        // one-hour code "246810"; otherwise it has no code until the phone approves.
        host.Store.StrictProtection = new StrictPolicyView("enforced", Sid);
        var request = new InstallRequest
        {
            SoftwareName = "打印机驱动", FilePath = Path.Combine(host.Root, "Printer.msi"), UserSid = Sid, RequiresGuardianInstall = true,
            Sha256 = new string('e', 64), FileSize = 42, RemoteDeploymentAuthorizationId = Guid.NewGuid().ToString("N"),
            DirectDeployment = direct, DirectCodeExpiresAt = direct ? DateTime.Now.AddHours(1) : null, ApprovalCode = direct ? "246810" : null,
        };
        lock (host.Store.RequestsLock) host.Store.Requests.Insert(0, request);
        return request;
    }

    [Fact]
    public void DirectDeploymentCodeIsTakenOnlyAfterItsPushAndOnce()
    {
        var host = Host(c => { c.PushChannel = "pushplus"; c.PushPushPlusToken = standIn.Server.Options.PushPlusToken; });
        EnableRemoteDeployment(host);
        // An unsigned MSI would fail the remote install, so its upload stays a legacy request with a local code.
        var unsigned = Upload(host, "Printer.msi");
        Assert.True(!unsigned.RemoteDeployment && unsigned.ApprovalMode == RequestApprovalMode.Legacy && unsigned.ApprovalCode is not null);

        var request = RemoteRequest(host, direct: true);
        // Until DirectCodeDelivered is set the correct code is refused and View is null; setting
        // it plays the part of the push having gone out.
        Assert.Null(host.Approval.ApproveByCode(request.Id, "246810", Sid).View);
        request.DirectCodeDelivered = true;
        Assert.NotNull(host.Approval.ApproveByCode(request.Id, "246810", Sid).View);
        Assert.True(request.RemoteDeploymentApproved);
        // The same code is refused a second time, so a direct code can be used only once.
        Assert.Null(host.Approval.ApproveByCode(request.Id, "246810", Sid).View);
    }

    [Fact]
    public async Task RemoteRequestWithoutDirectPushTakesTheCodeOfThePhoneApproval()
    {
        var host = Host();
        EnableRemoteDeployment(host);
        host.Cloud.OnDecision = host.Approval.ApplyCloudDecision;
        var request = RemoteRequest(host, direct: false);
        await host.Cloud.SyncOnceAsync();
        var decision = await standIn.GuardianAsync(HttpMethod.Post, $"/guardian/requests/{request.Id}/approve", new { note = "可以" });
        await host.Cloud.SyncOnceAsync();
        // The phone approval returns the install code, and after the second sync the request
        // carries that same code.
        var code = decision.GetProperty("installCode").GetString()!;
        Assert.Equal(code, request.ApprovalCode);
        Assert.NotNull(host.Approval.ApproveByCode(request.Id, code, Sid).View);

        // Remote deployment takes MSI only: an EXE is the legacy request.
        var exe = Upload(host, "Tool.exe");
        Assert.True(exe.InstallAsOriginalUser && !exe.RemoteDeployment && exe.ApprovalMode == RequestApprovalMode.Legacy);
    }

    [Fact]
    public async Task RemoteCommandsAreCarriedOutOrRefusedAndAcknowledged()
    {
        var host = Host();
        var machine = host.Store.Config.MachineId;
        // Three commands are queued for this machine, and a single sync below handles all of them.
        var reset = await standIn.GuardianAsync(HttpMethod.Post, "/guardian/commands", new { machineId = machine, action = "reset_guardian_password", password = "from-phone-1" });
        var pause = await standIn.GuardianAsync(HttpMethod.Post, "/guardian/commands", new { machineId = machine, action = "pause_maintenance", minutes = 30 });
        // No upgrade was started, so the phone is not told that it was.
        var upgrade = await standIn.GuardianAsync(HttpMethod.Post, "/guardian/commands", new { machineId = machine, action = "remote_update" });

        await host.Cloud.SyncOnceAsync();
        // The reset command changes the guardian password hash, so the phone's password now
        // verifies.
        Assert.True(PasswordHasher.Verify("from-phone-1", host.Store.Config.GuardianPasswordHash!));
        // Acks are limited to this machine because the stub is shared, then keyed by command id.
        var acks = standIn.Server.Cloud.Acks.Where(a => a.MachineId == machine).ToDictionary(a => a.CommandId);
        Assert.True(acks[reset.GetProperty("commandId").GetString()!].Ok);
        Assert.False(acks[pause.GetProperty("commandId").GetString()!].Ok);
        Assert.False(acks[upgrade.GetProperty("commandId").GetString()!].Ok);
        // Each of the three commands is acknowledged, whether carried out or refused, so none is
        // left pending for this machine.
        Assert.DoesNotContain(standIn.Server.Cloud.PendingCommands, c => c.DeviceId == machine);
    }

    [Fact]
    public void CheckUpdateSeesTheStandInPackage()
    {
        // check-update works with no password, and the stub offers the single 11-byte package the
        // fixture wrote.
        var update = Host().Ok("check-update", password: null);
        Assert.True(update.GetProperty("hasUpdate").GetBoolean());
        Assert.Equal("0.4.0", update.GetProperty("latestVersion").GetString());
        Assert.Equal(new FileInfo(standIn.Package).Length, update.GetProperty("fileSize").GetInt64());
    }
}

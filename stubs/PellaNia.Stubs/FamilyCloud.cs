// Stand-in for the family cloud: every route the service calls, keeping what it is sent, plus the
// guardian routes (/guardian/...) that the real cloud takes from the guardian's phone.
using System.Text.Json;
using PellaNia.Core.Cloud;
using PellaNia.Core.Models;
using PellaNia.Core.Protocol;
using PellaNia.Core.Security;

namespace PellaNia.Stubs;

public sealed class FamilyCloud(StubOptions options, OutsideServices outside)
{
    private readonly object _gate = new();
    private int _commandNumber;

    public sealed record Ack(string CommandId, string MachineId, bool Ok, string Message);
    private sealed record AckBody(string MachineId, bool Ok, string Message);
    private sealed record DecisionBody(string? Note);
    private sealed record CommandBody(string MachineId, string Action, int Minutes, string? Payload, string? Password);

    public Dictionary<string, CloudSubmitRequest> Submissions { get; } = new();
    public List<CloudDecision> Decisions { get; } = new();
    public List<CloudExecutionResult> Results { get; } = new();
    public List<CloudReport> Notifications { get; } = new();
    public List<CloudRemoteCommand> PendingCommands { get; } = new();
    public List<Ack> Acks { get; } = new();
    public List<JsonElement> Telemetry { get; } = new();
    public HashSet<string> Machines { get; } = new();
    public CloudAdminConfigView AdminConfig { get; private set; } = new();

    public StubResponse Handle(StubRequest request)
    {
        var familyKey = request.Header("X-Family-Key") == options.FamilyKey;
        var device = request.Header("X-Device-Token") == options.DeviceToken;
        if (!familyKey && !device) return StubResponse.Json(401, new { ok = false, message = "family key or device token required" });
        if (request.Query.TryGetValue("machineId", out var machine)) lock (_gate) Machines.Add(machine);
        var segments = request.Path.Trim('/').Split('/');
        lock (_gate)
        {
            return (request.Method, segments) switch
            {
                ("GET", ["api", "capabilities"]) => StubResponse.Json(200, new CloudCapabilities(2, true, "stub")),
                ("POST", ["api", "requests"]) => Submit(request.BodyAs<CloudSubmitRequest>()!),
                ("GET", ["api", "requests"]) => StubResponse.Json(200, Decisions.Where(d => d.MachineId == machine).ToList()),
                ("POST", ["api", "results"]) => Keep(Results, request.BodyAs<CloudExecutionResult>()!),
                ("POST", ["api", "notifications"]) => Keep(Notifications, request.BodyAs<CloudReport>()!),
                ("POST", ["api", "telemetry"]) => Keep(Telemetry, request.BodyAs<JsonElement>()),
                ("GET", ["api", "commands"]) => StubResponse.Json(200, PendingCommands.Where(c => c.DeviceId == machine).ToList()),
                ("POST", ["api", "commands", var id, "ack"]) => Acknowledge(id, request.BodyAs<AckBody>()!),
                ("GET", ["api", "device", "account"]) => StubResponse.Json(200, new AccountOverviewView
                {
                    FamilyId = "family-stub", FamilyName = "测试家庭", DeviceCount = Machines.Count, AiTrialRemaining = 10, HubUrl = "",
                }),
                ("GET", ["api", "admin", "config"]) when familyKey => StubResponse.Json(200, AdminConfig),
                ("POST", ["api", "admin", "config"]) when familyKey => SaveAdminConfig(request.BodyAs<SaveCloudAdminConfigPayload>()!),
                ("GET", ["api", "updates", "latest"]) => LatestUpdate(request.Query.GetValueOrDefault("currentVersion") ?? ""),
                ("POST", ["guardian", "requests", var id, "approve"]) when familyKey => Decide(id, "Approved", request.BodyAs<DecisionBody>()?.Note),
                ("POST", ["guardian", "requests", var id, "reject"]) when familyKey => Decide(id, "Rejected", request.BodyAs<DecisionBody>()?.Note),
                ("POST", ["guardian", "commands"]) when familyKey => Queue(request.BodyAs<CommandBody>()!),
                ("GET", ["guardian", "pushes"]) when familyKey => StubResponse.Json(200, outside.Pushes),
                ("GET", ["guardian", "state"]) when familyKey => StubResponse.Json(200, new
                {
                    submissions = Submissions.Values, decisions = Decisions, results = Results, notifications = Notifications,
                    pendingCommands = PendingCommands, acks = Acks, telemetry = Telemetry, machines = Machines,
                }),
                _ => StubResponse.Json(404, new { ok = false, message = "no such route" }),
            };
        }
    }

    /// <summary>Automatic submissions are checked against the cloud-automatic contract; manual ones are kept as sent.</summary>
    private StubResponse Submit(CloudSubmitRequest submission)
    {
        if (!CloudApprovalContract.ValidSubmission(submission, DateTime.UtcNow))
            return StubResponse.Json(400, new CloudSubmitResponse { Ok = false, Message = "submission rejected by the cloud-automatic contract" });
        Submissions[submission.RequestId] = submission;
        Machines.Add(submission.MachineId);
        return StubResponse.Json(200, new CloudSubmitResponse { Ok = true, Message = "received" });
    }

    /// <summary>The guardian's decision echoes the submitted request, as the service matches every field.</summary>
    private StubResponse Decide(string requestId, string status, string? note)
    {
        if (!Submissions.TryGetValue(requestId, out var s)) return StubResponse.Json(404, new { ok = false, message = "unknown request" });
        Decisions.RemoveAll(d => d.RequestId == requestId);
        var decision = new CloudDecision
        {
            RequestId = s.RequestId, MachineId = s.MachineId, Sha256 = s.Sha256, FileSize = s.FileSize,
            RemoteDeployment = s.RemoteDeployment, ApprovalMode = s.ApprovalMode, RequestKind = s.RequestKind,
            TargetUserSid = s.TargetUserSid, AuthorizationGeneration = s.AuthorizationGeneration, FileType = s.FileType,
            InstallationReview = s.InstallationReview, ExpiresAt = s.ExpiresAt,
            Status = status, DecidedAt = DateTime.UtcNow, GuardianNote = note,
            // A phone-approved remote deployment gets the six-digit code that the guardian passes to the elder.
            InstallCode = status == "Approved" && s.RemoteDeployment && s.ApprovalMode == RequestApprovalMode.Legacy
                ? System.Security.Cryptography.RandomNumberGenerator.GetInt32(100_000, 1_000_000).ToString() : null,
        };
        Decisions.Add(decision);
        return StubResponse.Json(200, decision);
    }

    /// <summary>A guardian command; for reset_guardian_password the cloud sends the new password's hash.</summary>
    private StubResponse Queue(CommandBody body)
    {
        var payload = body.Action == "reset_guardian_password" && body.Password is { } password ? PasswordHasher.Hash(password) : body.Payload;
        var command = new CloudRemoteCommand("cmd-" + Interlocked.Increment(ref _commandNumber), body.MachineId, body.Action, body.Minutes, payload);
        PendingCommands.Add(command);
        return StubResponse.Json(200, command);
    }

    private StubResponse Acknowledge(string commandId, AckBody body)
    {
        if (PendingCommands.RemoveAll(c => c.CommandId == commandId && c.DeviceId == body.MachineId) == 0)
            return StubResponse.Json(404, new { ok = false, message = "unknown command" });
        Acks.Add(new Ack(commandId, body.MachineId, body.Ok, body.Message));
        return StubResponse.Json(200, new { ok = true });
    }

    private StubResponse SaveAdminConfig(SaveCloudAdminConfigPayload body)
    {
        AdminConfig = AdminConfig with
        {
            PushChannel = body.PushChannel ?? AdminConfig.PushChannel,
            WeChatAppId = body.WeChatAppId ?? AdminConfig.WeChatAppId,
            WeChatAppSecretSet = AdminConfig.WeChatAppSecretSet || !string.IsNullOrEmpty(body.WeChatAppSecret),
            WeChatTemplateId = body.WeChatTemplateId ?? AdminConfig.WeChatTemplateId,
            WeChatRecipientOpenId = body.WeChatRecipientOpenId ?? AdminConfig.WeChatRecipientOpenId,
            LlmProvider = body.LlmProvider ?? AdminConfig.LlmProvider,
            LlmBaseUrl = body.LlmBaseUrl ?? AdminConfig.LlmBaseUrl,
            LlmModel = body.LlmModel ?? AdminConfig.LlmModel,
            LlmEnableSearch = body.LlmEnableSearch ?? AdminConfig.LlmEnableSearch,
            LlmTimeoutSeconds = body.LlmTimeoutSeconds ?? AdminConfig.LlmTimeoutSeconds,
            LlmApiKeySet = AdminConfig.LlmApiKeySet || !string.IsNullOrEmpty(body.LlmApiKey),
        };
        return StubResponse.Json(200, AdminConfig);
    }

    /// <summary>
    /// The newest package in the packages folder, named PellaNia-Setup-&lt;version&gt;.exe, with its real
    /// size and SHA-256, served through the proxy at https://download.pellania.test/packages/.
    /// </summary>
    private StubResponse LatestUpdate(string currentVersion)
    {
        var newest = OutsideServices.Packages(options.PackagesDirectory).MaxBy(package => package.Version);
        if (newest.Path is null || !Version.TryParse(currentVersion, out var current) || newest.Version <= current)
            return StubResponse.Json(200, new { hasUpdate = false, version = currentVersion });
        using var stream = File.OpenRead(newest.Path);
        return StubResponse.Json(200, new
        {
            hasUpdate = true,
            version = newest.Version.ToString(),
            downloadUrl = $"https://{StubServer.DownloadHost}/packages/{Path.GetFileName(newest.Path)}",
            sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant(),
            fileSize = stream.Length,
            requireAuthenticode = false,
            expectedSignerSubject = "",
            releaseNotes = "测试更新包",
            mandatory = false,
        });
    }

    private static StubResponse Keep<T>(List<T> list, T item)
    {
        list.Add(item);
        return StubResponse.Json(200, new { ok = true });
    }
}

/*
 * Inspects, resumes and drains controlled installation work that lives in three places: JSON
 * request files in the Jobs directory, a claim file for each request id, and a task in the root
 * scheduler folder. InspectAttempt reports the claim, job and scheduling status, and returns early
 * when the launcher's recorded result is already final. ResumeQueued starts the task when a
 * claimed job is still waiting. RunJobs runs once RequireGuardian accepts the identity, and only
 * in a non-interactive session 0 process. It serves token-donor files before and after it consumes
 * each request file. VerifyRemoteAuthorizationAndTask checks that the stored remote authorization
 * matches both the expected generation and the task's account SID.
 */
using PellaNia.Core.Models;
using PellaNia.Service.Runtime;
using PellaNia.Service.StrictPolicy;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;

namespace PellaNia.Service.StrictInstall;

internal sealed partial class ControlledDeployment
{
    /// <summary>The expensive deployment has happened only when exact provenance and a terminal result exist.</summary>
    internal Attempt InspectAttempt(StateStore store, InstallRequest request)
    {
        // Format "N" accepts only 32 hex digits without hyphens, so the id cannot carry path
        // separators before it is joined into the file paths below.
        if (!Guid.TryParseExact(request.Id, "N", out _)) throw new InvalidDataException("申请编号无效。");
        string claim = ClaimPath(request.Id);
        bool claimed = File.Exists(claim);
        bool jobPresent = File.Exists(Path.Combine(Jobs, request.Id + ".json"));
        StrictInstallLauncher.InstallResult? startedResult = StrictInstallLauncher.GetLaunchResult(store, request.Id);
        // A completed, never-started or review-flagged launch result is final, so the scheduler is
        // not queried and scheduled is reported as false.
        if (startedResult is { Completed: true } or { Started: false } or { NeedsReview: true })
            return new Attempt(claimed, jobPresent, false, claimed ? File.GetCreationTimeUtc(claim) : null, startedResult);
        bool scheduled = false;
        if (claimed)
        {
            dynamic folder = Scheduler().GetFolder("\\");
            dynamic task = GetTask(folder);
            if (task != null)
            {
                VerifyTask(task);
                int state = (int)task.State;
                // Only states 2 and 4 count as scheduled; a missing task or any other state leaves
                // scheduled false.
                scheduled = state == 2 || state == 4;
            }
        }
        return new Attempt(claimed, jobPresent, scheduled,
            claimed ? File.GetCreationTimeUtc(claim) : null, startedResult);
    }

    internal void ResumeQueued(InstallRequest request)
    {
        using var _ = Lock();
        string job = Path.Combine(Jobs, request.Id + ".json");
        // Without both the claim and the queued job there is nothing to resume, so the call
        // returns silently instead of throwing.
        if (!File.Exists(ClaimPath(request.Id)) || !File.Exists(job)) return;
        dynamic folder = Scheduler().GetFolder("\\");
        dynamic task = GetTask(folder) ?? throw new InvalidOperationException(
            "预授权任务不存在，请家属重新授权。");
        VerifyTask(task);
        int state = (int)task.State;
        // The task runs only outside states 2 and 4, so a repeated resume does not start a second
        // run.
        if (state != 2 && state != 4) task.Run(null);
    }

    internal void RunJobs(WindowsIdentity identity)
    {
        RequireGuardian(identity);
        if (Environment.UserInteractive || Process.GetCurrentProcess().SessionId != 0)
            throw new UnauthorizedAccessException("后台安装任务须在非交互式会话运行。");
        StrictDirectory.RequireTrusted(Root);
        StrictDirectory.RequireTrusted(Catalog);
        if (!Directory.Exists(Jobs)) return;
        StrictDirectory.RequireTrusted(Jobs);
        Directory.CreateDirectory(InstallState);
        StrictDirectory.RequireTrusted(InstallState);
        ServeTokenDonors(identity.User!.Value);
        // Donor files share the Jobs directory and also match *.json, which is why the prefix
        // check below skips them.
        foreach (string job in Directory.EnumerateFiles(Jobs, "*.json"))
        {
            if (Path.GetFileName(job).StartsWith("donor-",
                StringComparison.OrdinalIgnoreCase)) continue;
            Job request;
            using (Lock())
            {
                if (!File.Exists(job)) continue;
                // Only the deployment task reads this ACL-protected queue; a stale
                // or foreign file is removed rather than treated as a lifecycle.
                StrictDirectory.RequireTrustedFile(job);
                request = JsonSerializer.Deserialize<Job>(File.ReadAllText(job))!;
                // The file is deleted before validation and execution, so a malformed, mismatched
                // or failing job is consumed once and never retried.
                File.Delete(job);
            }
            // A request is dropped if its RequestId is not an "N" GUID, differs from its file
            // name, or its claim file is gone.
            if (request is null || !Guid.TryParseExact(request.RequestId, "N", out _)
                || Path.GetFileNameWithoutExtension(job) != request.RequestId
                || !File.Exists(ClaimPath(request.RequestId))) continue;
            RunJob(request, identity.User.Value);
        }
        // Serving donors a second time picks up any donor files written while the jobs ran.
        ServeTokenDonors(identity.User.Value);
    }

    // Deliberately interactive device/service token donor. It is addressed only
    // through its LocalSystem pipe ACL, never through global process enumeration.
    private void ServeTokenDonors(string workerSid)
    {
        foreach (string job in Directory.EnumerateFiles(Jobs, "donor-*.json"))
        {
            TokenDonor? donor;
            using (Lock())
            {
                if (!File.Exists(job)) continue;
                StrictDirectory.RequireTrustedFile(job);
                donor = JsonSerializer.Deserialize<TokenDonor>(File.ReadAllText(job));
                File.Delete(job);
            }
            // A donor is honored only if it names this worker's SID, has not expired and uses the
            // expected pipe prefix; anything else is discarded, since its file is already deleted.
            if (donor is null || !Guid.TryParseExact(donor.RequestId, "N", out _)
                || !string.Equals(donor.AdministratorSid, workerSid, StringComparison.Ordinal)
                || donor.ExpiresAtUtc <= DateTime.UtcNow
                || !donor.PipeName.StartsWith(DonorPipePrefix, StringComparison.Ordinal)) continue;
            try
            {
                using var pipe = new NamedPipeClientStream(".", donor.PipeName, PipeDirection.InOut);
                // Waits up to 15000 ms for the helper's pipe; the single byte written and the byte
                // read back make up the whole handoff.
                pipe.Connect(15000);
                pipe.WriteByte(1);
                pipe.Flush();
                pipe.ReadByte();
            }
            catch (Exception exception) when (exception is IOException or TimeoutException or UnauthorizedAccessException)
            {
                // A vanished helper just causes the job to wait for its next lease.
                Trace.TraceWarning("Token handoff skipped for {0}: {1}", donor.RequestId, exception.Message);
            }
        }
    }

    internal string VerifyRemoteAuthorizationAndTask(string expectedGeneration)
    {
        StrictDirectory.RequireTrusted(Root);
        using var _ = Lock();
        RemoteAuthorization? authorization = ReadRemoteAuthorization();
        // A missing authorization and a changed generation are treated alike, as a revoked or
        // replaced grant.
        if (authorization is null || !string.Equals(authorization.Generation, expectedGeneration, StringComparison.Ordinal))
            throw new InvalidOperationException("远程受控安装预授权已撤销或代次已变化，请家属重新授权。");
        dynamic folder = Scheduler().GetFolder("\\");
        dynamic task = GetTask(folder)
            ?? throw new InvalidOperationException("预授权的管理员安装任务不可用，请家属重新授权。");
        // VerifyTask returns the task's account SID, which must equal the SID recorded in the
        // authorization.
        string taskSid = VerifyTask(task);
        if (!string.Equals(taskSid, authorization.AdministratorSid, StringComparison.Ordinal))
            throw new InvalidOperationException("远程授权对应的管理员任务身份已变化，请家属重新授权。");
        return taskSid;
    }

}

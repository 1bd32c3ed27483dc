using System.IO;
using System.Security.Cryptography;
using System.Diagnostics;
using PellaNia.Core.Models;
using PellaNia.Core.Protocol;
using System.Collections.Concurrent;

namespace PellaNia.Shell.Services;

/// <summary>Shared state polled from the service.</summary>
public sealed class ShellHub
{
    private readonly PipeClient _pipe;
    private readonly System.Windows.Threading.DispatcherTimer _timer;

    public StatusData? Status { get; private set; }
    public bool ServiceDown { get; private set; }
    public bool CanSubmitStrictRequest
    {
        get
        {
            var policy = Status?.StrictProtection;
            // Strict requests need an enforced policy bound to a user SID, and the service must be
            // reachable.
            if (ServiceDown || policy is not { Mode: "enforced", UserSid: { } owner }) return false;
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            // The SID is compared exactly, so only the user the policy names can submit strict
            // requests.
            return string.Equals(identity.User?.Value, owner, StringComparison.Ordinal);
        }
    }

    public event Action<BlockedEvent>? BlockPopup;
    public event Action<InstallRequestView>? InstallReady;
    public event Action? StatusRefreshed;

    private readonly HashSet<string> _handledEvents = new();
    private readonly ConcurrentDictionary<string, bool> _applicationEntries = new();
    private readonly Dictionary<string, DateTime> _entryAttempts = new();
    private readonly SemaphoreSlim _entryGate = new(1, 1);
    private readonly HashSet<string> _notifiedRequests = new();
    private bool _eventsInitialized;
    /// <summary>
    /// The service's most recent event id, latched the instant the Shell sees it.
    /// </summary>
    private string _lastEventId = "";

    public ShellHub(PipeClient pipe)
    {
        _pipe = pipe;
        _timer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Background)
        { Interval = TimeSpan.FromMilliseconds(800) };
        // The tick does not await the poll, so polls may overlap if a call takes longer than 800
        // ms.
        _timer.Tick += (_, _) => _ = PollAsync();
    }

    public void Start() => _timer.Start();

    public PipeClient Pipe => _pipe;

    public async Task PollAsync()
    {
        var reply = await _pipe.CallAsync("get-status");
        if (reply is null)
        {
            var wasDown = ServiceDown;
            ServiceDown = true;
            // StatusRefreshed fires only on the transition to down, not on every failed poll.
            if (!wasDown) StatusRefreshed?.Invoke();
            return;
        }
        ServiceDown = false;
        var data = PipeClient.DataOf<StatusData>(reply);
        // A reachable service whose reply is not Ok or has no data leaves Status and ServiceDown
        // as they are, without raising StatusRefreshed.
        if (data is null) return;
        var previous = Status;
        Status = data;
        RouteEvents(data);
        StatusRefreshed?.Invoke();
        if (CanSubmitStrictRequest)
        foreach (var request in data.Requests.Where(r =>
            r.ApprovalMode == RequestApprovalMode.CloudAutomatic &&
            r.Status == RequestStatus.Installed &&
            r.GuardianApplicationsAllowed &&
            r.ApprovedApplications.Count > 0))
        {
            if (_applicationEntries.ContainsKey(request.Id)) continue;
            // Only invalid-data outcomes are cached as failures; other failures
            // are retried at most once a minute.
            if (_entryAttempts.TryGetValue(request.Id, out var tried)
                && tried > DateTime.UtcNow.AddMinutes(-1)) continue;
            _entryAttempts[request.Id] = DateTime.UtcNow;
            _ = Task.Run(async () =>
            {
                // The gate serializes Start Menu creation so overlapping polls never build entries
                // at the same time.
                await _entryGate.WaitAsync();
                try
                {
                    ApprovedApplicationLauncher.CreateStartMenuEntries(request);
                    // Success caches true; the invalid-data path caches false, and both stop
                    // further attempts for this request.
                    _applicationEntries.TryAdd(request.Id, true);
                }
                catch (InvalidDataException ex)
                {
                    // The package moved or changed. Do not retry it; the guardian can re-verify the request.
                    _applicationEntries.TryAdd(request.Id, false);
                    System.Diagnostics.Trace.TraceWarning(
                        "Approved entry requires re-verification: {0}", ex.Message);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                    or InvalidOperationException or System.Runtime.InteropServices.COMException)
                {
                    // Leave the cache clear so that a later poll can retry.
                    System.Diagnostics.Trace.TraceWarning(
                        "Unable to create approved application entry: {0}", ex.Message);
                }
                finally { _entryGate.Release(); }
            });
        }

        // Without a previous snapshot no pending-to-approved transition can be seen, so the first
        // poll raises no install prompt.
        if (previous is not null)
        {
            var before = previous.Requests.ToDictionary(r => r.Id);
            foreach (var request in data.Requests)
            {
                if (before.TryGetValue(request.Id, out var old)
                    && old.Status == RequestStatus.Pending
                    && request.Status == RequestStatus.Approved
                    && request.ApprovalMode != RequestApprovalMode.CloudAutomatic
                    && !request.RequiresGuardianInstall
                    && File.Exists(request.FilePath)
                    && _notifiedRequests.Add("ready:" + request.Id))
                    InstallReady?.Invoke(request);
            }
        }
    }

    /// <summary>
    /// Turn previously-unseen events into popups. Events newer than the last-seen id are
    /// processed directly; the first observation only initializes the baseline and shows nothing.
    /// </summary>
    private void RouteEvents(StatusData data)
    {
        if (!_eventsInitialized)
        {
            // First observation: nothing is "new", just establish the baseline.
            _eventsInitialized = true;
            _lastEventId = data.LatestEventId;
            return;
        }
        // An empty latest id or an unchanged one means there is nothing new.
        if (data.LatestEventId == "" || data.LatestEventId == _lastEventId) return;

        // Events are stored newest-first, so collect everything strictly newer than the
        // last-seen id, then replay them oldest-first. Latch the id to the newest observed
        // event up front so a fast burst can't leave us re-walking the same gap.
        var newer = new List<BlockedEvent>();
        foreach (var evt in data.Events)
        {
            // If the last-seen id is no longer in the list, every listed event counts as new.
            if (evt.Id == _lastEventId) break;
            newer.Add(evt);
        }
        _lastEventId = data.LatestEventId;

        foreach (var evt in newer.OrderBy(x => x.Time))
        {
            // AppLocker events only surface while strict requests can be submitted.
            if (evt.Source == "AppLocker" && !CanSubmitStrictRequest) continue;
            // At most one popup per event; silent background events are skipped without being latched.
            if (evt.SilentBackground || !_handledEvents.Add(evt.Id)) continue;

            switch (evt.Action)
            {
                case BlockAction.BlockedByPolicy:
                case BlockAction.AwaitingApproval:
                case BlockAction.KilledByWatchdog:
                    BlockPopup?.Invoke(evt);
                    break;
                case BlockAction.AutoAllowed:
                    var req = data.Requests.FirstOrDefault(r => r.Id == evt.RequestId);
                    if (req is not null && req.ApprovalMode != RequestApprovalMode.CloudAutomatic
                        && !req.RequiresGuardianInstall && File.Exists(req.FilePath)
                        && _notifiedRequests.Add("ready:" + req.Id))
                        InstallReady?.Invoke(req);
                    break;
            }
        }
    }

    public async Task LaunchInstallerAsync(InstallRequestView request, CancellationToken cancellationToken)
    {
        try
        {
            // Re-check immediately before handoff: nothing may substitute or amend the verified bytes.
            if (request.ApprovalMode == RequestApprovalMode.CloudAutomatic)
                throw new InvalidOperationException("云端批准后由守护服务自动处理，无需再次启动安装。");
            if (request.RunOnly)
                throw new InvalidOperationException("请重新打开原软件来运行已获批的组件。");
            if (request.RequiresGuardianInstall)
                throw new InvalidOperationException("严格模式下请等待守护人在控制台完成安装。");
            // The handle shares read access only, so the package cannot be written, renamed or
            // deleted between hashing and the handoff, while ShellExecute can still open it.
            await using (var stream = new FileStream(request.FilePath, FileMode.Open, FileAccess.Read,
                FileShare.Read, bufferSize: 4096, FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                var actual = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
                // The service is asked again after hashing so the approval, expiry, path and hash
                // all match the bytes just read.
                var current = await _pipe.CallAsync("get-request", new RequestIdPayload(request.Id));
                var active = PipeClient.DataOf<InstallRequestView>(current);
                if (active?.Status != RequestStatus.Approved
                    || active.PermitExpiresAt is not { } expiresAt
                    || expiresAt < DateTime.Now
                    || !string.Equals(active.FilePath, request.FilePath, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(active.Sha256, actual, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("文件已变更或放行已失效，请重新申请。");
                // Cancellation is honoured up to the last moment before launch and passes through
                // the catch unwrapped.
                cancellationToken.ThrowIfCancellationRequested();
                Process.Start(new ProcessStartInfo(request.FilePath)
                {
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(request.FilePath) ?? "",
                });
            } // keep the verification handle open until ShellExecute has opened the package
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Every other failure is wrapped with a user-facing prefix and the original kept as
            // the inner exception.
            throw new InvalidOperationException("无法启动安装程序：" + ex.Message, ex);
        }
    }

    public Task RefreshAsync() => PollAsync();
}

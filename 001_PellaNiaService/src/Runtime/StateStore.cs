/*
 * Keeps the service state in memory: config, whitelist, install requests, blocked events and
 * new-software records, each saved to its own JSON file under a root directory. ReloadAll reads
 * every file and falls back to a default for a missing file. The Save, Mutate and Add methods
 * write single stores back. Most members lock a private object, but request saves use
 * RequestsLock, and the strict policy is swapped through volatile reads and writes. Another
 * process's config edits are detected by comparing config.json's last-write time with the one
 * recorded at this object's own load or save.
 */
using PellaNia.Core.Models;
using PellaNia.Core.Presets;
using PellaNia.Core.Protocol;
using PellaNia.Core.Security;
using PellaNia.Core.Store;
using Microsoft.Win32;

namespace PellaNia.Service.Runtime;

public sealed class StateStore
{
    private readonly JsonStore<AppConfig> _configStore;
    private readonly JsonStore<List<WhitelistEntry>> _whitelistStore;
    private readonly JsonStore<List<InstallRequest>> _requestsStore;
    private readonly JsonStore<List<BlockedEvent>> _eventsStore;
    private readonly JsonStore<List<NewSoftwareEvent>> _softwareStore;
    /// <summary>
    /// Events are trimmed to this cap on every AddEvent, but software records only when
    /// SaveSoftware runs.
    /// </summary>
    public const int MaxEvents = 500;
    public const int MaxSoftware = 300;
    internal string RootPath { get; }
    public StrictPolicyView StrictProtection
    {
        // Volatile access lets other threads see the newest policy reference without taking a
        // lock.
        get => Volatile.Read(in _strictProtection);
        internal set => Volatile.Write(ref _strictProtection, value);
    }
    public bool StrictEnforced => StrictProtection.Mode == "enforced";
    private readonly object _lock = new();
    internal object RequestsLock { get; } = new();
    internal object StrictPolicyLock { get; } = new();
    /// <summary>
    /// Starts in "legacy" mode, so StrictEnforced is false until the policy is set.
    /// </summary>
    private StrictPolicyView _strictProtection = new("legacy", null, null, false, false, null);
    // config.json 上次由本对象读入或写出时的修改时间；不同即说明另一个进程改写了它。
    private DateTime _configFileTime;

    public AppConfig Config { get; private set; } = new();
    public List<WhitelistEntry> Whitelist { get; private set; } = new();
    public List<InstallRequest> Requests { get; private set; } = new();
    public List<BlockedEvent> Events { get; private set; } = new();
    public List<NewSoftwareEvent> Software { get; private set; } = new();

    public StateStore() : this(DataPaths.Root)
    {
    }

    public StateStore(string rootOverride)
    {
        RootPath = rootOverride;
        // The stores only record file paths, so the properties hold empty defaults until ReloadAll
        // is called.
        Directory.CreateDirectory(rootOverride);
        _configStore = new JsonStore<AppConfig>(Path.Combine(rootOverride, "config.json"));
        _whitelistStore = new JsonStore<List<WhitelistEntry>>(Path.Combine(rootOverride, "whitelist.json"));
        _requestsStore = new JsonStore<List<InstallRequest>>(Path.Combine(rootOverride, "requests.json"));
        _eventsStore = new JsonStore<List<BlockedEvent>>(Path.Combine(rootOverride, "events.json"));
        _softwareStore = new JsonStore<List<NewSoftwareEvent>>(Path.Combine(rootOverride, "software.json"));
    }

    public static StateStore LoadOnly()
    {
        DataPaths.EnsureRoot();
        StateStore store = new();
        store.ReloadAll();
        return store;
    }

    public void ReloadAll()
    {
        lock (_lock)
        {
            // A missing config is replaced by a new one whose MachineId is derived from the
            // registry's MachineGuid.
            Config = _configStore.Load(CreateDefaultConfig);
            _configFileTime = ConfigFileTime();
            Whitelist = _whitelistStore.Load(() => PresetWhitelist.Build());
            Requests = _requestsStore.Load(() => []);
            Events = _eventsStore.Load(() => []);
            Software = _softwareStore.Load(() => []);
            // Only the 1000 newest requests by CreatedAt stay in memory. The trimmed list is not
            // saved back here.
            Requests = Requests.OrderByDescending(r => r.CreatedAt).Take(1000).ToList();
        }
    }

    private static AppConfig CreateDefaultConfig()
    {
        string? guid = null;
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // A registry read failure leaves guid null, and null is what ComputeStableMachineId
            // then receives.
            guid = key?.GetValue("MachineGuid")?.ToString();
        }
        catch
        {
            // ignore
        }

        return new AppConfig { MachineId = MachineFingerprint.ComputeStableMachineId(guid) };
    }

    public AppConfig MutateConfig(Action<AppConfig> mutate)
    {
        lock (_lock)
        {
            // The delegate mutates the current instance in place. Config is then replaced by a
            // clone stamped with UpdatedAt, and that clone is saved and returned.
            mutate(Config);
            Config = Config.Clone();
            Config.UpdatedAt = DateTime.Now;
            _configStore.Save(Config);
            // The time is recorded after this object's own save, so ReloadConfigIfChanged does not
            // treat that save as an outside change.
            _configFileTime = ConfigFileTime();
            return Config;
        }
    }

    public void SaveConfig()
    {
        lock (_lock)
        {
            _configStore.Save(Config);
            _configFileTime = ConfigFileTime();
        }
    }

    /// <summary>
    /// 另一个进程（--reset-guardian-password、应急恢复）改写了 config.json 时重新读入配置；
    /// 本对象自己的保存不算改动。
    /// </summary>
    public bool ReloadConfigIfChanged()
    {
        lock (_lock)
        {
            var time = ConfigFileTime();
            // Any difference in the write time, earlier or later, triggers a reload.
            if (time == _configFileTime) return false;
            Config = _configStore.Load(CreateDefaultConfig);
            _configFileTime = time;
            return true;
        }
    }

    private DateTime ConfigFileTime() => File.GetLastWriteTimeUtc(_configStore.Path);

    public void SaveWhitelist()
    {
        lock (_lock)
        {
            _whitelistStore.Save(Whitelist);
        }
    }

    public void SaveRequests()
    {
        // Uses RequestsLock instead of _lock, so saving requests does not contend with config or
        // event writes.
        lock (RequestsLock)
        {
            _requestsStore.Save(Requests);
        }
    }

    public void AddEvent(BlockedEvent e)
    {
        lock (_lock)
        {
            // Newest entries go first. When the 501st event is added, the entry at index 500 (the
            // oldest) is removed.
            Events.Insert(0, e);
            if (Events.Count > MaxEvents)
            {
                Events.RemoveRange(MaxEvents, Events.Count - MaxEvents);
            }

            _eventsStore.Save(Events);
        }
    }

    internal BlockedEvent? FindBlockEvent(string id)
    {
        lock (_lock)
        {
            return Events.Find(e => e.Id == id);
        }
    }

    public void SaveSoftware()
    {
        lock (_lock)
        {
            if (Software.Count > MaxSoftware)
            {
                // Keeps the first 300 entries, the front of the list, and drops the rest.
                Software = Software.Take(MaxSoftware).ToList();
            }

            _softwareStore.Save(Software);
        }
    }

    public InstallRequest? FindActivePermitByHash(string sha256)
    {
        // Takes no lock. Guardian-install requests are skipped, and the hex hash is compared
        // case-insensitively, so upper- and lowercase digests match.
        return Requests.FirstOrDefault(r =>
            !r.RequiresGuardianInstall && r.IsPermitActive &&
            string.Equals(r.Sha256, sha256, StringComparison.OrdinalIgnoreCase));
    }

    public InstallRequest? FindPendingByHash(string sha256)
    {
        // Matches only pending requests that are neither guardian installs nor run-only, comparing
        // hashes case-insensitively.
        return Requests.FirstOrDefault(r =>
            !r.RequiresGuardianInstall && !r.RunOnly && r.Status == RequestStatus.Pending &&
            string.Equals(r.Sha256, sha256, StringComparison.OrdinalIgnoreCase));
    }

    public InstallRequest? FindRequest(string id)
    {
        return Requests.FirstOrDefault(r => r.Id == id);
    }

    /// <summary>
    /// Compares each event's date with the local current date, so only events dated today are
    /// counted.
    /// </summary>
    public int BlockedToday() { lock (_lock) return Events.Count(e => e.Time.Date == DateTime.Today); }

    /// <summary>The newest events, copied under the lock that AddEvent writes under.</summary>
    public List<BlockedEvent> RecentEvents(int count) { lock (_lock) return Events.Take(count).ToList(); }

    public bool IsWhitelistedProcessName(string processName)
    {
        // Takes no lock, and matches process names case-insensitively against every entry's name
        // list.
        return Whitelist.Any(w => w.ProcessNames.Contains(processName, StringComparer.OrdinalIgnoreCase));
    }
}

using FileHub.Oblatec;
using FileHub.Orchestration;
using FileHub.Spooling;
using Microsoft.Extensions.Logging;

namespace FileHub.Hub;

/// <summary>
/// The hub behind the API: the registered environments and their file agents (hub.json and the secret store),
/// one <see cref="EnvironmentHost"/> per environment, and the status the tray and the CLI read.
/// </summary>
/// <remarks>
/// Every change replaces the environment's host, so its runtime starts again from the saved records. Hosts
/// connect in the background: the web host comes up while an inbox is down, and a host not connected is tried
/// again every <see cref="ReconnectInterval"/>.
/// </remarks>
public sealed class HubRuntime : IHostedService
{
    /// <summary>How often an environment whose inbox could not be reached is tried again.</summary>
    public static readonly TimeSpan ReconnectInterval = TimeSpan.FromMinutes(1);

    private readonly FileHubOptions _options;
    private readonly TimeProvider _clock;
    private readonly ISecretStore _secrets;
    private readonly HubStateStore _store;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<HubRuntime> _logger;
    /// <summary>Serialises every change to the state and the hosts.</summary>
    private readonly SemaphoreSlim _mutex = new(1, 1);
    /// <summary>
    /// Cancelled only by StopAsync. It ends the reconnect loop and every background connect started
    /// by SaveAndReplaceAsync.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();
    private HubState _state = new();
    /// <summary>
    /// Keys are compared case-insensitively, as SlugMatches does, so a slug typed in any case finds
    /// its host.
    /// </summary>
    private readonly Dictionary<string, EnvironmentHost> _hosts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A completed task, so StopAsync can await it even when StartAsync never ran.
    /// </summary>
    private Task _reconnectLoop = Task.CompletedTask;

    public HubRuntime(FileHubOptions options, TimeProvider clock, ISecretStore secrets, HubStateStore store, ILoggerFactory loggerFactory)
    {
        _options = options;
        _clock = clock;
        _secrets = secrets;
        _store = store;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<HubRuntime>();
        Paths = new DropRootPaths(options);
    }

    public string HubName { get; } = HubIdentity.Resolve();

    public DropRootPaths Paths { get; }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Hosts are only created here, not connected. The reconnect loop's first pass connects
        // them, so start-up never waits on an inbox.
        await _mutex.WaitAsync(cancellationToken);
        try
        {
            _state = _store.Load();
            foreach (EnvironmentRecord record in _state.Environments)
                SwapHost(record.Slug, await EnvironmentHost.CreateAsync(record, _options.DataDir, _clock, _loggerFactory, cancellationToken));
        }
        finally
        {
            _mutex.Release();
        }
        // The loop is started after the mutex is released. It connects every unconnected host at
        // once, then again every ReconnectInterval. The loop watches _stopping itself, so Task.Run
        // gets no token.
        _reconnectLoop = Task.Run(() => ReconnectLoopAsync(_stopping.Token), CancellationToken.None);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Cancel first and await the loop before disposing, so the loop is not connecting a host
        // that is being disposed.
        await _stopping.CancelAsync();
        await _reconnectLoop;
        // This wait takes no token, so the hosts are disposed even when the caller's token is
        // already cancelled.
        await _mutex.WaitAsync(CancellationToken.None);
        try
        {
            foreach (EnvironmentHost host in _hosts.Values)
                await host.DisposeAsync();
            _hosts.Clear();
        }
        finally
        {
            _mutex.Release();
        }
    }

    /// <summary>The hosts in the order the environments were registered.</summary>
    public IReadOnlyList<EnvironmentHost> GetEnvironments()
    {
        // _state is read without the mutex. Changes here replace it whole, so this reads one
        // consistent list. OfType drops an environment whose host is between removal and creation.
        lock (_hosts)
            return _state.Environments.Select(e => _hosts.GetValueOrDefault(e.Slug)).OfType<EnvironmentHost>().ToList();
    }

    /// <summary>The status document of <c>GET /api/status</c>, as the tray and the CLI read it.</summary>
    public object GetStatusDocument() => new
    {
        hub = HubName,
        environments = GetEnvironments().Select(host =>
        {
            // Without a live runtime there are no statuses, and each agent's counts come from the
            // spool instead.
            IReadOnlyList<FileAgentStatus> statuses = host.Connected && host.Runtime is { } runtime ? runtime.GetStatuses() : [];
            IReadOnlyList<SpoolEntry> pending = host.Spool.GetPending();
            IReadOnlyList<SpoolEntry> failed = host.Spool.GetFailed();
            return new
            {
                name = host.Record.Name,
                slug = host.Record.Slug,
                connected = host.Connected,
                agents = host.Record.FileAgents.Select(agent =>
                {
                    // The same device id GetAgentDetailAsync filters by, built from the hub name
                    // and the agent name.
                    string deviceId = EnvironmentHost.DeviceIdFor(HubName, agent.Name);
                    FileAgentStatus? status = statuses.FirstOrDefault(s => s.DeviceId == deviceId);
                    return new
                    {
                        name = agent.Name,
                        state = status?.State.ToString() ?? "NotConnected",
                        pendingCount = status?.PendingCount ?? pending.Count(p => p.Item.FileAgentId == deviceId),
                        failedCount = status?.FailedCount ?? failed.Count(f => f.Item.FileAgentId == deviceId),
                        folder = Paths.ToDisplay(agent.Folder),
                    };
                }),
            };
        }),
    };

    public Task AddEnvironmentAsync(string name, string url, string apiKey, CancellationToken cancellationToken) =>
        ChangeAsync(async () =>
        {
            // The key is stored before the state is saved, so the new host finds it when it
            // connects.
            EnvironmentRecord record = EnvironmentRegistration.CreateRecord(_state, name, url, apiKey, _clock.GetUtcNow());
            _secrets.Set(record.Slug, apiKey);
            await SaveAndReplaceAsync(_state with { Environments = [.. _state.Environments, record] }, record, cancellationToken);
        });

    public Task ReplaceKeyAsync(string slug, string apiKey, CancellationToken cancellationToken) =>
        ChangeAsync(async () =>
        {
            EnvironmentRecord record = FindEnvironment(slug);
            // Validated before storing, so a rejected key leaves the old one in the store.
            EnvironmentRegistration.ValidateApiKey(apiKey);
            _secrets.Set(record.Slug, apiKey);
            // Replacing the host makes it reconnect with the new key.
            await SaveAndReplaceAsync(record with { KeySetUtc = _clock.GetUtcNow() }, cancellationToken);
        });

    public Task UpdateEnvironmentUrlAsync(string slug, string url, CancellationToken cancellationToken) =>
        ChangeAsync(async () =>
        {
            EnvironmentRecord record = FindEnvironment(slug);
            await SaveAndReplaceAsync(record with { Url = EnvironmentRegistration.ValidateUrl(url) }, cancellationToken);
        });

    public Task RemoveEnvironmentAsync(string slug, CancellationToken cancellationToken) =>
        ChangeAsync(async () =>
        {
            EnvironmentRecord record = FindEnvironment(slug);
            // Saved first. If saving throws, the host and the key are left untouched.
            HubState state = _state with { Environments = _state.Environments.Where(e => e != record).ToList() };
            _store.Save(state);
            _state = state;
            // Detached under the lock, so GetEnvironments and HostFor stop returning the host
            // before it is disposed.
            EnvironmentHost? host = SwapHost(record.Slug, null);
            if (host is not null) await host.DisposeAsync();
            // The key goes last, after the host that reads it is disposed.
            _secrets.Remove(record.Slug);
        });

    public Task AddFileAgentAsync(string slug, string name, string folder, FileAgentConfig? config, CancellationToken cancellationToken) =>
        ChangeAsync(async () =>
        {
            EnvironmentRecord record = FindEnvironment(slug);
            // The trimmed name is what is stored, and NameMatches trims the name it looks up.
            name = name.Trim();
            if (name.Length == 0) throw new HubValidationException("Enter a name for the file agent.");
            // Names that give the same device id would be one device in the inbox.
            if (record.FileAgents.Any(a => string.Equals(
                    EnvironmentHost.DeviceSerialFor(a.Name), EnvironmentHost.DeviceSerialFor(name), StringComparison.OrdinalIgnoreCase)))
                throw new HubValidationException($"A file agent named '{name}' already exists in {record.Name}.");
            // ToAbsoluteFolder may throw. That happens before anything is saved, so a bad folder
            // changes nothing.
            FileAgentRecord agent = new() { Name = name, Folder = ToAbsoluteFolder(folder), Config = config };
            await SaveAndReplaceAsync(record with { FileAgents = [.. record.FileAgents, agent] }, cancellationToken);
        });

    public Task UpdateFileAgentFolderAsync(string slug, string name, string folder, CancellationToken cancellationToken) =>
        ChangeAsync(async () =>
        {
            EnvironmentRecord record = FindEnvironment(slug);
            FileAgentRecord agent = FindAgent(record, name);
            FileAgentRecord moved = agent with { Folder = ToAbsoluteFolder(folder) };
            await SaveAndReplaceAsync(
                record with { FileAgents = record.FileAgents.Select(a => a == agent ? moved : a).ToList() }, cancellationToken);
        });

    public Task RemoveFileAgentAsync(string slug, string name, CancellationToken cancellationToken) =>
        ChangeAsync(async () =>
        {
            EnvironmentRecord record = FindEnvironment(slug);
            FileAgentRecord agent = FindAgent(record, name);
            await SaveAndReplaceAsync(
                record with { FileAgents = record.FileAgents.Where(a => a != agent).ToList() }, cancellationToken);
        });

    /// <summary>Re-reads the device records of every connected environment and connects the others at once.</summary>
    public async Task RefreshAsync(CancellationToken cancellationToken)
    {
        // This runs outside the mutex, over a snapshot of the hosts.
        foreach (EnvironmentHost host in GetEnvironments())
        {
            try
            {
                // A connected host re-reads its device records. Any other host is connected now
                // instead of waiting for the loop. The private ConnectAsync logs its own failures,
                // so only refresh errors reach the catch below. Other exception types propagate.
                if (host.Runtime is { } runtime)
                    await runtime.RefreshConfigAsync(cancellationToken);
                else
                    await ConnectAsync(host, cancellationToken);
            }
            catch (Exception ex) when (ex is InboxUnavailableException or InboxRejectedException)
            {
                _logger.LogWarning("Environment {Slug}: refresh failed: {Error}", host.Record.Slug, ex.Message);
            }
        }
    }

    /// <summary>The agent's queue, failures and upload log; null when the environment or the agent is unknown.</summary>
    public async Task<AgentDetail?> GetAgentDetailAsync(string slug, string name, CancellationToken cancellationToken)
    {
        EnvironmentHost? host = HostFor(slug);
        // An unknown slug leaves host null, and so agent null too.
        FileAgentRecord? agent = host?.Record.FileAgents.FirstOrDefault(a => NameMatches(a, name));
        if (host is null || agent is null) return null;

        string deviceId = EnvironmentHost.DeviceIdFor(HubName, agent.Name);
        // The whole journal is read, then filtered to this agent's device id.
        IReadOnlyList<JournalEntry> journal = await host.Spool.Journal.ReadAllAsync(cancellationToken);
        return new AgentDetail(
            host.Record,
            agent,
            host.Spool.GetPending().Where(e => e.Item.FileAgentId == deviceId)
                .Select(e => new PendingUpload(e.Id, e.Item.RelativePath, e.Item.Attempts, host.Backoff.NextAttemptUtc(e.Item)))
                .ToList(),
            host.Spool.GetFailed().Where(e => e.Item.FileAgentId == deviceId)
                .Select(e => new FailedUpload(e.Id, e.Item.RelativePath, e.Item.LastError))
                .ToList(),
            journal.Where(j => j.FileAgent == deviceId)
                .Select(j => new UploadLogEntry(j.When, j.RelativePath, j.Outcome == JournalOutcome.Uploaded))
                .ToList());
    }

    /// <summary>Puts a failed item back in the queue; the operator's retry.</summary>
    public Task RetryFailedAsync(string slug, string id, CancellationToken cancellationToken) =>
        RetryAsync(slug, spool => spool.RetryAsync(id, cancellationToken));

    /// <summary>Makes a pending item due at once, ending its backoff wait.</summary>
    public Task RetryPendingNowAsync(string slug, string id, CancellationToken cancellationToken) =>
        RetryAsync(slug, spool => spool.RetryNowAsync(id, cancellationToken));

    private async Task RetryAsync(string slug, Func<Spool, Task> retry)
    {
        EnvironmentHost host = HostFor(slug)
            ?? throw new HubValidationException($"Unknown environment '{slug}'.");
        try
        {
            await retry(host.Spool);
        }
        catch (InvalidOperationException ex)
        {
            // The spool refuses an unknown item, one in the other state, or one whose payload is gone.
            throw new HubValidationException(ex.Message);
        }
        // With no runtime the environment is not connected. The item then waits until a runtime
        // picks it up.
        host.Runtime?.TriggerUpload();
    }

    private async Task ChangeAsync(Func<Task> change)
    {
        // No token: once requested, a change waits its turn rather than being cancelled.
        await _mutex.WaitAsync();
        try
        {
            await change();
        }
        finally
        {
            _mutex.Release();
        }
    }

    /// <summary>Saves the state with <paramref name="record"/> in place of its old self and replaces its host.</summary>
    private Task SaveAndReplaceAsync(EnvironmentRecord record, CancellationToken cancellationToken) =>
        SaveAndReplaceAsync(
            _state with { Environments = _state.Environments.Select(e => SlugMatches(e, record.Slug) ? record : e).ToList() },
            record,
            cancellationToken);

    private async Task SaveAndReplaceAsync(HubState state, EnvironmentRecord record, CancellationToken cancellationToken)
    {
        // Saved before anything else. If saving throws, _state and the hosts stay as they were.
        _store.Save(state);
        _state = state;
        // The old host is disposed before the new one opens the same spool folder.
        EnvironmentHost? old = SwapHost(record.Slug, null);
        if (old is not null) await old.DisposeAsync();
        EnvironmentHost host = await EnvironmentHost.CreateAsync(record, _options.DataDir, _clock, _loggerFactory, cancellationToken);
        SwapHost(record.Slug, host);
        // Connects in the background under the hub's stopping token, not the request's, so the
        // call returns before the inbox answers. A failed connect is logged, and the loop tries
        // again.
        _ = Task.Run(() => ConnectAsync(host, _stopping.Token), CancellationToken.None);
    }

    /// <summary>The slug's host, by the same case-insensitive key the hosts are held under.</summary>
    private EnvironmentHost? HostFor(string slug)
    {
        lock (_hosts) return _hosts.GetValueOrDefault(slug);
    }

    private EnvironmentHost? SwapHost(string slug, EnvironmentHost? host)
    {
        lock (_hosts)
        {
            // Removal and insertion happen under one lock, so a reader never sees two hosts for
            // one slug.
            _hosts.Remove(slug, out EnvironmentHost? old);
            if (host is not null) _hosts[slug] = host;
            return old;
        }
    }

    private async Task ConnectAsync(EnvironmentHost host, CancellationToken cancellationToken)
    {
        try
        {
            if (await host.ConnectAsync(HubName, _secrets, Paths, _clock, _loggerFactory, cancellationToken))
                _logger.LogInformation("Environment {Slug} connected to {Url}", host.Record.Slug, host.Record.Url);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
            // The host was replaced or the hub is stopping.
        }
        catch (Exception ex)
        {
            // The host stays not connected, so the reconnect loop tries it again.
            _logger.LogWarning(ex, "Environment {Slug}: connecting failed", host.Record.Slug);
        }
    }

    private async Task ReconnectLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // Connects run in parallel. ConnectAsync catches every exception, so WhenAll never
            // throws and the loop never dies from a connect failure.
            await Task.WhenAll(GetEnvironments().Where(h => !h.Connected).Select(h => ConnectAsync(h, cancellationToken)));
            try
            {
                // Delayed through _clock, so a test's TimeProvider controls the interval.
                await Task.Delay(ReconnectInterval, _clock, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private string ToAbsoluteFolder(string folder)
    {
        string absolute = Paths.ToAbsolute(folder);
        if (absolute.Length == 0) throw new HubValidationException("Choose a folder.");
        try
        {
            // A new subfolder chosen in the picker is only a path until the agent is saved with it.
            Directory.CreateDirectory(absolute);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // IO and permission errors surface as HubValidationException, like the other input
            // errors.
            throw new HubValidationException($"Cannot create the folder: {ex.Message}");
        }
        return absolute;
    }

    private EnvironmentRecord FindEnvironment(string slug) =>
        _state.Environments.FirstOrDefault(e => SlugMatches(e, slug))
        ?? throw new HubValidationException($"Unknown environment '{slug}'.");

    private static FileAgentRecord FindAgent(EnvironmentRecord record, string name) =>
        record.FileAgents.FirstOrDefault(a => NameMatches(a, name))
        ?? throw new HubValidationException($"Unknown file agent '{name}' in {record.Name}.");

    private static bool SlugMatches(EnvironmentRecord record, string slug) =>
        string.Equals(record.Slug, slug, StringComparison.OrdinalIgnoreCase);

    private static bool NameMatches(FileAgentRecord agent, string name) =>
        string.Equals(agent.Name, name.Trim(), StringComparison.OrdinalIgnoreCase);
}

/// <summary>What <c>GET /api/agents/{slug}/{name}</c> shows of one file agent.</summary>
public sealed record AgentDetail(
    EnvironmentRecord Environment,
    FileAgentRecord Agent,
    IReadOnlyList<PendingUpload> Pending,
    IReadOnlyList<FailedUpload> Failed,
    IReadOnlyList<UploadLogEntry> Log);

/// <summary>
/// NextAttemptUtc is when the host's backoff policy makes the item due again.
/// </summary>
public sealed record PendingUpload(string Id, string File, int Attempts, DateTimeOffset NextAttemptUtc);

public sealed record FailedUpload(string Id, string File, string? LastError);

/// <summary>One journal line of the agent: an upload, or a move to failed/.</summary>
public sealed record UploadLogEntry(DateTimeOffset When, string File, bool Uploaded);

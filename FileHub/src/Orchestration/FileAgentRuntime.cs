using FileHub.Oblatec;
using FileHub.Spooling;
using FileHub.Watching;
using Microsoft.Extensions.Logging;

namespace FileHub.Orchestration;

/// <summary>
/// Hosts one <see cref="FolderWatcher"/> per File Agent and wires read events into the
/// outbox spool. Watchers and their includes rebuild from configuration; queued uploads
/// are unaffected.
/// </summary>
/// <remarks>
/// Configuration changes are noticed through three independent channels, any one of
/// which is sufficient on its own:
/// <list type="number">
/// <item><b>Uploader piggyback</b> - the uploader reports the observed
/// <c>configVersion</c>, so a change triggers a config sync without any separate poll;</item>
/// <item><b>Debug poll</b> - while any agent has debug on, the runtime polls its record
/// on a fixed interval to catch changes mid-file;</item>
/// <item><b>Manual refresh</b> - the operator action through <see cref="RefreshConfigAsync"/>.</item>
/// </list>
/// A sync that finds the config unchanged refreshes the cached record without touching
/// the watcher, so enabling debug never disrupts watching.
/// </remarks>
public sealed class FileAgentRuntime : IAsyncDisposable
{
    private readonly IInboxClient _client;
    private readonly Spool _spool;
    private readonly FileAgentRuntimeOptions _options;
    private readonly TimeProvider _clock;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<FileAgentRuntime> _logger;
    private readonly Dictionary<string, AgentPipeline> _agents = new();
    private readonly SpoolUploader _uploader;
    private readonly RetentionWorker _retention;
    private readonly SemaphoreSlim _syncMutex = new(1, 1);
    private readonly SemaphoreSlim _retentionMutex = new(1, 1);
    private readonly List<Task> _loops = [];
    private int? _observedConfigVersion;
    private CancellationTokenSource? _stopping;

    public FileAgentRuntime(
        IInboxClient client,
        Spool spool,
        FileAgentRuntimeOptions options,
        TimeProvider clock,
        ILoggerFactory loggerFactory)
    {
        _client = client;
        _spool = spool;
        _options = options;
        _clock = clock;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<FileAgentRuntime>();
        _retention = new(clock, loggerFactory.CreateLogger<RetentionWorker>());
        _uploader = new(spool, client, options.Backoff, clock, loggerFactory.CreateLogger<SpoolUploader>())
        {
            UploadedAsync = ApplyRetentionAsync,
            ConfigVersionObservedAsync = HandleConfigVersionAsync
        };
    }

    /// <summary>True while any registered agent has debug polling on.</summary>
    public bool DebugPollingActive
    {
        get
        {
            lock (_agents)
            {
                return _agents.Values.Any(a => a.Device.Debug);
            }
        }
    }

    /// <summary>Registers every configured File Agent and loads its effective config.</summary>
    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        await _client.RegisterHubAsync(cancellationToken).ConfigureAwait(false);

        foreach (FileAgentSeed seed in _options.Agents)
        {
            await _client.UpsertFileAgentAsync(
                seed.DeviceId, seed.DeviceSerial, seed.Port, "Active", seed.InitialConfig,
                cancellationToken).ConfigureAwait(false);
            // The effective record is read back after the upsert rather than built from the seed,
            // so the watcher uses whatever config the server resolved.
            DeviceDto device = await _client.GetFileAgentAsync(seed.DeviceId, cancellationToken)
                .ConfigureAwait(false);

            AgentPipeline pipeline = new() { Seed = seed, Device = device };
            // The pipeline is registered before its watcher is built, so status and config queries
            // can see the agent even if building fails.
            lock (_agents)
            {
                _agents[seed.DeviceId] = pipeline;
            }
            RebuildWatcher(pipeline);
        }
    }

    /// <summary>Starts watching, reading, uploading, retention and the debug poll loop.</summary>
    public void Start(CancellationToken cancellationToken)
    {
        // Start may run only once. Because _stopping is never reset, a disposed runtime cannot be
        // started again either.
        if (_stopping is not null)
        {
            throw new InvalidOperationException("The runtime is already started.");
        }
        _stopping = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        CancellationToken token = _stopping.Token;

        // The uploader is woken once at start, so items left pending from a previous run are
        // processed without waiting for the first wake interval.
        _uploader.Trigger();
        // CancellationToken.None for Task.Run keeps the loop from being skipped before it runs.
        // Cancellation is handled inside by the loop token.
        _loops.Add(Task.Run(() => _uploader.RunAsync(_options.UploaderWakeInterval, token), CancellationToken.None));
        List<AgentPipeline> startPipelines;
        lock (_agents)
        {
            startPipelines = _agents.Values.ToList();
        }
        foreach (AgentPipeline pipeline in startPipelines)
        {
            // Start tries each watcher once. Failures are left to the retry loop instead of
            // failing Start.
            TryStartWatcher(pipeline, token);
        }
        _loops.Add(Task.Run(() => WatcherRetryLoopAsync(token), CancellationToken.None));
        _loops.Add(Task.Run(() => RetentionLoopAsync(token), CancellationToken.None));
        _loops.Add(Task.Run(() => DebugPollLoopAsync(token), CancellationToken.None));
    }

    /// <summary>Re-reads every agent's effective configuration and reconfigures changed watchers.</summary>
    public Task RefreshConfigAsync(CancellationToken cancellationToken)
        => SyncConfigAsync("manual refresh", cancellationToken);

    /// <summary>Wakes the uploader for a prompt upload instead of waiting for its next tick.</summary>
    public void TriggerUpload() => _uploader.Trigger();

    /// <summary>The operator "Pending Uploads" snapshot for every agent.</summary>
    public IReadOnlyList<FileAgentStatus> GetStatuses()
    {
        // Pending and failed lists are read once, outside the agents lock. Counts are therefore a
        // snapshot that may lag spool changes made during the call.
        IReadOnlyList<SpoolEntry> pending = _spool.GetPending();
        IReadOnlyList<SpoolEntry> failed = _spool.GetFailed();
        lock (_agents)
        {
            return _agents.Values.Select(a =>
            {
                // Before Start, a folder that exists reports as Watching without a running watcher.
                // After Start, the watcher must be running too. An unhealthy spool marks every
                // agent Blocked. Any failed item for the agent turns an otherwise available
                // agent into Degraded.
                FileAgentState state = Directory.Exists(a.Seed.FolderPath)
                                       && (_stopping is null || a.WatcherRunning)
                                       && _spool.Health == SpoolHealth.Ok
                    ? (failed.Any(f => f.Item.FileAgentId == a.Seed.DeviceId) ? FileAgentState.Degraded
                        : FileAgentState.Watching)
                    : FileAgentState.Blocked;
                return new FileAgentStatus
                {
                    DeviceId = a.Seed.DeviceId,
                    Folder = a.Seed.FolderPath,
                    State = state,
                    PendingCount = pending.Count(p => p.Item.FileAgentId == a.Seed.DeviceId),
                    FailedCount = failed.Count(f => f.Item.FileAgentId == a.Seed.DeviceId),
                    Debug = a.Device.Debug,
                    ConfigVersion = a.Device.Version
                };
            }).ToList();
        }
    }

    /// <summary>The effective configuration the watcher for <paramref name="deviceId"/> runs with.</summary>
    public FileAgentConfig GetConfig(string deviceId)
    {
        lock (_agents)
        {
            // An unknown deviceId throws KeyNotFoundException from the dictionary. A record
            // without config yields default settings.
            return _agents[deviceId].Device.Config ?? new FileAgentConfig();
        }
    }

    // ---- observable steps, called by the host loops ----

    internal Task<int> ProcessUploadsOnceAsync(CancellationToken cancellationToken)
        => _uploader.ProcessPendingOnceAsync(cancellationToken);

    internal async Task ScanAllOnceAsync(CancellationToken cancellationToken)
    {
        List<FolderWatcher> watchers;
        lock (_agents)
        {
            // Pipelines without a watcher are skipped.
            watchers = _agents.Values.Select(a => a.Watcher).OfType<FolderWatcher>().ToList();
        }
        foreach (FolderWatcher watcher in watchers)
        {
            await watcher.ScanOnceAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    internal async Task RetryBlockedWatchersOnceAsync(CancellationToken cancellationToken)
    {
        // The retry takes the same mutex as the config sync. A watcher being replaced by a sync is
        // never started concurrently by the retry.
        await _syncMutex.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            CancellationTokenSource? stopping = _stopping;
            // Retries are skipped before Start and once stopping has begun, so shutdown does not
            // start new watchers.
            if (stopping is null || stopping.IsCancellationRequested)
            {
                return;
            }
            List<AgentPipeline> blocked;
            lock (_agents)
            {
                // Before the first Start every pipeline counts as blocked, but the check above
                // returns first.
                blocked = _agents.Values.Where(a => !a.WatcherRunning).ToList();
            }
            foreach (AgentPipeline pipeline in blocked)
            {
                if (TryStartWatcher(pipeline, stopping.Token))
                {
                    _logger.LogInformation(
                        "FileAgent {DeviceId}: folder {Folder} is available again; watching",
                        pipeline.Seed.DeviceId, pipeline.Seed.FolderPath);
                }
            }
        }
        finally
        {
            _syncMutex.Release();
        }
    }

    internal async Task DebugTickAsync(CancellationToken cancellationToken)
    {
        // The check runs on every tick. Turning debug off on all agents stops polling without
        // stopping the loop, and turning it on again resumes it.
        if (!DebugPollingActive)
        {
            return;
        }
        await SyncConfigAsync("debug poll", cancellationToken).ConfigureAwait(false);
    }

    internal async Task SweepRetentionOnceAsync(CancellationToken cancellationToken)
    {
        // Retries first: every item still pending retention is re-run, so a crash between
        // "uploaded" and the retention action re-runs the (idempotent) action.
        foreach (SpoolItem item in _spool.GetRetentionPending())
        {
            try
            {
                // IO and access failures for one item are logged and skipped, so one locked file
                // does not block retention for the remaining items.
                await ApplyRetentionAsync(item, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex,
                    "Retention action for {RelativePath} failed; retrying next sweep", item.RelativePath);
            }
        }

        await PruneUploadedOnceAsync(cancellationToken).ConfigureAwait(false);

        List<AgentPipeline> pipelines;
        lock (_agents)
        {
            pipelines = _agents.Values.ToList();
        }
        foreach (AgentPipeline pipeline in pipelines)
        {
            // Cancellation is checked between folders, since the archive sweep call takes no
            // token.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                await _retention.SweepArchiveOnceAsync(
                        pipeline.Seed.FolderPath,
                        pipeline.Device.Config ?? new FileAgentConfig())
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex,
                    "Retention sweep of {Folder} failed; retrying next sweep", pipeline.Seed.FolderPath);
            }
        }
    }

    /// <summary>
    /// Removes uploaded spool markers for files the operator moved out of the Watch Folder.
    /// A SourcePath that still exists is either in-place retention or a same-named file
    /// that has since appeared outside the uploaded subtree; leave it untouched.
    /// </summary>
    private async Task PruneUploadedOnceAsync(CancellationToken cancellationToken)
    {
        foreach (SpoolItem item in _spool.GetUploaded()
                     .Where(i => i.Environment == _options.Environment))
        {
            cancellationToken.ThrowIfCancellationRequested();
            string? watchFolder;
            lock (_agents)
            {
                watchFolder = _agents.TryGetValue(item.FileAgentId, out AgentPipeline? pipeline)
                    ? pipeline.Seed.FolderPath
                    : null;
            }
            // For a live agent, the spool's own SourceFolder, snapshotted when the
            // file/version was ingested, takes precedence over the seed's folder.
            if (watchFolder is not null && item.SourceFolder is { } storedSource)
            {
                watchFolder = storedSource;
            }

            try
            {
                // Without a known local Watch Folder for this agent, the original retention
                // location cannot have been created by this runtime.
                if (watchFolder is null
                    || RetentionWorker.IsSourceInPlace(watchFolder, item)
                    || !Directory.Exists(watchFolder))
                {
                    continue;
                }
                await _spool.ForgetUploadedAsync(item, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex,
                    "Could not prune uploaded item {RelativePath}; retrying next sweep",
                    item.RelativePath);
            }
        }
    }

    // ---- internals ----

    private async Task SyncConfigAsync(string reason, CancellationToken cancellationToken)
    {
        await _syncMutex.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            _logger.LogInformation("Config sync ({Reason})", reason);
            List<AgentPipeline> pipelines;
            lock (_agents)
            {
                pipelines = _agents.Values.ToList();
            }

            foreach (AgentPipeline pipeline in pipelines)
            {
                DeviceDto device = await _client
                    .GetFileAgentAsync(pipeline.Seed.DeviceId, cancellationToken)
                    .ConfigureAwait(false);
                // Versions are the only change signal. An equal version counts as unchanged even
                // if other fields differ, so the cached record is replaced but the watcher keeps
                // running with its old options.
                if (device.Version == pipeline.Device.Version)
                {
                    // Unchanged: refresh the cached record without touching the watcher,
                    // so an idle check never disturbs watching or reading.
                    pipeline.Device = device;
                    continue;
                }

                _logger.LogInformation(
                    "FileAgent {DeviceId} config changed (v{Old} -> v{New}); reconfiguring watcher - in-flight uploads are unaffected",
                    pipeline.Seed.DeviceId, pipeline.Device.Version, device.Version);
                // The old watcher is stopped and disposed before a replacement is built, so two
                // watchers never scan the same folder and ingest the same file twice.
                FolderWatcher? oldWatcher = pipeline.Watcher;
                if (oldWatcher is not null)
                {
                    await oldWatcher.StopAsync().ConfigureAwait(false);
                    oldWatcher.Dispose();
                    pipeline.Watcher = null;
                    pipeline.WatcherRunning = false;
                }
                pipeline.Device = device;
                // RebuildWatcher only builds the watcher. It is started below only if the runtime
                // has been started and is not stopping. Before Start, it waits for Start to pick
                // it up.
                RebuildWatcher(pipeline);
                CancellationTokenSource? stopping = _stopping;
                if (stopping is not null && !stopping.IsCancellationRequested)
                {
                    TryStartWatcher(pipeline, stopping.Token);
                }
            }
        }
        finally
        {
            _syncMutex.Release();
        }
    }

    private void RebuildWatcher(AgentPipeline pipeline)
    {
        FileAgentConfig config = pipeline.Device.Config ?? new FileAgentConfig();
        FileAgentSeed seed = pipeline.Seed;
        // An empty Ignore list falls back to the built-in patterns. A non-empty list replaces them
        // entirely rather than adding to them.
        IReadOnlyList<string> ignore = config.Ignore.Count == 0
            ? ["~$*", "*.tmp", "*.partial"]
            : config.Ignore;

        FileAgentWatchOptions watchOptions = new()
        {
            Folder = seed.FolderPath,
            Include = config.Include,
            // uploaded/** is always excluded here: the upload copy-back must never be
            // re-watched and re-uploaded under another version.
            Ignore = [.. ignore, "uploaded/**"],
            Settle = TimeSpan.FromMilliseconds(config.SettleMs),
            PollInterval = TimeSpan.FromSeconds(config.PollSeconds),
            EnableEvents = _options.EnableWatcherEvents
        };

        pipeline.Watcher = new FolderWatcher(
            watchOptions,
            (file, ct) => HandleReadyFileAsync(seed, file, ct),
            _clock,
            _loggerFactory.CreateLogger<FolderWatcher>());
    }

    /// <summary>
    /// Starts the pipeline's current watcher. A folder that exists but vanishes before
    /// the watch is established is treated like a missing folder, not a host fault:
    /// the agent stays up with its spool.
    /// </summary>
    private bool TryStartWatcher(AgentPipeline pipeline, CancellationToken cancellationToken)
    {
        FolderWatcher? watcher = pipeline.Watcher;
        if (watcher is null)
        {
            return false;
        }
        try
        {
            watcher.Start(cancellationToken);
            pipeline.WatcherRunning = true;
            return true;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            _logger.LogWarning(
                "FileAgent {DeviceId}: cannot watch {Folder} ({Message}) - blocked; retrying every {Interval}",
                pipeline.Seed.DeviceId, pipeline.Seed.FolderPath, ex.Message, _options.WatcherRetryInterval);
            // A watcher whose Start failed is discarded and a fresh one is built, so the retry
            // loop always finds an unstarted instance in pipeline.Watcher rather than reusing the
            // failed one.
            watcher.Dispose();
            RebuildWatcher(pipeline);
            pipeline.WatcherRunning = false;
            return false;
        }
    }

    private async Task HandleReadyFileAsync(FileAgentSeed seed, ReadyFile file, CancellationToken cancellationToken)
    {
        IngestResult result = await _spool.IngestAsync(new IngestRequest
        {
            SourcePath = file.AbsolutePath,
            SourceFolder = seed.FolderPath,
            FileAgentId = seed.DeviceId,
            Environment = _options.Environment,
            RelativePath = file.RelativePath,
            CreatedUtc = file.CreatedUtc,
            ModifiedUtc = file.ModifiedUtc
        }, cancellationToken).ConfigureAwait(false);

        switch (result.Outcome)
        {
            case IngestOutcome.Ingested:
                _uploader.Trigger();
                break;
            case IngestOutcome.QuotaRejected:
                // Surfacing it lets the watcher re-offer the version on a later pass.
                throw new IOException($"Spool quota exceeded - {file.RelativePath} will be re-offered on a later pass.");
        }
    }

    private async Task ApplyRetentionAsync(SpoolItem item, CancellationToken cancellationToken)
    {
        AgentPipeline? pipeline;
        lock (_agents)
        {
            _agents.TryGetValue(item.FileAgentId, out pipeline);
        }
        // Returning without completing leaves the item in the retention-pending list. Every sweep
        // re-offers it.
        if (pipeline is null)
        {
            // No live pipeline (agent removed); the spool item stays pending retention
            // for a future registration of the agent.
            return;
        }

        string? folder = item.SourceFolder;
        FileAgentConfig config = pipeline.Device.Config ?? new FileAgentConfig();
        // Leave needs no check that the uploaded version is still in place. Without a
        // SourceFolder, verified is false and no retention action is applied below.
        bool verified = folder is not null
                        && (config.AfterUpload == AfterUploadAction.Leave
                            || await _retention.IsUploadedVersionInPlaceAsync(folder, item, cancellationToken)
                                .ConfigureAwait(false));
        // The uploader callback and the retention sweep can both reach this point for the same
        // item. The mutex runs one retention action and its spool completion at a time, and the
        // later caller finds the item completed, so it never acts on its stale verification.
        await _retentionMutex.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_spool.GetRetentionPending().All(pending => pending.Id != item.Id))
            {
                return;
            }
            if (folder is not null)
            {
                _retention.ApplyAfterUpload(folder, config, item, verified);
            }
            // Completion is recorded even when SourceFolder is null, so such items leave the
            // retention-pending list instead of being retried every sweep.
            await _spool.CompleteRetentionAsync(item.Id, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _retentionMutex.Release();
        }
    }

    private async Task HandleConfigVersionAsync(int configVersion, CancellationToken cancellationToken)
    {
        // While no version has been observed, null never equals a reported version. The first
        // report therefore always causes a sync.
        int? observed = _observedConfigVersion;
        if (observed == configVersion)
        {
            return;
        }
        await SyncConfigAsync(
                $"configVersion piggyback ({observed?.ToString() ?? "unknown"} -> {configVersion})",
                cancellationToken)
            .ConfigureAwait(false);
        // The observed version is recorded only after the sync returns. If the sync throws, the
        // next report of the same version triggers another sync.
        _observedConfigVersion = configVersion;
    }

    private async Task RetentionLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await SweepRetentionOnceAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Non-cancellation failures are logged and the loop continues. One bad sweep never
                // ends retention for the process lifetime.
                _logger.LogWarning(ex, "Retention sweep failed; retrying next interval");
            }
            try
            {
                // The sweep runs before the first delay, so pending retention from a previous run
                // is handled right after Start.
                await Task.Delay(_options.RetentionSweepInterval, _clock, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task WatcherRetryLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // The delay comes first because Start has just tried every watcher. The first
                // retry happens one interval later.
                await Task.Delay(_options.WatcherRetryInterval, _clock, cancellationToken).ConfigureAwait(false);
                await RetryBlockedWatchersOnceAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Blocked-watcher retry failed; continuing");
            }
        }
    }

    private async Task DebugPollLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(_options.DebugPollInterval, _clock, cancellationToken).ConfigureAwait(false);
                await DebugTickAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Debug poll tick failed; continuing");
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        CancellationTokenSource? stopping = _stopping;
        if (stopping is not null)
        {
            // Loops are cancelled and awaited before watchers and mutexes are disposed, so no loop
            // touches a disposed semaphore or watcher.
            await stopping.CancelAsync().ConfigureAwait(false);
            try
            {
                await Task.WhenAll(_loops).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            stopping.Dispose();
        }

        List<AgentPipeline> pipelines;
        lock (_agents)
        {
            pipelines = _agents.Values.ToList();
        }
        foreach (AgentPipeline pipeline in pipelines)
        {
            FolderWatcher? watcher = pipeline.Watcher;
            if (watcher is not null)
            {
                // Watchers are stopped after the loops end, so a retry or sync cannot start a
                // watcher that disposal has already stopped.
                await watcher.StopAsync().ConfigureAwait(false);
                watcher.Dispose();
            }
        }
        _syncMutex.Dispose();
        _retentionMutex.Dispose();
    }

    /// <summary>The per-agent pipeline state (watcher and the record it was built from).</summary>
    private sealed class AgentPipeline
    {
        public required FileAgentSeed Seed { get; init; }
        public required DeviceDto Device { get; set; }
        public FolderWatcher? Watcher { get; set; }
        public bool WatcherRunning { get; set; }
    }
}

using Microsoft.Extensions.Logging;

namespace FileHub.Watching;

/// <summary>
/// Watches one folder tree and announces, per file, when a file has been stable long enough to
/// be handed downstream: no change for <see cref="FileAgentWatchOptions.Settle"/>, and
/// nobody holding it open.<br />
/// <b>Threading:</b> the rescan loop, event handlers, scheduled evaluations, and handler callbacks
/// run concurrently. Scan mutation and evaluation work are serialised by
/// <c>CompletionTracker</c>'s guarded methods and the scan mutex. <see cref="Start"/>
/// publishes the stopping source and the watcher before launching the loop;
/// <see cref="StopAsync"/> stops deferred evaluations and cancels the stopping source.
/// <see cref="Dispose"/> releases watcher, stopping source, timer, and scan mutex.
/// </summary>
public sealed class FolderWatcher : IDisposable
{
    /// <summary>
    /// Creates a watcher that scans and watches the underlying filesystem.
    /// </summary>
    public FolderWatcher(FileAgentWatchOptions options,
                         Func<ReadyFile, CancellationToken, Task> onFileReady,
                         TimeProvider clock,
                         ILogger<FolderWatcher> logger)
        : this(options,
               onFileReady,
               clock,
               logger,
               // Unreadable subfolders are skipped rather than ending the walk, so one of them
               // cannot stop every scan from pruning and emitting.
               folder => Directory.EnumerateFiles(folder, "*",
                   new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 }))
    {
    }

    /// <summary>
    /// Creates a watcher with the enumeration seam the tests substitute.
    /// </summary>
    internal FolderWatcher(FileAgentWatchOptions options,
                           Func<ReadyFile, CancellationToken, Task> onFileReady,
                           TimeProvider clock,
                           ILogger<FolderWatcher> logger,
                           Func<string, IEnumerable<string>> enumerateFiles)
    {
        _options = options;
        _onFileReady = onFileReady;
        _clock = clock;
        _logger = logger;
        _enumerateFiles = enumerateFiles;
        _ignore = new GlobMatcher(options.Ignore);
        _include = options.Include.Count > 0 ? new GlobMatcher(options.Include) : null;
    }

    private readonly FileAgentWatchOptions _options;
    private readonly Func<ReadyFile, CancellationToken, Task> _onFileReady;
    private readonly TimeProvider _clock;
    private readonly ILogger<FolderWatcher> _logger;
    private readonly Func<string, IEnumerable<string>> _enumerateFiles;
    private readonly CompletionTracker _tracker = new();
    private readonly GlobMatcher _ignore;
    private readonly GlobMatcher? _include;
    private readonly SemaphoreSlim _scanMutex = new(1, 1);
    private readonly Lock _evaluationLock = new();

    private FileSystemWatcher? _watcher;
    private Task? _loop;
    private CancellationTokenSource? _stopping;
    private CancellationToken _stoppingToken;

    private ITimer? _evaluationTimer;
    private DateTimeOffset _evaluationDueAt;
    private long _evaluationGeneration;
    private bool _evaluationsStopped;

    /// <summary>
    /// Whether a <see cref="System.IO.FileSystemWatcher"/> was registered. Meaningful once the
    /// watcher is started.
    /// </summary>
    public bool EventsEnabled => _watcher is not null;

    /// <summary>
    /// Starts the rescan loop, and the filesystem watcher when
    /// <see cref="FileAgentWatchOptions.EnableEvents"/> is set.
    /// </summary>
    /// <param name="cancellationToken">A token whose cancellation stops the watcher.</param>
    /// <exception cref="InvalidOperationException">If the watcher is already started.</exception>
    public void Start(CancellationToken cancellationToken)
    {
        if (_loop is not null)
        {
            throw new InvalidOperationException("The watcher is already started.");
        }

        // The linked source lets StopAsync and Dispose cancel the loop without cancelling the
        // caller's token.
        _stopping = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var token = _stopping.Token;
        // Kept apart from the source so deferred evaluations still read a token after Dispose has
        // released the source.
        _stoppingToken = token;

        if (_options.EnableEvents)
        {
            _watcher = new FileSystemWatcher(_options.Folder)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
            };
            _watcher.Created += (_, e) => OnFileEvent(e.FullPath);
            _watcher.Changed += (_, e) => OnFileEvent(e.FullPath);
            _watcher.Renamed += (_, e) => OnFileEvent(e.FullPath);
            _watcher.Error += (_, e) =>
                _logger.LogWarning(e.GetException(),
                    "FileSystemWatcher error on {Folder}; the rescan loop reconciles",
                    _options.Folder);
            _watcher.EnableRaisingEvents = true;
        }

        // Passing CancellationToken.None ensures the loop task always starts; the loop observes
        // the stopping token itself.
        _loop = Task.Run(() => RunLoopAsync(token), CancellationToken.None);
    }

    /// <summary>
    /// Stops the rescan loop and the filesystem watcher, and waits for the loop to finish. A
    /// watcher that was never started stops without fuss.
    /// </summary>
    public async Task StopAsync()
    {
        if (_stopping is null || _loop is null)
        {
            return;
        }

        // Evaluations stop before cancelling, so no timer reschedules work after shutdown begins.
        StopEvaluations();
        await _stopping.CancelAsync();
        try
        {
            await _loop;
        }
        catch (OperationCanceledException)
        {
            // expected: the loop ends by cancellation
        }
    }

    /// <summary>
    /// Scans the whole tree once, feeds what it sees into the judgement, and emits whatever has
    /// become ready. The rescan loop calls this repeatedly; tests call it directly.
    /// <c>CompletionTracker</c> owns tracker access; the scan mutex serialises the scan itself.
    /// </summary>
    public async Task ScanOnceAsync(CancellationToken cancellationToken)
    {
        await _scanMutex.WaitAsync(cancellationToken);
        try
        {
            // The mark is taken before the walk so that PruneMissing can tell files observed
            // during this scan, including by concurrent events, from ones the walk no longer
            // found.
            var observationMark = _tracker.ObservationMark;
            var present = new List<string>();
            foreach (var fullPath in _enumerateFiles(_options.Folder))
            {
                var relativePath = ToRelativePath(fullPath);
                if (relativePath is null)
                {
                    continue;
                }

                present.Add(relativePath);
                ObserveFile(fullPath, relativePath);
            }

            // Runs only after the walk completes; an IOException mid-walk skips the prune, so a
            // partial listing never forgets files.
            _tracker.PruneMissing(present, observationMark);
            await EmitReadyAsync(cancellationToken);
        }
        finally
        {
            _scanMutex.Release();
        }

        // Called after the mutex is released, because scheduling takes the evaluation lock and
        // needs no scan ownership.
        ScheduleEvaluation();
    }

    private async Task RunLoopAsync(CancellationToken cancellationToken)
    {
        await ScanSwallowingIoErrorsAsync(cancellationToken);
        while (!cancellationToken.IsCancellationRequested)
        {
            // Waits on the injected clock so tests can advance time; cancellation ends the loop by
            // throwing here.
            await Task.Delay(_options.PollInterval, _clock, cancellationToken);
            await ScanSwallowingIoErrorsAsync(cancellationToken);
        }
    }

    /// <summary>
    /// A rescan that loses a directory mid-walk must not end the loop; the next interval retries.
    /// </summary>
    private async Task ScanSwallowingIoErrorsAsync(CancellationToken cancellationToken)
    {
        try
        {
            await ScanOnceAsync(cancellationToken);
        }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(caught,
                "Rescan of {Folder} failed; retrying on next interval", _options.Folder);
        }
    }

    internal void OnFileEvent(string fullPath)
    {
        var relativePath = ToRelativePath(fullPath);
        if (relativePath is null)
        {
            return;
        }

        // An event alone is enough to observe the file and start the judgement; the rescan
        // loop reconciles the rest.
        ObserveFile(fullPath, relativePath);
        ScheduleEvaluation();
    }

    private void ScheduleEvaluation()
    {
        // Without events the rescan loop is the only evaluator, so no timer is kept.
        if (!_options.EnableEvents || _tracker.NextEvaluationDue(_options.Settle) is not { } due)
        {
            return;
        }

        long generation;
        lock (_evaluationLock)
        {
            // A pending timer that fires no later than this due time already covers it; only an
            // earlier due time replaces the timer, so a burst of events never pushes the
            // evaluation later.
            if (_evaluationsStopped || (_evaluationTimer is not null && _evaluationDueAt <= due))
            {
                return;
            }

            _evaluationTimer?.Dispose();
            _evaluationDueAt = due;
            // Each replacement bumps the generation, so a callback from a timer that was already
            // replaced cannot clear the newer timer when it fires.
            generation = ++_evaluationGeneration;
            // Rounded up to whole milliseconds and clamped at zero: a due time 1.2 ms away waits 2
            // ms, never firing just before the file is settled, and a past due time fires at once.
            var delay = TimeSpan.FromMilliseconds(
                Math.Ceiling(Math.Max(0, (due - _clock.GetUtcNow()).TotalMilliseconds)));
            _evaluationTimer = _clock.CreateTimer(
                _ => OnEvaluationDue(generation), null, delay, Timeout.InfiniteTimeSpan);
        }
    }

    private void OnEvaluationDue(long generation)
    {
        lock (_evaluationLock)
        {
            // Only the callback of the current timer may clear it; a stale generation leaves the
            // newer timer in place.
            if (generation == _evaluationGeneration)
            {
                _evaluationTimer?.Dispose();
                _evaluationTimer = null;
            }
        }

        // Fire and forget: EvaluateAsync catches its own failures, so nothing is left unobserved.
        _ = EvaluateAsync();
    }

    private async Task EvaluateAsync()
    {
        try
        {
            await EmitReadyAsync(_stoppingToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception caught)
        {
            _logger.LogWarning(caught,
                "Deferred evaluation of {Folder} failed", _options.Folder);
            return;
        }

        // Rescheduling after each evaluation keeps the chain going while tracked files are still
        // settling; a failed or cancelled evaluation ends it until the next event or scan
        // schedules again.
        ScheduleEvaluation();
    }

    private void StopEvaluations()
    {
        lock (_evaluationLock)
        {
            _evaluationsStopped = true;
            _evaluationTimer?.Dispose();
            _evaluationTimer = null;
        }
    }

    /// <summary>
    /// Records the file's size and timestamps with the tracker. A file that is gone is
    /// left for the scan's prune to forget.
    /// </summary>
    private void ObserveFile(string fullPath, string relativePath)
    {
        try
        {
            var info = new FileInfo(fullPath);
            if (!info.Exists)
            {
                return;
            }

            var now = _clock.GetUtcNow();
            _tracker.Observe(
                relativePath,
                info.Length,
                info.CreationTimeUtc,
                info.LastWriteTimeUtc,
                now);
        }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException)
        {
            // The file may vanish before FileInfo reads it; the next scan decides.
        }
    }

    private async Task EmitReadyAsync(CancellationToken cancellationToken)
    {
        var now = _clock.GetUtcNow();
        var ready = _tracker.TakeReady(now, _options.Settle,
            relativePath => CanOpenExclusively(Path.Combine(_options.Folder, relativePath)));
        foreach (var (relativePath, sizeBytes, createdUtc, modifiedUtc) in ready)
        {
            var file = new ReadyFile
            {
                AbsolutePath = Path.Combine(_options.Folder, relativePath),
                RelativePath = relativePath,
                SizeBytes = sizeBytes,
                CreatedUtc = createdUtc,
                ModifiedUtc = modifiedUtc
            };
            try
            {
                await _onFileReady(file, cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // The handoff was cut short by shutdown. Reset the claim so the file is
                // re-offered.
                _tracker.ResetEmitted(relativePath, sizeBytes, modifiedUtc);
                // Rethrown so that shutdown stops the remaining handoffs in this batch.
                throw;
            }
            catch (Exception caught)
            {
                // Reset the claim; the next scan re-offers the file.
                _tracker.ResetEmitted(relativePath, sizeBytes, modifiedUtc);
                _logger.LogWarning(caught,
                    "Handing {Path} downstream failed; will re-offer", relativePath);
            }
        }
    }

    /// <summary>
    /// The forward-slash path relative to the watched folder, or <c>null</c> when the file is
    /// outside the tree or is filtered out.
    /// </summary>
    private string? ToRelativePath(string fullPath)
    {
        // Forward slashes make the path match the glob patterns on any platform.
        var relativePath = Path.GetRelativePath(_options.Folder, fullPath).Replace('\\', '/');
        // A path that climbs out of the watched folder belongs to another tree.
        if (relativePath is ".." || relativePath.StartsWith("../", StringComparison.Ordinal))
        {
            return null;
        }

        if (_ignore.IsMatch(relativePath))
        {
            return null;
        }

        // Ignore wins over include: a file matching both is dropped.
        return _include is not null && !_include.IsMatch(relativePath) ? null : relativePath;
    }

    /// <summary>
    /// Whether the file can be opened with no sharing at all, which any other open handle
    /// refuses. A file still held by another process is not selected yet and is offered once
    /// it is released.
    /// </summary>
    private static bool CanOpenExclusively(string path)
    {
        try
        {
            // FileShare.None fails if any other handle is open, and the using disposes the probe
            // at once so it does not block the handoff.
            using var probe = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
            return true;
        }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Disposes the filesystem watcher, the timer, the stopping source, and the scan mutex.
    /// </summary>
    public void Dispose()
    {
        _watcher?.Dispose();
        StopEvaluations();
        // Cancels before disposing so the loop and pending handoffs see cancellation, not a
        // disposed source.
        _stopping?.Cancel();
        _stopping?.Dispose();
        _scanMutex.Dispose();
    }
}

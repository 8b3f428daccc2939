using System.Security.Cryptography;
using System.Text.Json;

using Microsoft.Extensions.Logging;

namespace FileHub.Spooling;

/// <summary>
/// A durable, disk-backed FIFO of extracted files awaiting upload to TALDAVAN, with state transitions and crash
/// recovery.
///
/// Layout under <see cref="SpoolOptions.RootPath"/>:
/// <code>
///   tmp/      copy target; anything found here at startup is removed
///   pending/  FIFO queue: {id}.dat + {id}.json sidecar
///   failed/   {id}.dat + {id}.json (retries exhausted or payload lost); operator-retryable
///   done/     sidecar-only record of uploaded items (pre-scan dedup cache)
///   retention/ IDs uploaded but not yet allowed out of retention hold
///   journal/  audit trail (see <see cref="UploadJournal"/>)
/// </code>
/// State transitions are crash-safe per item:
/// <list type="bullet">
///   <item><description>ingest/retry: payload → <c>.dat</c> is the first durable step, sidecar <c>.json</c> the second: sidecar existing = item exists.</description></item>
///   <item><description>fail: payload → <c>failed/</c>, then sidecar → <c>failed/</c>, then pending copies are removed.</description></item>
///   <item><description>upload: journal append (Uploaded), retention marker, sidecar → <c>done/</c>, then payload deleted.</description></item>
/// </list>
/// Recovery is idempotent, so a crash mid-step is always repaired by the next start.
/// </summary>
public sealed class Spool
{
    /// <summary>
    /// Indented output keeps sidecars readable for an operator inspecting pending/ or failed/ by
    /// hand.
    /// </summary>
    private static readonly JsonSerializerOptions s_json = new() { WriteIndented = true };

    private readonly SpoolOptions _options;
    private readonly UploadJournal _journal;
    private readonly TimeProvider _clock;
    private readonly ILogger<Spool> _logger;
    /// <summary>
    /// Serialises every state-changing operation; the lock on _entries only guards the dictionaries
    /// for readers that skip the mutex, such as GetPending.
    /// </summary>
    private readonly SemaphoreSlim _mutex = new(1, 1);
    private readonly Dictionary<string, SpoolEntry> _entries = new();
    private readonly Dictionary<string, SpoolItem> _retentionPending = new();
    private readonly Dictionary<string, SpoolItem> _done = new();
    /// <summary>
    /// Maps the metadata key to an item id so ingest can skip an already uploaded file before
    /// copying or hashing it.
    /// </summary>
    private readonly Dictionary<string, string> _doneByMetadata = new();
    /// <summary>
    /// Counts payload bytes held in pending/ and failed/, and is compared against MaxSpoolBytes on
    /// ingest. Done items hold no payload and are not counted.
    /// </summary>
    private long _payloadBytes;

    private Spool(SpoolOptions options, TimeProvider clock, ILogger<Spool> logger)
    {
        _options = options;
        _clock = clock;
        _logger = logger;
        _journal = new UploadJournal(Path.Combine(options.RootPath, "journal"), options.MaxJournalBytes, options.MaxJournalFiles);
    }

    private string TmpDir => Path.Combine(_options.RootPath, "tmp");
    private string PendingDir => Path.Combine(_options.RootPath, "pending");
    private string FailedDir => Path.Combine(_options.RootPath, "failed");
    private string DoneDir => Path.Combine(_options.RootPath, "done");
    private string RetentionDir => Path.Combine(_options.RootPath, "retention");

    /// <summary>Hard health state; never downgraded implicitly (only a successful ingest resets it).</summary>
    public SpoolHealth Health { get; private set; }

    public UploadJournal Journal => _journal;

    public static async Task<Spool> CreateAsync(SpoolOptions options, TimeProvider clock, ILogger<Spool> logger, CancellationToken cancellationToken)
    {
        var spool = new Spool(options, clock, logger);
        await spool.RecoverAsync(cancellationToken);
        return spool;
    }

    /// <summary>Test hook: invoked after each individual durable write step (see class docs). Null in production.</summary>
    internal Action? AfterDurableStep { get; set; }

    public IReadOnlyList<SpoolEntry> GetPending()
    {
        lock (_entries) return _entries.Values.Where(e => e.State == SpoolState.Pending).ToList();
    }

    public IReadOnlyList<SpoolEntry> GetFailed()
    {
        lock (_entries) return _entries.Values.Where(e => e.State == SpoolState.Failed).ToList();
    }

    public IReadOnlyList<SpoolItem> GetRetentionPending()
    {
        lock (_entries) return _retentionPending.Values.ToArray();
    }

    public IReadOnlyList<SpoolItem> GetUploaded()
    {
        lock (_entries) return _done.Values.ToArray();
    }

    /// <summary>
    /// Copies the file at <paramref name="request"/>.<see cref="IngestRequest.SourcePath"/> into the spool as <c>pending</c>,
    /// or rejects it (<see cref="IngestOutcome.QuotaRejected"/>) if accepting it would exceed
    /// <see cref="SpoolOptions.MaxSpoolBytes"/> - the caller (see <c>FileAgentRuntime</c>) leaves the source file untouched
    /// in that case.
    /// </summary>
    public async Task<IngestResult> IngestAsync(IngestRequest request, CancellationToken cancellationToken)
    {
        await _mutex.WaitAsync(cancellationToken);
        try
        {
            // The size is read before copying and used for the pre-copy dedup and quota checks;
            // the recorded size is the number of bytes actually copied.
            var sizeBytes = new FileInfo(request.SourcePath).Length;
            // Cheap pre-scan: matches on environment, agent, path, size and modified time, so an
            // unchanged file is skipped without being read.
            if (IsKnownByMetadata(request, sizeBytes))
            {
                return new IngestResult(IngestOutcome.DuplicateSkipped, Entry: null);
            }

            // Example: with 900 B held, a 200 B file and a 1000 B cap, 1100 > 1000, so it is
            // rejected. Nothing already queued is evicted to make room.
            if (_payloadBytes + sizeBytes > _options.MaxSpoolBytes)
            {
                Health = SpoolHealth.QuotaExceeded;
                _logger.LogWarning(
                    "Spool quota breach: ingesting {RelativePath} ({SizeBytes} B) would exceed {MaxSpoolBytes} B; rejecting - pending items are never evicted",
                    request.RelativePath, sizeBytes, _options.MaxSpoolBytes);
                return new IngestResult(IngestOutcome.QuotaRejected, Entry: null);
            }

            Directory.CreateDirectory(TmpDir);
            var tmpPath = Path.Combine(TmpDir, Path.GetRandomFileName());
            string sha256;
            long copiedBytes;
            try
            {
                (sha256, copiedBytes) = await CopyWithHashAsync(request.SourcePath, tmpPath, cancellationToken);
            }
            catch
            {
                // The source may vanish or be locked mid-copy; the partial tmp file is dropped and
                // the error still reaches the caller.
                TryDelete(tmpPath);
                throw;
            }

            var item = new SpoolItem
            {
                FileAgentId = request.FileAgentId,
                Environment = request.Environment,
                RelativePath = request.RelativePath,
                SourceFolder = request.SourceFolder,
                Sha256 = sha256,
                SizeBytes = copiedBytes,
                CreatedUtc = request.CreatedUtc,
                ModifiedUtc = request.ModifiedUtc,
            };

            lock (_entries)
            {
                // Re-check content identity under the mutex: closes the window against a concurrent ingest of the
                // same (Environment, FileAgentId, RelativePath, SizeBytes, ModifiedUtc).
                if (_entries.ContainsKey(item.Id))
                {
                    TryDelete(tmpPath);
                    return new IngestResult(IngestOutcome.DuplicateSkipped, Entry: null);
                }

                // This id was uploaded before, but the file's timestamps changed. The done/ record
                // is refreshed so the next pre-scan matches the new metadata and skips without
                // copying.
                if (_done.TryGetValue(item.Id, out var uploaded))
                {
                    TryDelete(tmpPath);
                    RememberUploaded(uploaded with { CreatedUtc = item.CreatedUtc, ModifiedUtc = item.ModifiedUtc });
                    return new IngestResult(IngestOutcome.DuplicateSkipped, Entry: null);
                }
            }

            Directory.CreateDirectory(PendingDir);
            var payloadPath = Path.Combine(PendingDir, $"{item.Id}.dat");
            // The payload is moved into place before the sidecar is written. A crash between the
            // two leaves a .dat with no .json, which recovery deletes as uncommitted.
            File.Move(tmpPath, payloadPath, overwrite: true);
            // Writing the sidecar commits the item; from here on a restart treats it as pending.
            WriteSidecar(Path.Combine(PendingDir, $"{item.Id}.json"), item);

            var entry = new SpoolEntry { Id = item.Id, State = SpoolState.Pending, Item = item, PayloadPath = payloadPath };
            lock (_entries) _entries[item.Id] = entry;
            _payloadBytes += copiedBytes;
            // A successful ingest is the only place that clears QuotaExceeded.
            Health = SpoolHealth.Ok;
            return new IngestResult(IngestOutcome.Ingested, entry);
        }
        finally
        {
            _mutex.Release();
        }
    }

    /// <summary>
    /// Marks a <c>pending</c> item uploaded: journal first (authoritative record), then a retention marker is written
    /// to <c>retention/</c> and the sidecar is moved to <c>done/</c>, then the payload is deleted (write-ahead marking).
    /// The item is removed from the pending queue only after those durable markers exist.
    /// </summary>
    public async Task MarkUploadedAsync(string id, string fileId, CancellationToken cancellationToken)
    {
        await _mutex.WaitAsync(cancellationToken);
        try
        {
            var entry = Get(id, SpoolState.Pending);

            // The journal is appended first. If a later step crashes, the item stays pending and
            // may be uploaded again, but the upload is already on record.
            await _journal.AppendAsync(new JournalEntry
            {
                When = _clock.GetUtcNow(),
                Environment = entry.Item.Environment,
                FileAgent = entry.Item.FileAgentId,
                RelativePath = entry.Item.RelativePath,
                Sha256 = entry.Item.Sha256,
                FileId = fileId,
                Outcome = JournalOutcome.Uploaded,
            }, cancellationToken);

            Directory.CreateDirectory(RetentionDir);
            // The retention marker is written before the sidecar leaves pending/, so a crash
            // between the two cannot lose the retention hold.
            WriteSidecar(Path.Combine(RetentionDir, $"{id}.json"), entry.Item);

            Directory.CreateDirectory(DoneDir);
            // Moving the sidecar removes the item from the pending queue on disk; a payload left
            // behind is deleted by recovery as uncommitted.
            File.Move(Path.Combine(PendingDir, $"{id}.json"), Path.Combine(DoneDir, $"{id}.json"), overwrite: true);

            if (entry.PayloadPath is not null)
            {
                TryDelete(entry.PayloadPath);
            }

            lock (_entries)
            {
                _entries.Remove(id);
                _retentionPending[id] = entry.Item;
                IndexUploaded(entry.Item);
            }

            // Adjusted only after every durable step has succeeded; an exception above leaves both
            // the count and the entry unchanged.
            _payloadBytes -= entry.Item.SizeBytes;
        }
        finally
        {
            _mutex.Release();
        }
    }

    /// <summary>
    /// Removes the durable <c>done/</c> dedup marker for a concrete uploaded item. Callers use this only after the
    /// remote side proves the uploaded file is gone; the helper preserves the item if state already moved on.
    /// </summary>
    public async Task ForgetUploadedAsync(SpoolItem item, CancellationToken cancellationToken)
    {
        await _mutex.WaitAsync(cancellationToken);
        try
        {
            lock (_entries)
            {
                // Record equality: if the done/ record was refreshed since the caller read it, for
                // example with new timestamps, the marker is kept.
                if (!_done.TryGetValue(item.Id, out var current) || current != item)
                {
                    return;
                }
            }

            // The file is deleted before the in-memory index is updated; if the delete throws,
            // both stay consistent.
            File.Delete(Path.Combine(DoneDir, $"{item.Id}.json"));
            lock (_entries) UnindexUploaded(item.Id);
        }
        finally
        {
            _mutex.Release();
        }
    }

    public async Task CompleteRetentionAsync(string id, CancellationToken cancellationToken)
    {
        await _mutex.WaitAsync(cancellationToken);
        try
        {
            // File.Delete does not throw on a missing file, so repeating this call for an id
            // already completed is harmless.
            File.Delete(Path.Combine(RetentionDir, $"{id}.json"));
            lock (_entries) _retentionPending.Remove(id);
        }
        finally
        {
            _mutex.Release();
        }
    }

    private void RememberUploaded(SpoolItem item)
    {
        WriteSidecar(Path.Combine(DoneDir, $"{item.Id}.json"), item);
        lock (_entries)
        {
            UnindexUploaded(item.Id);
            IndexUploaded(item);
        }
    }

    private void IndexUploaded(SpoolItem item)
    {
        _done[item.Id] = item;
        _doneByMetadata[MetadataKey(item)] = item.Id;
    }

    private void UnindexUploaded(string id)
    {
        // The metadata index entry is removed only if it still points to this id, so it never
        // drops a newer item that shares the same metadata.
        if (_done.Remove(id, out var item)
            && _doneByMetadata.TryGetValue(MetadataKey(item), out var indexedId)
            && indexedId == id)
        {
            _doneByMetadata.Remove(MetadataKey(item));
        }
    }

    private bool IsKnownByMetadata(IngestRequest request, long sizeBytes)
    {
        lock (_entries)
        {
            // Pending and failed entries are also scanned, so a file that is already queued or
            // parked in failed/ is not ingested again.
            return _doneByMetadata.ContainsKey(MetadataKey(request.Environment, request.FileAgentId, request.RelativePath, sizeBytes, request.ModifiedUtc))
                || _entries.Values.Any(e =>
                    e.Item.Environment == request.Environment
                    && e.Item.FileAgentId == request.FileAgentId
                    && e.Item.RelativePath == request.RelativePath
                    && e.Item.SizeBytes == sizeBytes
                    && e.Item.ModifiedUtc == request.ModifiedUtc);
        }
    }

    /// <summary>
    /// Records a retryable upload failure: bumps
    /// <c>Attempts</c>/<c>LastAttemptUtc</c>/<c>LastError</c> on the item's sidecar in place and leaves it in
    /// <c>pending/</c> for a later spool-owned retry tick. Payload is untouched.
    /// </summary>
    public async Task MarkRetryableFailureAsync(string id, string error, CancellationToken cancellationToken)
    {
        await _mutex.WaitAsync(cancellationToken);
        try
        {
            var entry = Get(id, SpoolState.Pending);
            var item = entry.Item with
            {
                Attempts = entry.Item.Attempts + 1,
                LastAttemptUtc = _clock.GetUtcNow(),
                LastError = error,
            };
            // The counter update is written to disk before memory, so the attempt count survives a
            // restart.
            WriteSidecar(Path.Combine(PendingDir, $"{id}.json"), item);
            lock (_entries) _entries[id] = entry with { Item = item };
        }
        finally
        {
            _mutex.Release();
        }
    }

    /// <summary>
    /// Moves a <c>pending</c> item to <c>failed/</c> (journal entry + payload copy + sidecar), after retries are
    /// exhausted or the payload is known to be lost. Copies rather than moves first: if that copy step fails, the
    /// item stays <c>pending</c> and can be retried instead of losing the payload.
    /// </summary>
    public async Task MarkFailedAsync(string id, string error, CancellationToken cancellationToken)
    {
        await _mutex.WaitAsync(cancellationToken);
        try
        {
            var entry = Get(id, SpoolState.Pending);
            var item = entry.Item with
            {
                Attempts = entry.Item.Attempts + 1,
                LastAttemptUtc = _clock.GetUtcNow(),
                LastError = error,
            };

            await _journal.AppendAsync(new JournalEntry
            {
                When = _clock.GetUtcNow(),
                Environment = item.Environment,
                FileAgent = item.FileAgentId,
                RelativePath = item.RelativePath,
                Sha256 = item.Sha256,
                FileId = null,
                Outcome = JournalOutcome.Failed,
            }, cancellationToken);

            Directory.CreateDirectory(FailedDir);
            string? failedPayloadPath = null;
            // If the payload is already gone the item still moves to failed/, but with no payload,
            // so RetryAsync will refuse it.
            if (entry.PayloadPath is not null && File.Exists(entry.PayloadPath))
            {
                failedPayloadPath = Path.Combine(FailedDir, $"{id}.dat");
                await CopyPayloadAsync(entry.PayloadPath, failedPayloadPath, cancellationToken);
            }

            // From here both pending and failed sidecars may exist. Recovery keeps the pending one
            // and drops the failed copy, so a crash rolls the step back rather than losing the
            // item.
            WriteSidecar(Path.Combine(FailedDir, $"{id}.json"), item);
            AfterDurableStep?.Invoke();
            TryDelete(Path.Combine(PendingDir, $"{id}.json"));
            AfterDurableStep?.Invoke();
            if (entry.PayloadPath is not null)
            {
                TryDelete(entry.PayloadPath);
                AfterDurableStep?.Invoke();
            }

            // An item that reaches failed/ without a payload no longer holds spool space.
            if (failedPayloadPath is null) _payloadBytes -= item.SizeBytes;
            lock (_entries) _entries[id] = new SpoolEntry { Id = id, State = SpoolState.Failed, Item = item, PayloadPath = failedPayloadPath };
        }
        finally
        {
            _mutex.Release();
        }
    }

    /// <summary>
    /// Operator-only retry of a <c>failed/</c> item: counters reset, payload restored from <c>failed/</c> back into
    /// <c>pending/</c>. Refuses if the payload is missing (nothing to upload). Never automatic.
    /// </summary>
    public async Task RetryAsync(string id, CancellationToken cancellationToken)
    {
        await _mutex.WaitAsync(cancellationToken);
        try
        {
            var entry = Get(id, SpoolState.Failed);
            // An item without a payload has nothing to upload, so retrying it would only produce
            // another failure.
            if (entry.PayloadPath is null || !File.Exists(entry.PayloadPath))
            {
                throw new InvalidOperationException($"Spool item '{id}' has no payload; it cannot be retried.");
            }

            // LastError is kept so the operator can still see why the item failed.
            var item = entry.Item with { Attempts = 0, LastAttemptUtc = null };
            Directory.CreateDirectory(PendingDir);
            var pendingPayloadPath = Path.Combine(PendingDir, $"{id}.dat");
            await CopyPayloadAsync(entry.PayloadPath, pendingPayloadPath, cancellationToken);

            WriteSidecar(Path.Combine(PendingDir, $"{id}.json"), item);
            AfterDurableStep?.Invoke();
            // If a crash hits before this delete, both sidecars exist and recovery keeps the
            // pending one, so the retry completes.
            TryDelete(Path.Combine(FailedDir, $"{id}.json"));
            AfterDurableStep?.Invoke();
            TryDelete(entry.PayloadPath);
            AfterDurableStep?.Invoke();

            lock (_entries) _entries[id] = new SpoolEntry { Id = id, State = SpoolState.Pending, Item = item, PayloadPath = pendingPayloadPath };
        }
        finally
        {
            _mutex.Release();
        }
    }

    /// <summary>
    /// Operator-only immediate retry of a <c>pending/</c> item (e.g. after a known-hash collision, TALDAVAN-SECURITY
    /// §3.1): resets the same counters <see cref="RetryAsync"/> does, in place - no payload move needed.
    /// </summary>
    public async Task RetryNowAsync(string id, CancellationToken cancellationToken)
    {
        await _mutex.WaitAsync(cancellationToken);
        try
        {
            var entry = Get(id, SpoolState.Pending);
            var item = entry.Item with { Attempts = 0, LastAttemptUtc = null };
            WriteSidecar(Path.Combine(PendingDir, $"{id}.json"), item);
            lock (_entries) _entries[id] = entry with { Item = item };
        }
        finally
        {
            _mutex.Release();
        }
    }

    /// <summary>
    /// Rebuilds the in-memory state from disk and repairs whatever a crash mid-step left behind.
    /// </summary>
    private async Task RecoverAsync(CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(TmpDir);
        Directory.CreateDirectory(PendingDir);
        Directory.CreateDirectory(FailedDir);
        Directory.CreateDirectory(DoneDir);
        Directory.CreateDirectory(RetentionDir);

        // Anything in tmp/ is an unfinished copy or sidecar write that was never committed.
        foreach (var tmpPath in Directory.EnumerateFiles(TmpDir))
        {
            _logger.LogInformation("Recovery: removing in-flight tmp file {Path}", tmpPath);
            TryDelete(tmpPath);
        }

        // Pending is loaded before failed/ so the failed/ pass can detect items caught
        // mid-transition in either direction.
        foreach (var sidecarPath in Directory.EnumerateFiles(PendingDir, "*.json"))
        {
            var item = await ReadSidecarAsync(sidecarPath, cancellationToken);
            if (item is null)
            {
                // An unreadable sidecar is skipped and left in place; its .dat is then removed
                // below as uncommitted.
                continue;
            }

            var payloadPath = Path.ChangeExtension(sidecarPath, ".dat");
            if (!File.Exists(payloadPath))
            {
                _logger.LogWarning("Recovery: pending item {Id} has no payload - moving to failed/", item.Id);
                var failedItem = item with { LastError = "Payload missing after restart." };
                Directory.CreateDirectory(FailedDir);
                WriteSidecar(Path.Combine(FailedDir, $"{item.Id}.json"), failedItem);
                TryDelete(sidecarPath);
                // No lock is taken here because the instance is not yet published from
                // CreateAsync.
                _entries[item.Id] = new SpoolEntry { Id = item.Id, State = SpoolState.Failed, Item = failedItem, PayloadPath = null };
            }
            else
            {
                _entries[item.Id] = new SpoolEntry { Id = item.Id, State = SpoolState.Pending, Item = item, PayloadPath = payloadPath };
                _payloadBytes += item.SizeBytes;
            }
        }

        foreach (var payloadPath in Directory.EnumerateFiles(PendingDir, "*.dat"))
        {
            var id = Path.GetFileNameWithoutExtension(payloadPath);
            // A .dat with no valid sidecar was never committed, or it is the leftover of an upload
            // or fail step that had already moved its sidecar.
            if (!_entries.ContainsKey(id))
            {
                _logger.LogInformation("Recovery: removing uncommitted payload {Path}", payloadPath);
                TryDelete(payloadPath);
            }
        }

        foreach (var sidecarPath in Directory.EnumerateFiles(FailedDir, "*.json"))
        {
            var item = await ReadSidecarAsync(sidecarPath, cancellationToken);
            if (item is null)
            {
                continue;
            }

            var payloadPath = Path.ChangeExtension(sidecarPath, ".dat");
            // Both copies exist only after a crash during fail or retry; the pending copy wins.
            if (_entries.TryGetValue(item.Id, out var existing) && existing.State == SpoolState.Pending)
            {
                _logger.LogInformation("Recovery: removing failed/ copy of pending item {Id}", item.Id);
                TryDelete(sidecarPath);
                TryDelete(payloadPath);
            }
            else
            {
                var hasPayload = File.Exists(payloadPath);
                _entries[item.Id] = new SpoolEntry { Id = item.Id, State = SpoolState.Failed, Item = item, PayloadPath = hasPayload ? payloadPath : null };
                if (hasPayload)
                {
                    _payloadBytes += item.SizeBytes;
                }
            }
        }

        foreach (var payloadPath in Directory.EnumerateFiles(FailedDir, "*.dat"))
        {
            var id = Path.GetFileNameWithoutExtension(payloadPath);
            // A failed payload whose item is pending or unknown is a leftover of an interrupted
            // transition.
            if (!_entries.TryGetValue(id, out var existing) || existing.State != SpoolState.Failed)
            {
                _logger.LogInformation("Recovery: removing orphaned failed payload {Path}", payloadPath);
                TryDelete(payloadPath);
            }
        }

        foreach (var sidecarPath in Directory.EnumerateFiles(RetentionDir, "*.json"))
        {
            var item = await ReadSidecarAsync(sidecarPath, cancellationToken);
            if (item is not null)
            {
                _retentionPending[item.Id] = item;
            }
        }

        // Done is indexed last, so the metadata pre-scan is ready before the first ingest.
        foreach (var sidecarPath in Directory.EnumerateFiles(DoneDir, "*.json"))
        {
            var item = await ReadSidecarAsync(sidecarPath, cancellationToken);
            if (item is not null)
            {
                IndexUploaded(item);
            }
        }
    }

    private SpoolEntry Get(string id, SpoolState expectedState)
    {
        SpoolEntry? entry;
        lock (_entries) _entries.TryGetValue(id, out entry);
        if (entry is null)
        {
            throw new InvalidOperationException($"Unknown spool item '{id}'.");
        }

        if (entry.State != expectedState)
        {
            throw new InvalidOperationException($"Spool item '{id}' is {entry.State}, expected {expectedState}.");
        }

        return entry;
    }

    private async Task CopyPayloadAsync(string sourcePath, string destinationPath, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(TmpDir);
        var tmpPath = Path.Combine(TmpDir, Path.GetRandomFileName());
        try
        {
            // The hash is discarded; the helper is used here only for its flushed, fresh-path
            // copy.
            await CopyWithHashAsync(sourcePath, tmpPath, cancellationToken);
        }
        catch
        {
            TryDelete(tmpPath);
            throw;
        }

        AfterDurableStep?.Invoke();
        // The move into the final name publishes the payload; the destination never holds a
        // partial file.
        File.Move(tmpPath, destinationPath, overwrite: true);
        AfterDurableStep?.Invoke();
    }

    /// <summary>
    /// Copies <paramref name="sourcePath"/> to <paramref name="destinationPath"/> (a fresh path) streaming through an incremental
    /// SHA-256, then flushes to disk. Returns the content hash and the number of bytes copied.
    /// </summary>
    private static async Task<(string Sha256, long CopiedBytes)> CopyWithHashAsync(string sourcePath, string destinationPath, CancellationToken cancellationToken)
    {
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        await using var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 80 * 1024, useAsync: true);
        // CreateNew makes the copy fail rather than append to or truncate an existing file at a
        // reused path.
        await using var destination = new FileStream(destinationPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, bufferSize: 80 * 1024, useAsync: true);

        var buffer = new byte[80 * 1024];
        long total = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
        {
            hasher.AppendData(buffer, 0, read);
            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            total += read;
        }

        // The flush reaches disk before the caller moves the file into place, so the move never
        // exposes unflushed data.
        destination.Flush(flushToDisk: true);
        return (Convert.ToHexStringLower(hasher.GetHashAndReset()), total);
    }

    /// <summary>
    /// Writes an item sidecar atomically (tmp/ file, flushed, then moved into place) so a crash never leaves a
    /// partially written sidecar behind at its final path.
    /// </summary>
    private void WriteSidecar(string destinationPath, SpoolItem item)
    {
        // This assumes tmp/ exists: RecoverAsync creates it at startup, and ingest and payload
        // copies recreate it.
        var tmpPath = Path.Combine(TmpDir, Path.GetRandomFileName());
        using (var stream = new FileStream(tmpPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, item, s_json);
            stream.Flush(flushToDisk: true);
        }

        File.Move(tmpPath, destinationPath, overwrite: true);
    }

    private static async Task<SpoolItem?> ReadSidecarAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            await using var stream = File.OpenRead(path);
            return await JsonSerializer.DeserializeAsync<SpoolItem>(stream, s_json, cancellationToken);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string MetadataKey(SpoolItem item)
        => MetadataKey(item.Environment, item.FileAgentId, item.RelativePath, item.SizeBytes, item.ModifiedUtc);

    /// <summary>
    /// UtcTicks makes equal instants with different offsets produce the same key. Newline
    /// separators keep the fields apart when a path contains other punctuation.
    /// </summary>
    private static string MetadataKey(string environment, string fileAgentId, string relativePath, long sizeBytes, DateTimeOffset modifiedUtc)
        => $"meta:{environment}\n{fileAgentId}\n{relativePath}\n{sizeBytes}\n{modifiedUtc.UtcTicks}";

    private static void TryDelete(string path)
    {
        try
        {
            // File.Delete does not throw when the file is missing; only an IOException, such as a
            // file in use, is swallowed here.
            File.Delete(path);
        }
        catch (IOException)
        {
            // Best-effort cleanup; recovery reconciles whatever is left on the next start.
        }
    }
}

/*
 * Drives FileAgentRuntime one step at a time. StartAsync seeds one device in an in-memory inbox,
 * opens a spool under a temporary root and initializes the runtime with watcher events off. As a
 * result, files are found only by ScanAllOnceAsync and sent only by ProcessUploadsOnceAsync.
 * ManualClock holds time still, so backoff and retention move only when a test advances it.
 * MemoryInbox records uploads, counts attempts, and can fail an ingest or run a hook inside it.
 * The last test exercises FolderWatcher on its own.
 */
using System.Net;
using FileHub.Oblatec;
using FileHub.Orchestration;
using FileHub.Spooling;
using FileHub.Watching;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace FileHub.Tests;

/// <summary>
/// Watching, spooling, uploading and retention through <see cref="FileAgentRuntime"/> as the hub joins it, with
/// an inbox held in memory and a clock the test moves.
/// </summary>
public sealed class FileAgentRuntimeTests : IAsyncLifetime
{
    /// <summary>
    /// The key of the single device in MemoryInbox.Devices, and the same id the seed gives the
    /// runtime, so GetFileAgentAsync finds it.
    /// </summary>
    private const string DeviceId = "hub-bench";
    private readonly string _root = Directory.CreateTempSubdirectory("filehub-runtime-").FullName;
    private readonly ManualClock _clock = new();
    private readonly MemoryInbox _inbox = new();
    private FileAgentRuntime _runtime = null!;
    private Spool _spool = null!;

    private string Folder => Path.Combine(_root, "watched");

    public Task InitializeAsync() => Task.CompletedTask;

    /// <summary>
    /// Each test calls this instead of InitializeAsync, because config, backoff and folder differ
    /// per test. Passing folder lets a test watch a path that does not exist yet.
    /// </summary>
    private async Task StartAsync(FileAgentConfig config, UploadBackoffPolicy? backoff = null, string? folder = null)
    {
        Directory.CreateDirectory(Folder);
        // The inbox's record is the effective config; settleMs 0 makes a scanned file ready at once.
        _inbox.Devices[DeviceId] = new DeviceDto { Config = config with { SettleMs = 0 }, Version = 1 };
        // The spool sits beside the watched folder under the same temporary root, so DisposeAsync
        // removes both.
        _spool = await Spool.CreateAsync(new SpoolOptions { RootPath = Path.Combine(_root, "spool") }, _clock, NullLogger<Spool>.Instance, default);
        _runtime = new FileAgentRuntime(_inbox, _spool, new FileAgentRuntimeOptions
        {
            Environment = "lab",
            Agents = [new FileAgentSeed { DeviceId = DeviceId, DeviceSerial = "bench", Port = "/watched", InitialConfig = config, FolderPath = folder ?? Folder }],
            Backoff = backoff ?? new UploadBackoffPolicy(),
            EnableWatcherEvents = false,
        }, _clock, NullLoggerFactory.Instance);
        await _runtime.InitializeAsync(default);
    }

    /// <summary>
    /// Writes a file under the watched folder, creating subfolders such as "sub" for "sub/run.csv",
    /// and returns its full path.
    /// </summary>
    private string Drop(string name, string content = "data")
    {
        string path = Path.Combine(Folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// Runs one scan and then one upload pass. The tests treat the returned count as the number of
    /// uploads that succeeded in that pass.
    /// </summary>
    private async Task<int> ScanAndUploadAsync()
    {
        await _runtime.ScanAllOnceAsync(default);
        return await _runtime.ProcessUploadsOnceAsync(default);
    }

    [Theory]
    [InlineData(AfterUploadAction.Leave, true, false)]
    [InlineData(AfterUploadAction.Move, false, true)]
    [InlineData(AfterUploadAction.Delete, false, false)]
    public async Task SettledFile_IsUploadedThenLeftMovedOrDeleted(AfterUploadAction action, bool inPlace, bool archived)
    {
        await StartAsync(new FileAgentConfig { AfterUpload = action });
        string file = Drop("sub/run.csv");

        Assert.Equal(1, await ScanAndUploadAsync());
        Assert.Equal(["sub/run.csv"], _inbox.Uploaded);
        Assert.Equal(inPlace, File.Exists(file));
        // Move keeps the relative path under the "uploaded" subfolder, so "sub/run.csv" lands at
        // "uploaded/sub/run.csv".
        Assert.Equal(archived, File.Exists(Path.Combine(Folder, "uploaded", "sub", "run.csv")));
        JournalEntry entry = Assert.Single(await _spool.Journal.ReadAllAsync(default));
        // "file-1" is the FileId MemoryInbox gives its first successful upload.
        Assert.Equal((JournalOutcome.Uploaded, "file-1"), (entry.Outcome, entry.FileId));
        Assert.Empty(_spool.GetRetentionPending());

        // The archive is never watched again, and a file left in place is not uploaded twice.
        Assert.Equal(0, await ScanAndUploadAsync());
    }

    [Fact]
    public async Task Move_SparesAFileChangedAfterItsUpload()
    {
        await StartAsync(new FileAgentConfig { AfterUpload = AfterUploadAction.Move });
        string file = Drop("run.csv", "first");
        await _runtime.ScanAllOnceAsync(default);
        // The hook runs inside the ingest, after the scan saw "first", so the file on disk no
        // longer matches the bytes that were sent.
        _inbox.BeforeIngest = () => File.WriteAllText(file, "second");

        Assert.Equal(1, await _runtime.ProcessUploadsOnceAsync(default));
        // The changed file must stay where it is, and no archive folder may appear.
        Assert.Equal("second", File.ReadAllText(file));
        Assert.False(Directory.Exists(Path.Combine(Folder, "uploaded")));
    }

    [Fact]
    public async Task Statuses_AreBlockedWithoutTheFolder_AndDegradedWithAFailure()
    {
        await StartAsync(new FileAgentConfig(), folder: Path.Combine(_root, "missing"));
        // The folder does not exist yet, so the agent starts Blocked.
        Assert.Equal(FileAgentState.Blocked, Assert.Single(_runtime.GetStatuses()).State);

        Directory.CreateDirectory(Path.Combine(_root, "missing"));
        FileAgentStatus status = Assert.Single(_runtime.GetStatuses());
        // Creating the folder is enough for GetStatuses to report Watching without a restart.
        // ConfigVersion 1 is the Version of the seeded DeviceDto.
        Assert.Equal((FileAgentState.Watching, 0, 1), (status.State, status.FailedCount, status.ConfigVersion));

        File.WriteAllText(Path.Combine(_root, "missing", "bad.csv"), "x");
        _inbox.Failure = new InboxRejectedException(HttpStatusCode.BadRequest, "no");
        // A 400 rejection counts as no upload. It moves the item to failed and turns the agent
        // Degraded.
        Assert.Equal(0, await ScanAndUploadAsync());
        status = Assert.Single(_runtime.GetStatuses());
        Assert.Equal((FileAgentState.Degraded, 1, 0), (status.State, status.FailedCount, status.PendingCount));
    }

    [Fact]
    public async Task RejectedUploadAndLostPayload_GoToFailed()
    {
        await StartAsync(new FileAgentConfig());
        Drop("refused.csv");
        // The 600-character body checks that a long error is still recorded. The test asserts only
        // that LastError names the status code.
        _inbox.Failure = new InboxRejectedException(HttpStatusCode.UnprocessableEntity, new string('x', 600));
        await ScanAndUploadAsync();
        SpoolEntry failed = Assert.Single(_spool.GetFailed());
        Assert.Contains("HTTP 422", failed.Item.LastError);
        // The failed payload is kept as spool/failed/<id>.dat, so the item can still be retried.
        Assert.True(File.Exists(Path.Combine(_root, "spool", "failed", failed.Id + ".dat")));
        Assert.Equal(JournalOutcome.Failed, Assert.Single(await _spool.Journal.ReadAllAsync(default)).Outcome);

        // Retried by the operator, it uploads.
        _inbox.Failure = null;
        // Retry puts the item back in pending. With Failure cleared, the next pass uploads it.
        await _spool.RetryAsync(failed.Id, default);
        Assert.Equal(1, await _runtime.ProcessUploadsOnceAsync(default));

        Drop("lost.csv");
        await _runtime.ScanAllOnceAsync(default);
        // Deleting the spool's payload makes MemoryInbox throw InboxPayloadMissingException. The
        // test expects this to fail the item with "missing" in its error.
        File.Delete(Assert.Single(_spool.GetPending()).PayloadPath);
        await _runtime.ProcessUploadsOnceAsync(default);
        Assert.Contains("missing", Assert.Single(_spool.GetFailed()).Item.LastError);
    }

    [Fact]
    public async Task UnreachableInbox_IsRetriedAfterTheBackoff_ThenExhausted()
    {
        await StartAsync(new FileAgentConfig());
        Drop("later.csv");
        _inbox.Failure = new InboxUnavailableException("down");
        await ScanAndUploadAsync();
        SpoolEntry pending = Assert.Single(_spool.GetPending());
        // An unavailable inbox is a retryable failure, so after one attempt the item stays
        // pending.
        Assert.Equal((1, "down"), (pending.Item.Attempts, pending.Item.LastError));

        // Not due again until the backoff has passed.
        await _runtime.ProcessUploadsOnceAsync(default);
        // Attempts counts every call to IngestAsync, so a count that is still 1 shows the item was
        // not yet due.
        Assert.Equal(1, _inbox.Attempts);
        for (int attempt = 2; attempt <= SpoolUploader.MaxAttempts; attempt++)
        {
            // One hour of clock time is taken to cover each backoff step of the default policy.
            // Each pass therefore makes one more attempt until MaxAttempts is reached.
            _clock.Advance(TimeSpan.FromHours(1));
            await _runtime.ProcessUploadsOnceAsync(default);
        }
        Assert.Equal(SpoolUploader.MaxAttempts, _inbox.Attempts);
        Assert.Empty(_spool.GetPending());
        Assert.StartsWith("Retries exhausted", Assert.Single(_spool.GetFailed()).Item.LastError);
    }

    [Fact]
    public async Task ReceiptConfigVersion_SyncsTheConfigAndRebuildsTheWatcher()
    {
        await StartAsync(new FileAgentConfig());
        Drop("first.txt");
        // The inbox now holds version 2, which includes only *.csv. The next receipt reports
        // configVersion 2, which should make the runtime fetch that config.
        _inbox.Devices[DeviceId] = new DeviceDto { Config = new FileAgentConfig { Include = ["*.csv"], SettleMs = 0 }, Version = 2 };
        _inbox.ConfigVersion = 2;
        // first.txt was spooled under the old config and still uploads. The new Include applies
        // only after this receipt.
        Assert.Equal(1, await ScanAndUploadAsync());
        Assert.Equal(["*.csv"], _runtime.GetConfig(DeviceId).Include);

        Drop("second.txt");
        Drop("third.csv");
        Assert.Equal(1, await ScanAndUploadAsync());
        // second.txt no longer matches, so only third.csv follows.
        Assert.Equal(["first.txt", "third.csv"], _inbox.Uploaded);
    }

    [Fact]
    public async Task ArchiveSweep_AgesFilesFromTheirMove_AndPrunesMarkers()
    {
        await StartAsync(new FileAgentConfig { AfterUpload = AfterUploadAction.Move, RetentionDays = 2 });
        string file = Drop("old.csv");
        // The file is backdated 30 days. If age were measured from the write time, the first sweep
        // would delete the archived copy.
        File.SetLastWriteTimeUtc(file, _clock.GetUtcNow().UtcDateTime.AddDays(-30));
        await ScanAndUploadAsync();
        string archived = Path.Combine(Folder, "uploaded", "old.csv");
        Assert.Single(_spool.GetUploaded());

        await _runtime.SweepRetentionOnceAsync(default);
        Assert.True(File.Exists(archived));
        // The file left the watched folder, so its uploaded marker goes: the same file dropped again uploads again.
        Assert.Empty(_spool.GetUploaded());

        // Three days after the move exceeds RetentionDays 2, so this sweep removes the archived
        // file.
        _clock.Advance(TimeSpan.FromDays(3));
        await _runtime.SweepRetentionOnceAsync(default);
        Assert.False(File.Exists(archived));
    }

    [Fact]
    public async Task Watcher_HandsOnTheRestOfABatch_WhenAHandoffIsCancelledWithoutShutdown()
    {
        Drop("a.csv");
        Drop("b.csv");
        List<string> handed = [];
        // A handoff that gives up on its own (a timeout, say) is not a shutdown.
        using FolderWatcher watcher = new(new FileAgentWatchOptions { Folder = Folder, Settle = TimeSpan.Zero, EnableEvents = false },
            (file, _) =>
            {
                handed.Add(file.RelativePath);
                // The first handoff fails with TaskCanceledException while the scan's own token is
                // not cancelled.
                return handed.Count == 1 ? Task.FromException(new TaskCanceledException("timed out")) : Task.CompletedTask;
            }, _clock, NullLogger<FolderWatcher>.Instance);

        await watcher.ScanOnceAsync(default);
        await watcher.ScanOnceAsync(default);

        // There are three handoffs. The first scan hands over a, which fails, and b. The second
        // scan hands over only a, the one file that was not taken.
        Assert.Equal(3, handed.Count);
        Assert.Equal(["a.csv", "b.csv"], handed.Distinct().Order());
    }

    public async Task DisposeAsync()
    {
        // _runtime is null when a test never called StartAsync, as in the watcher test.
        if (_runtime is not null) await _runtime.DisposeAsync();
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// A TimeProvider that starts at the real current time and moves only through Advance.
    /// </summary>
    private sealed class ManualClock : TimeProvider
    {
        private DateTimeOffset _now = DateTimeOffset.UtcNow;

        public override DateTimeOffset GetUtcNow() => _now;

        public void Advance(TimeSpan by) => _now += by;
    }

    /// <summary>An inbox in memory: it keeps device records and answers uploads, or fails them as told.</summary>
    private sealed class MemoryInbox : IInboxClient
    {
        public Dictionary<string, DeviceDto> Devices { get; } = [];
        public List<string> Uploaded { get; } = [];
        /// <summary>
        /// When set, every ingest throws it after the payload check, so a missing payload is
        /// reported in its place.
        /// </summary>
        public Exception? Failure { get; set; }
        public Action? BeforeIngest { get; set; }
        /// <summary>
        /// Copied into each receipt. Null means the receipt carries no config version.
        /// </summary>
        public int? ConfigVersion { get; set; }
        public int Attempts { get; private set; }

        public string HubName => "hub";

        public Task RegisterHubAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public Task UpsertFileAgentAsync(string id, string deviceSerial, string port, string status, FileAgentConfig initialConfig, CancellationToken cancellationToken) =>
            Task.CompletedTask;

        public Task<DeviceDto> GetFileAgentAsync(string deviceId, CancellationToken cancellationToken) => Task.FromResult(Devices[deviceId]);

        /// <summary>
        /// The steps run in this order: count the attempt, run the hook, check the payload, throw
        /// Failure, then record the upload. Only successes number the FileId, so the second success
        /// gets "file-2".
        /// </summary>
        public Task<IngestReceipt> IngestAsync(SpoolItem item, string payloadPath, CancellationToken cancellationToken)
        {
            Attempts++;
            BeforeIngest?.Invoke();
            // As the real client does when it opens the payload.
            if (!File.Exists(payloadPath))
                throw new InboxPayloadMissingException(item.RelativePath, payloadPath, new FileNotFoundException());
            if (Failure is not null) throw Failure;
            Uploaded.Add(item.RelativePath);
            return Task.FromResult(new IngestReceipt { FileId = $"file-{Uploaded.Count}", ConfigVersion = ConfigVersion });
        }
    }
}

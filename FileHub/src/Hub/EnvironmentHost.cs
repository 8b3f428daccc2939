using FileHub.Orchestration;
using FileHub.Oblatec;
using FileHub.Spooling;
using Microsoft.Extensions.Logging;

namespace FileHub.Hub;

/// <summary>
/// One environment's runtime slice inside the hub: its own <see cref="Spool"/>, its <see cref="FileAgentRuntime"/>,
/// the <see cref="IInboxClient"/> connection and the upload backoff policy.
/// </summary>
public sealed class EnvironmentHost : IAsyncDisposable
{
    private readonly HttpClient _http;
    /// <summary>Cancelled by disposal, so a connect still in flight gives up instead of starting a runtime.</summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>One connect at a time; disposal waits for it, so the runtime it may set is disposed too.</summary>
    private readonly SemaphoreSlim _connecting = new(1, 1);

    /// <summary>
    /// Private: instances come only from a factory inside this class; Runtime and Client start null
    /// and Connected false.
    /// </summary>
    private EnvironmentHost(EnvironmentRecord record, Spool spool, HttpClient http, UploadBackoffPolicy backoff)
    {
        Record = record;
        Spool = spool;
        _http = http;
        Backoff = backoff;
    }

    /// <summary>Makes the environment's host with its own spool under <c>&lt;DataDir&gt;/spool/&lt;slug&gt;</c>; it is not connected yet.</summary>
    public static async Task<EnvironmentHost> CreateAsync(
        EnvironmentRecord record, string dataDir, TimeProvider clock, ILoggerFactory loggerFactory, CancellationToken cancellationToken)
    {
        Spool spool = await Spool.CreateAsync(
            new SpoolOptions { RootPath = Path.Combine(dataDir, "spool", record.Slug) },
            clock, loggerFactory.CreateLogger<Spool>(), cancellationToken);
        return new EnvironmentHost(record, spool, new HttpClient(), new UploadBackoffPolicy());
    }

    /// <summary>
    /// Registers the hub and its file agents with the environment's inbox and starts watching and uploading. An
    /// inbox that is down or refuses the hub leaves the host not connected, to be tried again later.
    /// </summary>
    public async Task<bool> ConnectAsync(
        string hubName, ISecretStore secrets, DropRootPaths paths, TimeProvider clock, ILoggerFactory loggerFactory,
        CancellationToken cancellationToken)
    {
        using var connecting = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
        await _connecting.WaitAsync(connecting.Token);
        try
        {
            if (Connected) return true;
            InboxClient client = new(
                _http,
                new InboxClientOptions
                {
                    // A trailing slash keeps a path in the environment's URL when the API paths are resolved under it.
                    BaseAddress = new Uri(Record.Url.TrimEnd('/') + "/"),
                    // Read per request, so a replaced key or a FILEHUB_APIKEY_ variable takes effect at once.
                    ApiKeyProvider = () => secrets.TryGet(Record.Slug) ?? "",
                    HubName = hubName,
                },
                clock,
                loggerFactory.CreateLogger<InboxClient>());
            FileAgentRuntime runtime = new(
                client,
                Spool,
                new FileAgentRuntimeOptions
                {
                    Environment = Record.Slug,
                    Backoff = Backoff,
                    Agents = Record.FileAgents.Select(agent => new FileAgentSeed
                    {
                        DeviceId = DeviceIdFor(hubName, agent.Name),
                        DeviceSerial = DeviceSerialFor(agent.Name),
                        Port = paths.ToDisplay(agent.Folder),
                        InitialConfig = (agent.Config ?? new FileAgentConfig()) with
                        {
                            Folder = paths.ToDisplay(agent.Folder),
                            Environment = Record.Slug,
                        },
                        FolderPath = agent.Folder,
                    }).ToList(),
                },
                clock,
                loggerFactory);
            try
            {
                await runtime.InitializeAsync(connecting.Token);
            }
            catch (Exception ex) when (ex is InboxUnavailableException or InboxRejectedException)
            {
                loggerFactory.CreateLogger<EnvironmentHost>().LogWarning(
                    "Environment {Slug}: cannot connect to {Url}: {Error}", Record.Slug, Record.Url, ex.Message);
                await runtime.DisposeAsync();
                return false;
            }
            catch
            {
                await runtime.DisposeAsync();
                throw;
            }

            runtime.Start(CancellationToken.None);
            Client = client;
            Runtime = runtime;
            Connected = true;
            return true;
        }
        finally
        {
            _connecting.Release();
        }
    }

    public EnvironmentRecord Record { get; }
    public Spool Spool { get; }
    public UploadBackoffPolicy Backoff { get; }
    public FileAgentRuntime? Runtime { get; private set; }
    public IInboxClient? Client { get; private set; }
    public bool Connected { get; private set; }

    /// <summary>The server device id for one of an environment's agents: <c>{hubName}-{deviceSerial}</c>.</summary>
    public static string DeviceIdFor(string hubName, string agentName) => hubName + "-" + DeviceSerialFor(agentName);

    /// <summary>The agent name, trimmed, with each run of whitespace replaced by a hyphen.</summary>
    public static string DeviceSerialFor(string agentName) => System.Text.RegularExpressions.Regex.Replace(agentName.Trim(), @"\s+", "-");

    public async ValueTask DisposeAsync()
    {
        await _lifetime.CancelAsync();
        await _connecting.WaitAsync();
        // The runtime is disposed before the HttpClient it may still be using.
        if (Runtime is not null) await Runtime.DisposeAsync();
        _http.Dispose();
    }
}

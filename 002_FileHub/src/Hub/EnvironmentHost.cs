using FileHub.Orchestration;
using FileHub.Oblatec;
using FileHub.Spooling;

namespace FileHub.Hub;

/// <summary>
/// One environment's runtime slice inside the hub: its own <see cref="Spool"/>, its <see cref="FileAgentRuntime"/>,
/// the <see cref="IInboxClient"/> connection and the upload backoff policy.
/// </summary>
public sealed class EnvironmentHost : IAsyncDisposable
{
    private readonly HttpClient _http;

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
        // The runtime is disposed before the HttpClient it may still be using.
        if (Runtime is not null) await Runtime.DisposeAsync();
        _http.Dispose();
    }
}

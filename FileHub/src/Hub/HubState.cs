using FileHub.Oblatec;

namespace FileHub.Hub;

/// <summary>
/// The hub's persisted registrations, the content of <c>&lt;DataDir&gt;/hub.json</c>. API keys are never part of
/// it: they live in the <see cref="ISecretStore"/>.
/// </summary>
public sealed record HubState
{
    public IReadOnlyList<EnvironmentRecord> Environments { get; init; } = [];
}

/// <summary>One registered environment: an instrument inbox the hub uploads to.</summary>
public sealed record EnvironmentRecord
{
    public required string Name { get; init; }

    /// <summary>The key of the environment everywhere else: secret store, spool folder, API routes.</summary>
    public required string Slug { get; init; }

    public required string Url { get; init; }

    /// <summary>When the API key was last set, shown so the operator can tell a stale key.</summary>
    public DateTimeOffset KeySetUtc { get; init; }

    public IReadOnlyList<FileAgentRecord> FileAgents { get; init; } = [];
}

/// <summary>A watched folder of an environment.</summary>
public sealed record FileAgentRecord
{
    public required string Name { get; init; }

    /// <summary>The absolute folder; the page shows it through <see cref="DropRootPaths.ToDisplay"/>.</summary>
    public required string Folder { get; init; }

    /// <summary>
    /// The config the agent was added with, sent as its initial device record; null takes the defaults. The
    /// inbox's record wins once it exists.
    /// </summary>
    public FileAgentConfig? Config { get; init; }
}

namespace FileHub.Orchestration;

/// <summary>The settings of one environment's <see cref="FileAgentRuntime"/>.</summary>
public sealed record FileAgentRuntimeOptions
{
    /// <summary>The environment every spooled item of this runtime is filed under.</summary>
    public required string Environment { get; init; }

    public IReadOnlyList<FileAgentSeed> Agents { get; init; } = [];

    public UploadBackoffPolicy Backoff { get; init; } = new();

    /// <summary>How often the uploader looks at the spool when nothing wakes it.</summary>
    public TimeSpan UploaderWakeInterval { get; init; } = TimeSpan.FromSeconds(30);

    public bool EnableWatcherEvents { get; init; } = true;

    /// <summary>How often a blocked folder is tried again.</summary>
    public TimeSpan WatcherRetryInterval { get; init; } = TimeSpan.FromSeconds(30);

    public TimeSpan RetentionSweepInterval { get; init; } = TimeSpan.FromHours(1);

    /// <summary>How often the device records are read while an agent has debug on.</summary>
    public TimeSpan DebugPollInterval { get; init; } = TimeSpan.FromSeconds(10);
}

namespace FileHub.Watching;

/// <summary>
/// The immutable settings of one watched folder, after the configured defaults are applied.
/// </summary>
public sealed record FileAgentWatchOptions
{
    /// <summary>
    /// The folder to watch, recursively.
    /// </summary>
    public required string Folder { get; init; }

    /// <summary>
    /// The glob patterns a file must match to be handed downstream. Empty means no include filter.
    /// </summary>
    public IReadOnlyList<string> Include { get; init; } = [];

    /// <summary>
    /// The glob patterns that keep a file out of the watched set.
    /// </summary>
    public IReadOnlyList<string> Ignore { get; init; } =
        [
            "~$*",
            "*.tmp",
            "*.partial"
        ];

    /// <summary>
    /// How long a file's name, size, and timestamps must hold still before it is handed
    /// downstream. Restarted by every change, so a file is handed over only after it has been
    /// quiet for at least this long.
    /// </summary>
    public TimeSpan Settle { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// The interval between rescans of the whole tree; the safety net beneath the filesystem
    /// events.
    /// </summary>
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Whether to register a <see cref="System.IO.FileSystemWatcher"/>. Off, files are noticed
    /// only by the rescan loop.
    /// </summary>
    public bool EnableEvents { get; init; } = true;
}

namespace FileHub.Watching;

/// <summary>
/// One file the watcher has judged ready to be handed downstream.
/// </summary>
public sealed record ReadyFile
{
    /// <summary>
    /// The file's full path: the watched folder combined with the relative path.
    /// </summary>
    public required string AbsolutePath { get; init; }

    /// <summary>
    /// The file's path under the watched folder, always forward-slash separated.
    /// </summary>
    public required string RelativePath { get; init; }

    /// <summary>
    /// The size the file had when the judgement concluded it had stopped changing.
    /// </summary>
    public required long SizeBytes { get; init; }

    /// <summary>
    /// The file's creation time in UTC.
    /// </summary>
    public required DateTimeOffset CreatedUtc { get; init; }

    /// <summary>
    /// The file's last-write time in UTC.
    /// </summary>
    public required DateTimeOffset ModifiedUtc { get; init; }
}

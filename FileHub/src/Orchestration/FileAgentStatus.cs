namespace FileHub.Orchestration;

/// <summary>One File Agent's state as <see cref="FileAgentRuntime.GetStatuses"/> reports it.</summary>
public sealed record FileAgentStatus
{
    public required string DeviceId { get; init; }
    public required string Folder { get; init; }
    public required FileAgentState State { get; init; }
    public int PendingCount { get; init; }
    public int FailedCount { get; init; }
    public bool Debug { get; init; }
    public int ConfigVersion { get; init; }
}

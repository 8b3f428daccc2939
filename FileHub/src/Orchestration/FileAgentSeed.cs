using FileHub.Oblatec;

namespace FileHub.Orchestration;

/// <summary>What the hub knows of one File Agent before the inbox has answered for it.</summary>
public sealed record FileAgentSeed
{
    /// <summary>The inbox device id, <c>{hubName}-{deviceSerial}</c>.</summary>
    public required string DeviceId { get; init; }

    public required string DeviceSerial { get; init; }

    /// <summary>The folder as the operator sees it; the inbox shows it as the device's port.</summary>
    public required string Port { get; init; }

    /// <summary>Sent with the upsert; the inbox keeps its own record once it has one.</summary>
    public required FileAgentConfig InitialConfig { get; init; }

    /// <summary>The absolute folder the agent watches.</summary>
    public required string FolderPath { get; init; }
}

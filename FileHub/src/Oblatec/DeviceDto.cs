using System.Text.Json.Serialization;

namespace FileHub.Oblatec;

/// <summary>
/// The inbox's device record of one File Agent, as <c>GET api/instrument/device/{id}</c> answers it (web JSON
/// names). Its config is the agent's effective config; the version changes whenever the config does.
/// </summary>
public sealed record DeviceDto
{
    [JsonPropertyName("properties")]
    public FileAgentConfig? Config { get; init; }

    public int Version { get; init; }

    /// <summary>While on, the hub polls the record so a change is picked up mid-file.</summary>
    public bool Debug { get; init; }
}

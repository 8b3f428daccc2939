/*
 * Data records for spooled uploads: an ingest request describing a source file, the result of
 * ingesting it, and a spool entry that pairs an item's metadata with a payload file path.
 * SpoolItem is the JSON form, with explicit camelCase property names, and its identity is derived
 * from its content rather than stored.
 */
using System.Text.Json.Serialization;

namespace FileHub.Spooling;

public sealed record SpoolEntry
{
    public required string Id { get; init; }
    public required SpoolState State { get; init; }
    public required SpoolItem Item { get; init; }
    public required string PayloadPath { get; init; }
}

public sealed record IngestResult(IngestOutcome Outcome, SpoolEntry? Entry);

public sealed record IngestRequest
{
    public required string SourcePath { get; init; }
    public required string SourceFolder { get; init; }
    public required string FileAgentId { get; init; }
    public required string Environment { get; init; }
    public required string RelativePath { get; init; }
    public required DateTimeOffset CreatedUtc { get; init; }
    public required DateTimeOffset ModifiedUtc { get; init; }
}

public sealed record SpoolItem
{
    [JsonPropertyName("fileAgentID")]
    public required string FileAgentId { get; init; }

    [JsonPropertyName("environment")]
    public required string Environment { get; init; }

    [JsonPropertyName("relativePath")]
    public required string RelativePath { get; init; }

    [JsonPropertyName("sourceFolder")]
    public string? SourceFolder { get; init; }

    [JsonPropertyName("sha256")]
    public required string Sha256 { get; init; }

    [JsonPropertyName("sizeBytes")]
    public required long SizeBytes { get; init; }

    [JsonPropertyName("createdUtc")]
    public required DateTimeOffset CreatedUtc { get; init; }

    [JsonPropertyName("modifiedUtc")]
    public required DateTimeOffset ModifiedUtc { get; init; }

    /// <summary>
    /// Attempts is not required, so it is zero when the JSON omits it.
    /// </summary>
    [JsonPropertyName("attempts")]
    public int Attempts { get; init; }

    [JsonPropertyName("lastAttemptUtc")]
    public DateTimeOffset? LastAttemptUtc { get; init; }

    [JsonPropertyName("lastError")]
    public string? LastError { get; init; }

    /// <summary>
    /// Id is not serialized; it is recomputed from the four identifying fields on each access, so
    /// changing any of them gives a different Id.
    /// </summary>
    [JsonIgnore]
    public string Id => ComputeId(Environment, FileAgentId, RelativePath, Sha256);

    public static string ComputeId(string environment, string fileAgentId, string relativePath, string sha256)
    {
        // The fields are joined with newlines and the UTF-8 bytes are hashed, so the same
        // environment, agent, path and content hash always give the same Id.
        var bytes = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes($"{environment}\n{fileAgentId}\n{relativePath}\n{sha256}"));

        // The 32-byte digest becomes 64 lowercase hex characters.
        return Convert.ToHexStringLower(bytes);
    }
}

using System.Text.Json.Serialization;

namespace FileHub.Spooling;

/// <summary>
/// One line of the journal file.
///
/// <para><c>fileId</c> is not assumed to be a GUID. <c>environment</c> may be null.</para>
/// </summary>
public sealed record JournalEntry
{
    [JsonPropertyName("when")]
    public required DateTimeOffset When { get; init; }

    [JsonPropertyName("environment")]
    public string? Environment { get; init; }

    [JsonPropertyName("fileAgent")]
    public required string FileAgent { get; init; }

    [JsonPropertyName("relativePath")]
    public required string RelativePath { get; init; }

    [JsonPropertyName("sha256")]
    public required string Sha256 { get; init; }

    /// <summary>
    /// The name is "fileID" with capital letters, unlike the other camel-case names, so readers of
    /// the journal must match it exactly.
    /// </summary>
    [JsonPropertyName("fileID")]
    public string? FileId { get; init; }

    /// <summary>
    /// The serialized form of the outcome depends on the enum's converter settings, which are not
    /// set on this property.
    /// </summary>
    [JsonPropertyName("outcome")]
    public required JournalOutcome Outcome { get; init; }
}

using System.Text.Json.Serialization;

namespace FileHub.Oblatec;

/// <summary>
/// The operator-tunable settings carried in a FileAgent's <c>properties</c>, serialized with camelCase names.
/// </summary>
public sealed record FileAgentConfig
{
    /// <remarks>
    /// The one field with no code default. Left null, it is omitted when written.
    /// </remarks>
    [JsonPropertyName("folder")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Folder { get; init; }

    /// <summary>
    /// An empty list is written as an empty array, never omitted, because only Folder and
    /// Environment carry the null-omission rule.
    /// </summary>
    [JsonPropertyName("include")]
    public IReadOnlyList<string> Include { get; init; } = Array.Empty<string>();

    [JsonPropertyName("ignore")]
    public IReadOnlyList<string> Ignore { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Minimum milliseconds since a file's latest observed change before it may be uploaded.
    /// </summary>
    [JsonPropertyName("settleMs")]
    public int SettleMs { get; init; } = 2000;

    /// <summary>
    /// No lower bound is enforced here; a zero or negative value is passed through as given.
    /// </summary>
    [JsonPropertyName("pollSeconds")]
    public int PollSeconds { get; init; } = 30;

    /// <summary>
    /// Written as the action's lowercase name (<c>leave</c>, <c>move</c>, <c>delete</c>), not a number.
    /// </summary>
    [JsonPropertyName("afterUpload")]
    public AfterUploadAction AfterUpload { get; init; }

    /// <summary>
    /// How long an uploaded payload is kept on local disk before it may be removed.
    /// </summary>
    [JsonPropertyName("retentionDays")]
    public int RetentionDays { get; init; } = 30;

    /// <summary>
    /// The environment this agent references. <c>null</c> omits the field when written.
    /// </summary>
    [JsonPropertyName("environment")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Environment { get; init; }
}

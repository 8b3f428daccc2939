namespace FileHub.Oblatec;

/// <summary>The inbox's answer to an accepted upload (<c>POST api/instrument/inbox</c>).</summary>
public sealed record IngestReceipt
{
    public string FileId { get; init; } = "";

    /// <summary>The version of this hub's device configs, when the inbox reports one; a change starts a config sync.</summary>
    public int? ConfigVersion { get; init; }
}

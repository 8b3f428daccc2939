namespace FileHub.Hub;

/// <summary>
/// Persists the API key of each environment, keyed by the environment slug.
/// </summary>
public interface ISecretStore
{
    /// <summary>
    /// The slug is the only key, so renaming an environment's slug orphans its stored key.
    /// </summary>
    void Set(string environmentSlug, string apiKey);

    string? TryGet(string environmentSlug);

    void Remove(string environmentSlug);
}

namespace FileHub.Hub;

/// <summary>
/// Wraps a persistent store: writes go to the inner store; reads prefer an environment variable
/// (<c>FILEHUB_APIKEY_&lt;SLUG_UPPER&gt;</c>) so operators can provision keys without the console UI.
/// Env-provided keys are registered with the redactor and never persisted.
/// </summary>
public sealed class EnvironmentVariableSecretStore : ISecretStore
{
    private readonly ISecretStore _persistent;
    private readonly SecretRedactor _redactor;

    public const string VariablePrefix = "FILEHUB_APIKEY_";

    public EnvironmentVariableSecretStore(ISecretStore persistent, SecretRedactor redactor)
    {
        _persistent = persistent;
        _redactor = redactor;
    }

    /// <inheritdoc />
    public void Set(string environmentSlug, string apiKey) => _persistent.Set(environmentSlug, apiKey);

    /// <inheritdoc />
    public void Remove(string environmentSlug) => _persistent.Remove(environmentSlug);

    /// <inheritdoc />
    public string? TryGet(string environmentSlug)
    {
        // Example: slug "lab-a" reads FILEHUB_APIKEY_LAB_A.
        string variable = VariablePrefix + environmentSlug.ToUpperInvariant().Replace('-', '_');
        var env = Environment.GetEnvironmentVariable(variable);
        // An empty variable counts as unset and falls through to the persistent store.
        if (env is { Length: > 0 })
        {
            // Env keys bypass the inner store's registration, so they are registered here.
            _redactor.Register(env);
            return env;
        }
        return _persistent.TryGet(environmentSlug);
    }
}

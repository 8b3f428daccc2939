namespace FileHub.Oblatec;

/// <summary>
/// Resolves this hub's name for cloud registration. <c>HUB_NAME</c> overrides; otherwise the hostname recorded in
/// <see cref="HostnameFilePath"/> is used, and failing that the machine's own name.
/// </summary>
public static class HubIdentity
{
    public const string EnvironmentVariable = "HUB_NAME";

    /// <summary>Where the recorded hostname is read from.</summary>
    public const string HostnameFilePath = "/etc/oblatec-hostname";

    /// <summary>Resolves the hub's name from the runtime environment.</summary>
    public static string Resolve() => Resolve(HostnameFilePath);

    /// <remarks>
    /// Split from <see cref="Resolve()"/> so the file fallback can be exercised against a path other than the real one.
    /// </remarks>
    internal static string Resolve(string hostnameFilePath)
    {
        // An empty or unset override falls through to the file, so setting the variable to an
        // empty string does not blank the name.
        var configured = Environment.GetEnvironmentVariable(EnvironmentVariable);
        if (!string.IsNullOrEmpty(configured))
            return configured;

        try
        {
            if (File.Exists(hostnameFilePath))
            {
                // Trimmed so a trailing newline in the file is not carried into the registered
                // name; a file holding only whitespace counts as empty and falls through.
                var fromFile = File.ReadAllText(hostnameFilePath).Trim();
                if (fromFile.Length > 0)
                    return fromFile;
            }
        }
        // An unreadable recorded hostname must not stop the hub resolving a name at all — the machine's own name is
        // still a valid identity.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        // Reached when the override is unset, the file is absent, empty or unreadable.
        return Environment.MachineName;
    }
}

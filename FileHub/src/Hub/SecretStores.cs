namespace FileHub.Hub;

/// <summary>
/// Secret store selection. Windows gets the DPAPI store; every other platform
/// gets the file store.
/// </summary>
public static class SecretStores
{
    public static ISecretStore CreatePersistent(string dataDir, SecretRedactor redactor)
    {
        // Both stores share the same "secrets" subfolder of the data directory.
        string directory = Path.Combine(dataDir, "secrets");
        return OperatingSystem.IsWindows()
            ? new DpapiSecretStore(directory, redactor)
            : new FileSecretStore(directory, redactor);
    }
}

/*
 * Keeps each environment's API key as plaintext in its own file under the given directory. Each
 * key is written through a temp file and, off Windows, given owner-only read/write mode. Set and
 * TryGet both register the key with the shared redactor.
 */
namespace FileHub.Hub;

/// <summary>
/// Cross-platform fallback: one plaintext file per environment (<c>&lt;slug&gt;.key</c>), owner-only perms
/// on POSIX. On Windows prefer <see cref="DpapiSecretStore"/>.
/// </summary>
public sealed class FileSecretStore : ISecretStore
{
    private readonly string _directory;
    private readonly SecretRedactor _redactor;

    public FileSecretStore(string directory, SecretRedactor redactor)
    {
        _directory = directory;
        _redactor = redactor;
    }

    /// <inheritdoc />
    public void Set(string environmentSlug, string apiKey)
    {
        _redactor.Register(apiKey);
        Directory.CreateDirectory(_directory);
        string path = PathFor(environmentSlug);
        string temp = path + ".tmp";
        File.WriteAllText(temp, apiKey);
        // The mode is set on the temp file before the move, so the key file already has the
        // restricted mode when it appears under its final name.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.Move(temp, path, overwrite: true);
    }

    /// <inheritdoc />
    public string? TryGet(string environmentSlug)
    {
        string path = PathFor(environmentSlug);
        if (!File.Exists(path)) return null;
        // The whole file content is returned untrimmed, so a trailing newline in the file becomes
        // part of the key.
        var key = File.ReadAllText(path);
        _redactor.Register(key);
        return key;
    }

    /// <inheritdoc />
    public void Remove(string environmentSlug)
    {
        string path = PathFor(environmentSlug);
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>
    /// Slug "prod" maps to "&lt;directory&gt;/prod.key".
    /// </summary>
    private string PathFor(string environmentSlug) => Path.Combine(_directory, environmentSlug + ".key");
}

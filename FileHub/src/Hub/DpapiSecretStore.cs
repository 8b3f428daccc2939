/*
 * Stores each environment's API key as its own file under the given directory. The key is
 * encrypted with Windows DPAPI at machine scope plus a constant entropy, and decrypted again on
 * read. Set and TryGet both register the plaintext key with the shared redactor, so a key passing
 * through the store either way gets redacted.
 */
using System.Security.Cryptography;
using System.Text;

namespace FileHub.Hub;

/// <summary>
/// Windows secret store: one file per environment, each the API key DPAPI-protected (LocalMachine) with a fixed
/// app entropy, so keys are encrypted at rest.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class DpapiSecretStore : ISecretStore
{
    /// <summary>
    /// Protect and Unprotect must use the same entropy, so changing these bytes makes every
    /// existing key file fail to decrypt.
    /// </summary>
    private static readonly byte[] s_entropy = Encoding.UTF8.GetBytes("Oblatec.FileHub.v1");
    private readonly string _directory;
    private readonly SecretRedactor _redactor;

    public DpapiSecretStore(string directory, SecretRedactor redactor)
    {
        _directory = directory;
        _redactor = redactor;
    }

    /// <inheritdoc />
    public void Set(string environmentSlug, string apiKey)
    {
        _redactor.Register(apiKey);
        Directory.CreateDirectory(_directory);
        // LocalMachine scope lets any process on this machine decrypt the file, not only the
        // account that wrote it.
        var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(apiKey), s_entropy, DataProtectionScope.LocalMachine);
        string path = PathFor(environmentSlug);
        // The key is written to a side file and then moved over the target, so a failed write
        // leaves the previous key file as it was.
        string temp = path + ".tmp";
        File.WriteAllBytes(temp, protectedBytes);
        File.Move(temp, path, overwrite: true);
    }

    /// <inheritdoc />
    public string? TryGet(string environmentSlug)
    {
        string path = PathFor(environmentSlug);
        if (!File.Exists(path)) return null;
        var key = Encoding.UTF8.GetString(
            ProtectedData.Unprotect(File.ReadAllBytes(path), s_entropy, DataProtectionScope.LocalMachine));
        // Registering on read covers keys that were stored by an earlier run of the process.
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
    /// The slug is used as the file name as is, so slug "prod" maps to
    /// "&lt;directory&gt;/prod.key.dpapi".
    /// </summary>
    private string PathFor(string environmentSlug) => Path.Combine(_directory, environmentSlug + ".key.dpapi");
}

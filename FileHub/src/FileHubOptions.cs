/*
 * Machine settings bound from the FileHub configuration section; any property left unset keeps the
 * default shown here.
 */
namespace FileHub;

/// <summary>Machine-level FileHub options. Drop roots live in the runtime hub.json.</summary>
public sealed record FileHubOptions
{
    /// <summary>
    /// Windows keeps data under the common application data folder; other platforms use a fixed
    /// directory.
    /// </summary>
    public static string DefaultDataDir() => OperatingSystem.IsWindows()
        ? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Oblatec", "FileHub")
        : "/var/lib/oblatec-file-hub";

    public string DataDir { get; init; } = DefaultDataDir();
    public string UiUrl { get; init; } = "http://127.0.0.1:17800";
    public IReadOnlyList<string> AllowedHosts { get; init; } = Array.Empty<string>();

    public string? DropRoot { get; init; }
}

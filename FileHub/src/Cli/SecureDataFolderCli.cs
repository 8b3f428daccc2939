using FileHub.Hub;

namespace FileHub.Cli;

/// <summary>
/// <c>file-hub secure-data-folder</c>: restricts the data folder to SYSTEM and
/// BUILTIN\Administrators. The data folder holds the hub credentials
/// (data\secrets\*), so it must not stay readable to standard users.
/// </summary>
public static class SecureDataFolderCli
{
    /// <summary>
    /// Exit code 2 marks an unsupported platform, matching usage errors elsewhere.
    /// </summary>
    public static int Run(FileHubOptions options, TextWriter output)
    {
        if (!OperatingSystem.IsWindows())
        {
            output.WriteLine("secure-data-folder is Windows-only.");
            return 2;
        }

        // Must run with rights to change the folder's ACL; afterwards standard users can no longer
        // read the stored keys.
        DataFolderAcl.Protect(options.DataDir);
        output.WriteLine($"Restricted {options.DataDir} to SYSTEM and Administrators.");
        return 0;
    }
}

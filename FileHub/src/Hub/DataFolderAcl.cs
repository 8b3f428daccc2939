using System.Security.AccessControl;
using System.Security.Principal;

namespace FileHub.Hub;

/// <summary>
/// Restricts the FileHub data folder to SYSTEM and the local Administrators, with no inherited ACEs.
/// Folders and files created under it inherit the rules.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class DataFolderAcl
{
    /// <summary>Who may keep the data folder: SYSTEM and the local Administrators group.</summary>
    public static IReadOnlyList<SecurityIdentifier> Trustees { get; } =
    [
        new(WellKnownSidType.LocalSystemSid, null),
        new(WellKnownSidType.BuiltinAdministratorsSid, null),
    ];

    public static void Protect(string dataDir)
    {
        var info = Directory.CreateDirectory(dataDir);
        var security = new DirectorySecurity();
        // Drops every inherited ACE so only the rules added below decide access to the folder.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var sid in Trustees)
            security.AddAccessRule(new FileSystemAccessRule(
                sid, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
        // Applied after the folder exists; CreateDirectory returns the existing folder if it is
        // already there, so rerunning reapplies the same rules.
        info.SetAccessControl(security);
    }
}

using System.Windows.Forms;

namespace FileHub.Tray;

/// <summary>
/// The start-up settings that the Windows Forms generator writes only for .NET 6+ Windows targets; written by
/// hand for net48.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

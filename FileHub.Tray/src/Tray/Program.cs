using System;
using System.Threading;
using System.Windows.Forms;

namespace FileHub.Tray;

public static class Program
{
    private const string SingleInstanceMutexName = @"Local\OblatecFileHubTray";

    [STAThread]
    public static void Main(string[] args)
    {
        var options = TrayLaunchOptions.Parse(args);
        // The mutex is held for the process lifetime by the using; a second launch in the same
        // session sees created as false.
        using var mutex = new Mutex(true, SingleInstanceMutexName, out var created);
        if (!created)
        {
            if (options.OpenConfiguration)
            {
                // Another instance is already running for this login session, so just
                // bring the page up, even while the service is itself still starting.
                using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                // Blocking here is acceptable because this instance has no UI and exits right
                // after.
                ConfigurationLauncher.OpenWhenReadyAsync(TrayUiUrl.Load(), http, CancellationToken.None).GetAwaiter().GetResult();
            }

            return;
        }

        ApplicationConfiguration.Initialize();
        Application.Run(new TrayApplicationContext(options));
    }
}

using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace FileHub.Tray;

/// <summary>
/// Opens the configuration page, optionally waiting for the service behind it to come up.
/// By the time the tray icon exists the page may still be down; waiting once at startup
/// means the first opening of the page does not race the service.
/// </summary>
public static class ConfigurationLauncher
{
    /// <summary>Opens <paramref name="uiUrl"/> in the default browser.</summary>
    public static void Open(System.Uri uiUrl)
    {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uiUrl.ToString()) { UseShellExecute = true });
    }

    /// <summary>
    /// Waits for the service at <paramref name="uiUrl"/> to answer, then opens it. The
    /// page is opened even if the service never answered within the allotted attempts.
    /// </summary>
    public static async Task OpenWhenReadyAsync(System.Uri uiUrl, HttpClient http, CancellationToken cancellationToken)
    {
        // The result is ignored on purpose: the page opens whether or not the service answered.
        await ServiceReadiness.WaitAsync(
            async ct =>
            {
                try
                {
                    // The status endpoint is probed instead of the page itself; the base URI ends
                    // in '/', so this appends rather than replaces.
                    using var response = await http.GetAsync(new System.Uri(uiUrl, "api/status"), ct);
                    return response.IsSuccessStatusCode;
                }
                catch (System.Exception exception) when (exception is HttpRequestException or TaskCanceledException)
                {
                    return false;
                }
            },
            Task.Delay,
            ServiceReadiness.DefaultAttempts,
            ServiceReadiness.DefaultInterval,
            cancellationToken);

        Open(uiUrl);
    }
}

using Microsoft.AspNetCore.Http;

namespace FileHub.Ui;

/// <summary>
/// Derives the dashboard's host allowlist from the hosts it actually listens on, rather than
/// hand-maintaining a parallel list that falls out of sync.
/// </summary>
public static class UiHostAllowlist
{
    /// <summary>
    /// Loopback names, the hub's own name, every non-wildcard bind host, plus the explicit
    /// <paramref name="extras"/>.
    /// </summary>
    public static HashSet<string> Build(string uiUrls, string hubName, IEnumerable<string> extras)
    {
        // Case-insensitive because Host headers are case-insensitive.
        var allow = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "localhost", "127.0.0.1", "[::1]", hubName, $"{hubName}.local",
        };

        // Every bind entry counts here, unlike the client URL, which uses only the first.
        foreach (var bind in uiUrls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // A wildcard host listens on every interface, which can be named by no Host header, so
            // it is excluded by the same shared list UiClientUrl uses.
            var host = BindingAddress.Parse(bind).Host;
            // Comparison is ordinal and case-sensitive in the wildcard set, which is harmless
            // since wildcards have no letters.
            if (!UiClientUrl.WildcardHosts.Contains(host)) allow.Add(host);
        }

        // Extras are added verbatim, so an empty string in them becomes an allowed value too.
        allow.UnionWith(extras);
        return allow;
    }
}

using System.Collections.Generic;
using System.Linq;

namespace FileHub.Ui;

/// <summary>
/// Derives the URL the status UI is served at from the service's <c>FileHub:UiUrl</c>.
/// A bind such as <c>http://*:17800</c> means "all interfaces", which is a useful bind
/// target and an unusable browsing target, because no client connects to <c>*</c>.
/// Browsing and probing go over loopback in that case.
/// </summary>
public static class UiClientUrl
{
    /// <summary>
    /// The hostnames a listener typically binds that mean "every interface" rather than a
    /// host anyone connects to. A bind to one of these is browsed and probed over loopback.
    /// </summary>
    public static readonly ISet<string> WildcardHosts = new HashSet<string>(["*", "+", "0.0.0.0", "[::]"], System.StringComparer.Ordinal);

    /// <summary>
    /// Converts a listener bind URL into a URL clients can actually use.
    /// <code>http://*:17800/</code> becomes <c>http://127.0.0.1:17800/</c>.
    /// Concrete hosts such as <c>http://192.168.1.5:17800/</c> and
    /// <c>http://[fd12::1]:17800/</c> are kept unchanged.
    /// </summary>
    public static System.Uri FromBindUrls(string uiUrls)
    {
        var bind = uiUrls.Split(';').Select(entry => entry.Trim()).FirstOrDefault(entry => entry.Length > 0)
            ?? throw new System.FormatException("FileHub:UiUrl is empty.");

        var schemeEnd = bind.IndexOf("://", System.StringComparison.Ordinal);
        // Zero is rejected too, so "://host" with an empty scheme fails here rather than producing
        // a relative URI.
        if (schemeEnd <= 0)
        {
            throw new System.FormatException($"FileHub:UiUrl entry '{bind}' has no scheme.");
        }
        var scheme = bind[..schemeEnd];
        var rest = bind[(schemeEnd + 3)..];

        // Peel the path off first: a colon can legitimately appear inside it ("/a:b/").
        var path = string.Empty;
        var pathStart = rest.IndexOf('/');
        if (pathStart >= 0)
        {
            path = rest[pathStart..];
            rest = rest[..pathStart];
        }

        // Now only host and port remain. An IPv6 literal is bracketed, so the port
        // separator is the ':' that follows ']', never one inside the literal itself.
        int portStart;
        if (rest.StartsWith('['))
        {
            // Searching for "]:" rather than "]" means a bracketed literal with no port keeps the
            // whole text as host, brackets included, so "[::]" still matches the wildcard set.
            var close = rest.IndexOf("]:", System.StringComparison.Ordinal);
            portStart = close >= 0 ? close + 1 : -1;
        }
        else
        {
            // LastIndexOf splits "*:17800" into "*" and ":17800"; the port keeps its colon so it
            // can be appended directly.
            portStart = rest.LastIndexOf(':');
        }

        var host = portStart >= 0 ? rest[..portStart] : rest;
        var port = portStart >= 0 ? rest[portStart..] : string.Empty;

        if (WildcardHosts.Contains(host))
        {
            host = "127.0.0.1";
        }

        // The path is normalised to exactly one trailing slash so relative URIs like "api/status"
        // resolve beneath it instead of replacing its last segment.
        return new System.Uri($"{scheme}://{host}{port}{path.TrimEnd('/')}/");
    }
}

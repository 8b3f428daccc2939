namespace FileHub.Ui;

/// <summary>
/// Derives the dashboard URL to *open*, as distinct from the URLs to *bind*.
///
/// <c>FileHub:UiUrl</c> is a bind list; only its first entry is used here, and a wildcard host is
/// replaced with loopback so that a client can actually open it.
/// </summary>
public static class UiClientUrl
{
    /// <summary>
    /// Bind-side wildcards. They listen on every interface, but a client cannot open or trust them -
    /// the opened URL therefore uses loopback.
    /// </summary>
    public static readonly IReadOnlySet<string> WildcardHosts = new HashSet<string>(["*", "+", "0.0.0.0", "[::]"], StringComparer.Ordinal);

    /// <summary>
    /// Throws <see cref="FormatException"/> when there is no usable entry. Any <c>/path</c> suffix
    /// is kept: an app served under a prefix needs it in the opened URL, and dropping it would
    /// silently point the user at the wrong page.
    /// </summary>
    public static Uri FromBindUrls(string uiUrls)
    {
        var first = uiUrls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                          .FirstOrDefault()
            ?? throw new FormatException("FileHub:UiUrl is empty.");

        var schemeEnd = first.IndexOf("://", StringComparison.Ordinal);
        if (schemeEnd <= 0)
            throw new FormatException($"FileHub:UiUrl entry '{first}' has no scheme.");

        var scheme = first[..schemeEnd];
        var authorityAndPath = first[(schemeEnd + 3)..];
        var pathStart = authorityAndPath.IndexOf('/');
        var path = pathStart < 0 ? string.Empty : authorityAndPath[pathStart..];
        var authority = pathStart < 0 ? authorityAndPath : authorityAndPath[..pathStart];

        // The port separator is the last colon, except for bracketed IPv6 which ends at "]:" instead.
        var colon = authority.StartsWith('[')
            ? authority.IndexOf("]:", StringComparison.Ordinal) is var cut and >= 0 ? cut + 1 : -1
            : authority.LastIndexOf(':');

        var host = colon < 0 ? authority : authority[..colon];
        // The port keeps its leading colon, so it can be appended directly and an absent port adds
        // nothing.
        var port = colon < 0 ? string.Empty : authority[colon..];

        if (WildcardHosts.Contains(host)) host = "127.0.0.1";

        // The trailing slash is normalised to exactly one, e.g. "/ui//" and "/ui" both become
        // "/ui/", so relative links resolve under the prefix.
        return new Uri($"{scheme}://{host}{port}{path.TrimEnd('/')}/");
    }
}

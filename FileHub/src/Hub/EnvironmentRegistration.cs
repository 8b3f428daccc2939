/*
 * Checks the name, URL and API key given for a new environment and builds its record, without
 * touching files or the network. CreateRecord trims the name and derives a slug. It refuses an
 * empty slug or one that clashes with an existing environment's, then normalizes the URL and
 * checks the key. The first failing check throws HubValidationException.
 */
namespace FileHub.Hub;

/// <summary>
/// Pure validation for adding an environment: returns the normalized record (no IO).
/// </summary>
public static class EnvironmentRegistration
{
    /// <summary>Rejects a blank key or one under 8 characters (a truncated paste).</summary>
    public static void ValidateApiKey(string apiKey)
    {
        if (string.IsNullOrWhiteSpace(apiKey)) throw new HubValidationException("Paste an API key.");
        const int minimum = 8;
        // The length is counted after trimming, so padding spaces cannot lift a short key past the
        // minimum.
        if (apiKey.Trim().Length < minimum)
            throw new HubValidationException($"An API key is at least {minimum} characters - paste the full key.");
    }

    public static EnvironmentRecord CreateRecord(HubState state, string name, string url, string apiKey, DateTimeOffset now)
    {
        name = name.Trim();
        string slug = Slugify(name);
        if (slug.Length == 0) throw new HubValidationException("Enter a name.");
        // Existing slugs are compared ignoring case, so a stored slug in any case still counts as
        // a clash.
        if (state.Environments.Any(e => string.Equals(e.Slug, slug, StringComparison.OrdinalIgnoreCase)))
            throw new HubValidationException($"An environment named '{name}' already exists.");
        string normalizedUrl = ValidateUrl(url);
        // The key is only checked here; the returned record carries KeySetUtc but not the key
        // itself.
        ValidateApiKey(apiKey);

        return new EnvironmentRecord { Name = name, Slug = slug, Url = normalizedUrl, KeySetUtc = now };
    }

    public static string ValidateUrl(string url)
    {
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https"))
            throw new HubValidationException("Enter an absolute http(s) URL.");
        return uri.ToString();
    }

    /// <summary>Lowercase alphanumerics, with each run of other characters collapsed to a single hyphen.</summary>
    public static string Slugify(string name)
    {
        var builder = new System.Text.StringBuilder(name.Length);
        // Starting as if a hyphen was just written keeps leading non-alphanumerics from producing
        // a hyphen.
        bool lastHyphen = true;
        foreach (char c in name)
        {
            if (char.IsLetterOrDigit(c)) { builder.Append(char.ToLowerInvariant(c)); lastHyphen = false; }
            else if (!lastHyphen) { builder.Append('-'); lastHyphen = true; }
        }
        // For " My Env!! 2 " the builder holds "my-env-2-", and the trailing hyphen is trimmed to
        // give "my-env-2".
        return builder.ToString().TrimEnd('-');
    }
}

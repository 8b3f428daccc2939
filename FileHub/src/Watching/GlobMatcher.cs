using System.Text.RegularExpressions;

namespace FileHub.Watching;

/// <summary>
/// Matches relative file paths against glob patterns: <c>*</c> and <c>?</c> do not cross
/// directory separators, <c>**</c> does. A pattern containing no separator is also tested
/// against the bare file name, so <c>*.tmp</c> matches at any depth. Matching is
/// case-insensitive, as on the Windows filesystem the agent watches.
/// </summary>
public sealed class GlobMatcher
{
    private readonly IReadOnlyList<Regex> _namePatterns;
    private readonly IReadOnlyList<Regex> _pathPatterns;

    public GlobMatcher(IEnumerable<string> patterns)
    {
        var name = new List<Regex>();
        var path = new List<Regex>();
        foreach (var pattern in patterns)
        {
            var normalized = pattern.Replace('\\', '/');
            (normalized.Contains('/') ? path : name).Add(Compile(normalized));
        }

        _namePatterns = name;
        _pathPatterns = path;
    }

    /// <summary>
    /// Whether <paramref name="relativePath"/> — always forward-slash separated — matches any
    /// of the patterns.
    /// </summary>
    public bool IsMatch(string relativePath)
    {
        // For a path with no slash, LastIndexOf returns -1 and the name is the whole path.
        var name = relativePath[(relativePath.LastIndexOf('/') + 1)..];
        return _namePatterns.Any(p => p.IsMatch(name))
            || _pathPatterns.Any(p => p.IsMatch(relativePath));
    }

    private static Regex Compile(string glob)
    {
        var pattern = new System.Text.StringBuilder("^");
        for (var i = 0; i < glob.Length; i++)
        {
            switch (glob[i])
            {
                case '*':
                    if (i + 1 < glob.Length && glob[i + 1] == '*')
                    {
                        if (i + 2 < glob.Length && glob[i + 2] == '/')
                        {
                            pattern.Append("(?:.*/)?"); // "**/" also matches zero directories
                            i += 2;
                        }
                        else
                        {
                            // A "**" not followed by a separator crosses directories, so "a**"
                            // matches "ab/c".
                            pattern.Append(".*");
                            i++;
                        }
                    }
                    else
                    {
                        pattern.Append("[^/]*");
                    }

                    break;
                case '?':
                    pattern.Append("[^/]");
                    break;
                default:
                    // Every other character is escaped, so "." and "+" in file names match
                    // literally.
                    pattern.Append(Regex.Escape(glob[i].ToString()));
                    break;
            }
        }

        pattern.Append('$');
        // Anchored at both ends so a pattern must match the whole name or path, not just a
        // substring.
        return new Regex(pattern.ToString(), RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    }
}

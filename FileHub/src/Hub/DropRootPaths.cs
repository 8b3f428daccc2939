namespace FileHub.Hub;

/// <summary>
/// Clamps folder paths to the drop share: every path the console accepts is resolved under
/// <see cref="FileHubOptions.DropRoot"/> and shown as a <c>/</c>-rooted POSIX path relative to it.
/// Null/blank root → no clamp.
/// </summary>
public sealed class DropRootPaths
{
    public DropRootPaths(FileHubOptions options)
    {
        Root = string.IsNullOrWhiteSpace(options.DropRoot)
            ? null
            : Path.TrimEndingDirectorySeparator(Path.GetFullPath(options.DropRoot));
    }

    /// <summary>The resolved drop share (no trailing separator), or null when unclamped.</summary>
    public string? Root { get; }

    public bool IsClamped => Root is not null;

    /// <summary>
    /// Resolves a folder path to an absolute path under the drop share; <c>.</c> and <c>..</c> segments are rejected.
    /// Leading <c>/</c> or <c>\</c> is tolerated.
    /// </summary>
    public string ToAbsolute(string input)
    {
        input = input.Trim();
        if (Root is null) return input;

        // Backslashes are normalised first so Windows-style input is split and checked the same
        // way.
        string relative = input.Replace('\\', '/').TrimStart('/');
        // Dot segments are rejected outright rather than resolved, so a path cannot step out and
        // back in.
        if (relative.Split('/').Any(segment => segment is ".." or "."))
            throw new HubValidationException("Folder paths cannot contain '.' or '..' segments.");
        // Empty input (or just "/") resolves to the share root itself.
        string full = relative.Length == 0 ? Root : Path.GetFullPath(Path.Combine(Root, relative));
        // Ordinal check after GetFullPath; a drive-rooted input is returned by Combine as is, so a
        // sibling such as "<root>x" is refused here.
        if (!IsUnderRoot(full))
            throw new HubValidationException("Folders must live under the drop share.");
        return full;
    }

    /// <summary>Friendly form for display/transport: the drop share shown as <c>/</c>-rooted POSIX path.</summary>
    public string ToDisplay(string absolute)
    {
        // Paths outside the share, or any path when unclamped, are returned unchanged.
        if (Root is null || !IsUnderRoot(absolute)) return absolute;
        string relative = absolute[Root.Length..].TrimStart(Path.DirectorySeparatorChar, '/');
        // Example: root C:\drop and C:\drop\a\b display as /a/b; the root itself displays as /.
        return "/" + relative.Replace(Path.DirectorySeparatorChar, '/');
    }

    /// <summary>
    /// Whether <paramref name="path"/> is the drop share or lies below it: the root must be followed by a separator
    /// (or end in one, as a drive root does), so a sibling whose name merely begins with the share's is not.
    /// </summary>
    private bool IsUnderRoot(string path) =>
        path.StartsWith(Root!, StringComparison.Ordinal)
        && (path.Length == Root!.Length || Path.EndsInDirectorySeparator(Root) || Path.EndsInDirectorySeparator(path[..(Root.Length + 1)]));
}

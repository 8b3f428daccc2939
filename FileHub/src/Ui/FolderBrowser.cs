namespace FileHub.Ui;

/// <summary>
/// Read-only directory listing backing the settings page's folder picker. It never writes and never
/// reveals more than a directory's immediate children, so a mis-navigation costs one click.
/// </summary>
public static class FolderBrowser
{
    public sealed record Entry(string Name, string FullPath);

    /// <param name="AtDriveList">True when at the browse root on Windows, where the roots are drives.</param>
    public sealed record Result(
        string CurrentPath,
        string? ParentPath,
        IReadOnlyList<Entry> Breadcrumb,
        IReadOnlyList<Entry> Subdirectories,
        bool AtDriveList,
        IReadOnlyList<Entry> Drives,
        string? Note);

    public static Result Browse(string? path)
    {
        // The Windows root has no sensible default and no single home folder, so "browse" lists the
        // drives and lets the operator walk from there.
        if (OperatingSystem.IsWindows() && string.IsNullOrWhiteSpace(path))
        {
            // Drives that are not ready, such as an empty card reader, are skipped because listing
            // them would fail.
            var drives = DriveInfo.GetDrives().Where(d => d.IsReady)
                .Select(d => new Entry(d.Name, d.Name)).ToList();
            return new Result("", null, [], [], true, drives, null);
        }

        string? note = null;
        var current = string.IsNullOrWhiteSpace(path) ? DefaultStart() : path;

        try
        {
            // GetFullPath normalises ".." and drops a trailing separator, so the "up" link and the
            // breadcrumb stay sensible for paths the operator typed by hand.
            current = Path.TrimEndingDirectorySeparator(Path.GetFullPath(current));
            // A relative path that resolves to an empty string after trimming falls back to the
            // default rather than producing an empty listing.
            if (current.Length == 0) current = DefaultStart();
        }
        catch (Exception ex) when (ex is ArgumentException or PathTooLongException)
        {
            note = "That path is not valid - showing the default folder instead.";
            current = DefaultStart();
        }

        if (!Directory.Exists(current))
        {
            // ??= keeps the earlier "not valid" message, since that is the more specific reason
            // the default is shown.
            note ??= "That folder does not exist - showing the default folder instead.";
            current = DefaultStart();
        }

        var subdirectories = new List<Entry>();
        try
        {
            foreach (var dir in Directory.EnumerateDirectories(current))
            {
                // Trimming first matters because GetFileName returns an empty name for a path
                // ending in a separator.
                var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(dir));
                // Hiding dotfolders at the service layer (not just the JS) keeps the rule the operator
                // observes consistent wherever the listing is reused: Explorer on Windows doesn't
                // dot-prefix-hide, but Linux conventions do.
                if (OperatingSystem.IsWindows() || !name.StartsWith('.'))
                    subdirectories.Add(new Entry(name, dir));
            }
        }
        catch (UnauthorizedAccessException)
        {
            // Enumeration stops at the first unreadable entry, so the listing may be partial;
            // folders gathered before the exception are still shown.
            note = "Some folders here are not readable by the service and are hidden.";
        }

        // Sorting happens after the try, so a partial listing is still ordered; names differing
        // only in case keep no defined order.
        subdirectories.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        // GetDirectoryName of a root is null, which the page reads as "no up link".
        return new Result(current, Path.GetDirectoryName(current), BuildBreadcrumb(current),
            subdirectories, false, [], note);
    }

    /// <summary>
    /// On Windows the start is the system drive root; on Linux that is a drop folder if one
    /// exists, otherwise "/".
    /// </summary>
    private static string DefaultStart()
    {
        if (OperatingSystem.IsWindows())
            return Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\";
        return Directory.Exists("/data/drop") ? "/data/drop" : "/";
    }

    /// <summary>
    /// Root first, final element is <paramref name="path"/> itself. Each crumb links to its
    /// accumulated prefix, which is exactly the starting point the picker needs in order to go back
    /// up.
    /// </summary>
    private static List<Entry> BuildBreadcrumb(string path)
    {
        var crumbs = new List<Entry>();
        for (var p = path; p is not null; p = Path.GetDirectoryName(p))
        {
            // GetDirectoryName returns null at a root, so the loop naturally ends after the drive
            // root or "/".
            var parent = Path.GetDirectoryName(p);
            // At a root the crumb shows the whole root, e.g. "C:\" or "/", because its file name
            // would be empty.
            var name = parent is null ? p : Path.GetFileName(Path.TrimEndingDirectorySeparator(p));
            // Inserting at the front turns the leaf-to-root walk into root-first order: "/a/b"
            // yields "/", "a", "b".
            crumbs.Insert(0, new Entry(name, p));
        }
        return crumbs;
    }
}

/*
 * Exposes the hub runtime to the browser UI as JSON routes under /api, with each handler taking
 * HubRuntime from dependency injection and reshaping its results into anonymous objects. Read
 * routes convert stored folder paths to display form through hub.Paths before returning them.
 * Every mutating route goes through MutateAsync, which answers {ok: true} on success and turns a
 * HubValidationException into a 400 carrying its message. Null request fields become empty strings
 * before reaching the hub, so the hub's validation decides whether a missing value is acceptable.
 * The browse route returns the same field names in both of its modes, so the page can read either
 * one without branching.
 */
using System.Text.Json;
using FileHub.Hub;
using FileHub.Oblatec;

// The browser-served UI's API surface: a thin JSON layer over the hub runtime.
namespace FileHub.Ui;

public static class ApiEndpoints
{
    /// <summary>
    /// Extension method called on the built WebApplication; every route below is relative to the
    /// /api group.
    /// </summary>
    public static void MapFileHubApi(this WebApplication app)
    {
        var api = app.MapGroup("/api");

        api.MapGet("/status", (HubRuntime hub) => Results.Json(hub.GetStatusDocument()));

        api.MapGet("/environments", (HubRuntime hub) => Results.Json(hub.GetEnvironments().Select(e => new
        {
            e.Record.Name,
            e.Record.Slug,
            e.Record.Url,
            e.Record.KeySetUtc,
            e.Connected,
            fileAgents = e.Record.FileAgents
                .Select(a => new { a.Name, folder = hub.Paths.ToDisplay(a.Folder) })
        })));

        // The same EnvironmentRequest shape serves both adding and updating, but adding is the
        // only route that reads Name and ApiKey.
        api.MapPost("/environments", (EnvironmentRequest request, HubRuntime hub, CancellationToken ct)
            => MutateAsync(() => hub.AddEnvironmentAsync(request.Name ?? "", request.Url ?? "", request.ApiKey ?? "", ct)));

        api.MapPost("/environments/{slug}/key", (string slug, KeyRequest request, HubRuntime hub, CancellationToken ct)
            => MutateAsync(() => hub.ReplaceKeyAsync(slug, request.ApiKey ?? "", ct)));

        // Only Url is read from the body here; Name and ApiKey are ignored, and the key has its
        // own route.
        api.MapPut("/environments/{slug}", (string slug, EnvironmentRequest request, HubRuntime hub, CancellationToken ct)
            => MutateAsync(() => hub.UpdateEnvironmentUrlAsync(slug, request.Url ?? "", ct)));

        api.MapDelete("/environments/{slug}", (string slug, HubRuntime hub, CancellationToken ct)
            => MutateAsync(() => hub.RemoveEnvironmentAsync(slug, ct)));

        api.MapPost("/refresh", (HubRuntime hub, CancellationToken ct)
            => MutateAsync(() => hub.RefreshAsync(ct)));

        // Config is passed through unchanged and may be null, since FileAgentRequest defaults it.
        api.MapPost("/file-agents", (FileAgentRequest request, HubRuntime hub, CancellationToken ct)
            => MutateAsync(() => hub.AddFileAgentAsync(request.EnvironmentSlug ?? "", request.Name ?? "", request.Folder ?? "", request.Config, ct)));

        // Only Folder is taken from the body; the agent is identified by slug and name in the
        // route.
        api.MapPut("/agents/{slug}/{name}", (string slug, string name, FileAgentRequest request, HubRuntime hub, CancellationToken ct)
            => MutateAsync(() => hub.UpdateFileAgentFolderAsync(slug, name, request.Folder ?? "", ct)));

        api.MapDelete("/agents/{slug}/{name}", (string slug, string name, HubRuntime hub, CancellationToken ct)
            => MutateAsync(() => hub.RemoveFileAgentAsync(slug, name, ct)));

        api.MapGet("/agents/{slug}/{name}", async (string slug, string name, HubRuntime hub, CancellationToken ct) =>
        {
            // A null detail means no such environment or agent, which becomes a 404 rather than an
            // exception.
            if (await hub.GetAgentDetailAsync(slug, name, ct) is not { } detail)
                return Results.NotFound();

            // TrimEnd keeps a stored Url ending in '/' from producing a doubled slash, and the
            // device id is escaped so it stays one fragment segment.
            return Results.Json(new
            {
                environment = new { detail.Environment.Name, detail.Environment.Slug },
                agent = new { detail.Agent.Name, folder = hub.Paths.ToDisplay(detail.Agent.Folder) },
                // Deep link into the environment's web UI at this agent's
                // HubDevice record.
                webConfigUrl = detail.Environment.Url.TrimEnd('/')
                    + "/#/entity/HubDevice/" + Uri.EscapeDataString(
                        EnvironmentHost.DeviceIdFor(hub.HubName, detail.Agent.Name)),
                pending = detail.Pending.Select(p => new { p.Id, file = p.File, p.Attempts, p.NextAttemptUtc }),
                failed = detail.Failed.Select(f => new { f.Id, file = f.File, error = f.LastError }),
                log = detail.Log.Select(l => new { when = l.When, file = l.File, l.Uploaded })
            });
        });

        // retry works on failed items and retry-now on pending ones; a missing Id reaches the hub
        // as an empty string.
        api.MapPost("/agents/{slug}/retry", (string slug, RetryRequest request, HubRuntime hub, CancellationToken ct)
            => MutateAsync(() => hub.RetryFailedAsync(slug, request.Id ?? "", ct)));

        api.MapPost("/agents/{slug}/retry-now", (string slug, RetryRequest request, HubRuntime hub, CancellationToken ct)
            => MutateAsync(() => hub.RetryPendingNowAsync(slug, request.Id ?? "", ct)));

        // In-browser directory navigator. When paths are clamped to the shared
        // root, every path returned to the page is the display form relative
        // to that root, while browsing itself works on full paths.
        api.MapGet("/browse", (string? path, string? newSubfolder, HubRuntime hub) =>
        {
            var paths = hub.Paths;

            // With both arguments present, this branch only computes and returns the child path;
            // FolderBrowser is not called.
            if (!string.IsNullOrWhiteSpace(path) && !string.IsNullOrWhiteSpace(newSubfolder))
            {
                var name = newSubfolder.Trim();
                // Rejecting separators, "." and ".." keeps the result a direct child of the
                // parent, so "a/b" or ".." gets a 400.
                if (name.IndexOfAny(['/', '\\']) >= 0 || name == "." || name == "..")
                    return Results.BadRequest(new { error = "Subfolder names cannot contain path separators." });

                // When clamped, the page sends display paths, so the parent is made absolute
                // before combining and converted back before returning.
                var parent = paths.IsClamped ? paths.ToAbsolute(path) : path;
                var fullNew = Path.Combine(parent, name);
                return Results.Json(new { path = paths.IsClamped ? paths.ToDisplay(fullNew) : fullNew });
            }

            var requestedAbsolute = path;
            if (paths.IsClamped)
            {
                // An empty/unrecognized path means "start at the root", not an
                // error — the page's very first call passes nothing at all.
                try { requestedAbsolute = paths.ToAbsolute(path ?? "/"); }
                catch (HubValidationException) { requestedAbsolute = paths.Root; }
            }

            // FolderBrowser always receives an absolute path here, or the raw path when unclamped.
            var browse = FolderBrowser.Browse(requestedAbsolute);

            if (!paths.IsClamped)
            {
                // Unclamped: full paths and the drive list are returned as is.
                return Results.Json(new
                {
                    browse.CurrentPath,
                    browse.ParentPath,
                    breadcrumb = browse.Breadcrumb.Select(b => new { b.Name, b.FullPath }),
                    folders = browse.Subdirectories.Select(d => new { d.Name, d.FullPath }),
                    browse.AtDriveList,
                    drives = browse.Drives.Select(d => new { d.Name, d.FullPath }),
                    browse.Note
                });
            }

            // In clamped mode all paths sent back are rebuilt from the display form, so absolute
            // paths outside the UI's view are never returned.
            var displayPath = paths.ToDisplay(browse.CurrentPath);
            var segments = displayPath.Split('/', StringSplitOptions.RemoveEmptyEntries);

            // Example: display "/a/b" splits into [a, b], giving parent "/a" and breadcrumb "/",
            // "/a", "/a/b"; for "/a" the empty slice joins to "", so the parent is "/".
            return Results.Json(new
            {
                CurrentPath = displayPath,
                ParentPath = displayPath == "/" ? null : "/" + string.Join('/', segments[..^1]),
                breadcrumb = new[] { new { Name = "/", FullPath = "/" } }
                    .Concat(segments.Select((segment, index) => new
                    {
                        Name = segment,
                        FullPath = "/" + string.Join('/', segments[..(index + 1)])
                    })),
                folders = browse.Subdirectories.Select(d => new
                {
                    d.Name,
                    FullPath = paths.ToDisplay(d.FullPath)
                }),
                AtDriveList = false,
                drives = Array.Empty<object>(),
                browse.Note
            });
        });
    }

    /// <summary>
    /// Shared wrapper for mutating routes; exceptions other than HubValidationException are not
    /// caught and propagate.
    /// </summary>
    private static async Task<IResult> MutateAsync(Func<Task> action)
    {
        try
        {
            await action();
            return Results.Ok(new { ok = true });
        }
        catch (HubValidationException exception)
        {
            return Results.BadRequest(new { error = exception.Message });
        }
    }

    /// <summary>
    /// All fields are nullable so absent JSON properties arrive as null, which the handlers replace
    /// with empty strings.
    /// </summary>
    public sealed record EnvironmentRequest(string? Name, string? Url, string? ApiKey);
    public sealed record KeyRequest(string? ApiKey);
    public sealed record FileAgentRequest(
        string? EnvironmentSlug,
        string? Name,
        string? Folder,
        FileAgentConfig? Config = null);
    /// <summary>
    /// Id names one queued item in the agent's pending or failed list, depending on the route that
    /// receives it.
    /// </summary>
    public sealed record RetryRequest(string? Id);
}

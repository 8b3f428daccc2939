/*
 * Starts two processes for the service tests, each on its own free loopback port under one
 * temporary root. The first is the inbox program from stubs/InboxStub, with the fixture's API key
 * and data folder. The second is the service, with its data folder, UI URL, drop root and hub
 * name. InitializeAsync waits for each process to answer before going on, then creates an
 * HttpClient that sends X-Requested-With on every request. The helpers enroll environments and
 * agents through the service API and poll /api/status until the change shows.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace FileHub.Tests;

/// <summary>
/// The service, clamped under a drop root, started against the inbox stand-in, both as processes on loopback.
/// </summary>
public sealed class HubFixture : IAsyncLifetime
{
    /// <summary>
    /// The inbox program refuses any request whose x-api-key differs from this value with 401. Its
    /// 20 characters pass the service's 8-character minimum.
    /// </summary>
    public const string ApiKey = "inbox-key-0123456789";
    public const string HubName = "test-hub";

    public string Root { get; } = Directory.CreateTempSubdirectory("filehub-").FullName;
    public string DataDir => Path.Combine(Root, "data");
    public string DropRoot => Path.Combine(Root, "drop");
    public string InboxDir => Path.Combine(Root, "inbox");
    /// <summary>
    /// Each port is picked when the fixture is built. The inbox receives it through --urls, the
    /// service through FileHub__UiUrl.
    /// </summary>
    public string InboxUrl { get; } = $"http://127.0.0.1:{ServiceProcess.FreePort()}/";
    public string UiUrl { get; } = $"http://127.0.0.1:{ServiceProcess.FreePort()}";
    public ServiceProcess Service { get; private set; } = null!;
    public HttpClient Http { get; private set; } = null!;
    private ServiceProcess _inbox = null!;

    /// <summary>
    /// Returns a new dictionary on each read. ServiceTests also uses it to run CLI commands against
    /// the same data folder and UI URL.
    /// </summary>
    public Dictionary<string, string> ServiceEnvironment => new()
    {
        ["FileHub__DataDir"] = DataDir,
        ["FileHub__UiUrl"] = UiUrl,
        ["FileHub__DropRoot"] = DropRoot,
        ["HUB_NAME"] = HubName,
    };

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(DropRoot);
        _inbox = ServiceProcess.Start(
            Path.Combine(ServiceProcess.RepositoryRoot, "stubs", "InboxStub"), "inbox-stub",
            new Dictionary<string, string> { ["Inbox__ApiKey"] = ApiKey, ["Inbox__DataDir"] = InboxDir },
            "--urls", InboxUrl);
        // The inbox program answers its root with 401, because this request carries no key.
        // WaitForAsync counts that as an answer.
        await _inbox.WaitForAsync(InboxUrl);
        Service = ServiceProcess.Start(ServiceProcess.ServiceProject, "file-hub", ServiceEnvironment);
        await Service.WaitForAsync(UiUrl + "/api/status");
        Http = new HttpClient { BaseAddress = new Uri(UiUrl) };
        // The service refuses changes from requests without this header, so every helper call
        // carries it.
        Http.DefaultRequestHeaders.Add("X-Requested-With", "tests");
    }

    public async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, object? body = null) =>
        await Http.SendAsync(new HttpRequestMessage(method, url) { Content = body is null ? null : JsonContent.Create(body) });

    public async Task<JsonElement> GetJsonAsync(string url) =>
        JsonDocument.Parse(await Http.GetStringAsync(url)).RootElement;

    /// <summary>Registers an environment on the inbox stand-in and waits until it is connected.</summary>
    public async Task AddEnvironmentAsync(string name, string slug)
    {
        var response = await SendAsync(HttpMethod.Post, "/api/environments", new { name, url = InboxUrl, apiKey = ApiKey });
        Assert.Equal(200, (int)response.StatusCode);
        await WaitUntilAsync(async () => Environment(await GetJsonAsync("/api/status"), slug)?.GetProperty("connected").GetBoolean() == true);
    }

    /// <summary>Adds a file agent on a new folder under the drop root and waits until it watches.</summary>
    public async Task<string> AddAgentAsync(string slug, string name, string folder, object? config = null)
    {
        // The leading '/' is trimmed because Path.Combine would otherwise drop DropRoot. For
        // example, "/two/a" becomes drop/two/a under Root.
        string absolute = Path.Combine(DropRoot, folder.TrimStart('/'));
        Directory.CreateDirectory(absolute);
        var response = await SendAsync(HttpMethod.Post, "/api/file-agents",
            new { environmentSlug = slug, name, folder, config = config ?? new { settleMs = 100 } });
        Assert.Equal(200, (int)response.StatusCode);
        // The wait ends once any agent of that environment reports Watching.
        await WaitUntilAsync(async () => Environment(await GetJsonAsync("/api/status"), slug) is { } env
            && env.GetProperty("agents").EnumerateArray().Any(a => a.GetProperty("state").GetString() == "Watching"));
        return absolute;
    }

    /// <summary>
    /// Returns null when no environment has the slug. The nullable cast makes FirstOrDefault give
    /// null instead of a default JsonElement.
    /// </summary>
    public static JsonElement? Environment(JsonElement status, string slug) =>
        status.GetProperty("environments").EnumerateArray().Where(e => e.GetProperty("slug").GetString() == slug)
            .Select(e => (JsonElement?)e).FirstOrDefault();

    public async Task WaitUntilAsync(Func<Task<bool>> condition, int seconds = 30)
    {
        // The condition is checked at once and then every 200 ms until the deadline, because the
        // delay sits in the loop's iterator.
        for (DateTime end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; await Task.Delay(200))
        {
            if (await condition()) return;
        }
        // Adds the service's console output, so a failed wait shows what the service logged.
        throw new TimeoutException("The condition did not hold in time. Service log:\n" + Service.Output);
    }

    public Task DisposeAsync()
    {
        // The calls are null-conditional because InitializeAsync may have stopped before these
        // were set. Both processes end before Root is deleted.
        Http?.Dispose();
        Service?.Dispose();
        _inbox?.Dispose();
        Directory.Delete(Root, recursive: true);
        return Task.CompletedTask;
    }
}

/*
 * Exercises the running service over HTTP through the shared HubFixture: environments, file agents
 * under the drop root, uploads into the inbox program's folder, operator retries, request guards,
 * the settings page, CLI commands and the folder picker. xUnit shares one fixture across the
 * class, so each test enrolls its own environment slug and agent folder. Several tests edit the
 * inbox program's devices.json or its files folder directly, which works because that program
 * rereads them on each request.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace FileHub.Tests;

/// <summary>The service's jobs through its API, run as a process against the inbox stand-in.</summary>
public sealed class ServiceTests(HubFixture hub) : IClassFixture<HubFixture>
{
    /// <summary>
    /// Asserts a 400 and returns the "error" string from its JSON body.
    /// </summary>
    private static async Task<string> ErrorOf(HttpResponseMessage response)
    {
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("error").GetString()!;
    }

    /// <summary>
    /// The agent name is escaped for the path, so "Three A" is sent as Three%20A.
    /// </summary>
    private async Task<JsonElement> DetailAsync(string slug, string agent) =>
        await hub.GetJsonAsync($"/api/agents/{slug}/{Uri.EscapeDataString(agent)}");

    /// <summary>
    /// The test expects each key to be the whole content of secrets/&lt;slug&gt;.key under the data
    /// folder.
    /// </summary>
    private string KeyFile(string slug) => Path.Combine(hub.DataDir, "secrets", slug + ".key");

    [Fact]
    public async Task Environments_AreValidatedAddedChangedAndRemoved()
    {
        // An ftp URL is refused, because only absolute http or https URLs are accepted.
        Assert.Equal("Enter an absolute http(s) URL.",
            await ErrorOf(await hub.SendAsync(HttpMethod.Post, "/api/environments", new { name = "Env One", url = "ftp://x", apiKey = HubFixture.ApiKey })));
        await hub.AddEnvironmentAsync("Env One", "env-one");
        // "env one" differs from "Env One" only in case, and the test expects it to be refused as
        // already existing.
        Assert.Contains("already exists",
            await ErrorOf(await hub.SendAsync(HttpMethod.Post, "/api/environments", new { name = "env one", url = hub.InboxUrl, apiKey = HubFixture.ApiKey })));
        Assert.Equal(HubFixture.ApiKey, File.ReadAllText(KeyFile("env-one")));

        // The slug in the path matches regardless of case. Port 1 on loopback is an address where
        // nothing answers.
        Assert.Equal(HttpStatusCode.OK, (await hub.SendAsync(HttpMethod.Put, "/api/environments/ENV-ONE", new { url = "http://127.0.0.1:1/inbox" })).StatusCode);
        // Replacing a key keeps the same 8-character minimum as enrolling.
        Assert.Contains("at least 8", await ErrorOf(await hub.SendAsync(HttpMethod.Post, "/api/environments/env-one/key", new { apiKey = "short" })));
        Assert.Equal(HttpStatusCode.OK, (await hub.SendAsync(HttpMethod.Post, "/api/environments/env-one/key", new { apiKey = "replaced-key-42" })).StatusCode);
        Assert.Equal("replaced-key-42", File.ReadAllText(KeyFile("env-one")));
        JsonElement listed = (await hub.GetJsonAsync("/api/environments")).EnumerateArray().Single(e => e.GetProperty("slug").GetString() == "env-one");
        Assert.Equal("http://127.0.0.1:1/inbox", listed.GetProperty("url").GetString());
        // Nothing answers at the new URL, so its agents report NotConnected.
        Assert.Equal(HttpStatusCode.OK, (await hub.SendAsync(HttpMethod.Post, "/api/file-agents", new { environmentSlug = "env-one", name = "One A", folder = "/one" })).StatusCode);
        JsonElement environment = HubFixture.Environment(await hub.GetJsonAsync("/api/status"), "env-one")!.Value;
        Assert.False(environment.GetProperty("connected").GetBoolean());
        Assert.Equal("NotConnected", environment.GetProperty("agents")[0].GetProperty("state").GetString());

        Assert.Equal(HttpStatusCode.OK, (await hub.SendAsync(HttpMethod.Delete, "/api/environments/env-one")).StatusCode);
        // Removal drops the environment from hub.json and deletes its key file. A second removal
        // then gets a 400.
        Assert.DoesNotContain("env-one", File.ReadAllText(Path.Combine(hub.DataDir, "hub.json")));
        Assert.False(File.Exists(KeyFile("env-one")));
        Assert.Contains("Unknown environment", await ErrorOf(await hub.SendAsync(HttpMethod.Delete, "/api/environments/env-one")));
    }

    [Fact]
    public async Task FileAgents_AreKeptUnderTheDropRoot()
    {
        await hub.AddEnvironmentAsync("Env Two", "env-two");
        string folder = await hub.AddAgentAsync("env-two", "Two A", "/two/a");
        // The absolute folder is searched for in its JSON-escaped form, so backslashes in a
        // Windows path match the way hub.json stores them.
        Assert.Contains(JsonValue.Create(folder)!.ToJsonString(), File.ReadAllText(Path.Combine(hub.DataDir, "hub.json")));

        // A folder whose '..' segments would climb above the drop root is refused with a message
        // naming '..'.
        Assert.Contains("'..'", await ErrorOf(await hub.SendAsync(HttpMethod.Post, "/api/file-agents", new { environmentSlug = "env-two", name = "Two B", folder = "/two/../../etc" })));
        // " two  a " is expected to clash with "Two A", so extra spaces and case do not make a new
        // name.
        Assert.Contains("already exists", await ErrorOf(await hub.SendAsync(HttpMethod.Post, "/api/file-agents", new { environmentSlug = "env-two", name = " two  a ", folder = "/two" })));
        Assert.Contains("Unknown environment", await ErrorOf(await hub.SendAsync(HttpMethod.Post, "/api/file-agents", new { environmentSlug = "nope", name = "X", folder = "/" })));

        // A new subfolder from the picker comes into being with the agent.
        Assert.Equal(HttpStatusCode.OK, (await hub.SendAsync(HttpMethod.Put, "/api/agents/env-two/Two%20A", new { folder = "two/b" })).StatusCode);
        Assert.True(Directory.Exists(Path.Combine(hub.DropRoot, "two", "b")));
        JsonElement env = (await hub.GetJsonAsync("/api/environments")).EnumerateArray().Single(e => e.GetProperty("slug").GetString() == "env-two");
        Assert.Equal("/two/b", env.GetProperty("fileAgents")[0].GetProperty("folder").GetString());

        // Deleting by name also ignores case: two%20a removes "Two A".
        Assert.Equal(HttpStatusCode.OK, (await hub.SendAsync(HttpMethod.Delete, "/api/agents/env-two/two%20a")).StatusCode);
        env = (await hub.GetJsonAsync("/api/environments")).EnumerateArray().Single(e => e.GetProperty("slug").GetString() == "env-two");
        Assert.Equal(0, env.GetProperty("fileAgents").GetArrayLength());
    }

    [Fact]
    public async Task DroppedFile_IsUploadedMovedAndShownInStatusLogAndDetail()
    {
        await hub.AddEnvironmentAsync("Env Three", "env-three");
        string folder = await hub.AddAgentAsync("env-three", "Three A", "/three", new { settleMs = 100, afterUpload = "move" });
        File.WriteAllText(Path.Combine(folder, "run1.csv"), "a,b\n1,2\n");

        // A single log entry shows the upload has been recorded. The file and its move are checked
        // after that.
        await hub.WaitUntilAsync(async () => (await DetailAsync("env-three", "Three A")).GetProperty("log").GetArrayLength() == 1);
        JsonElement detail = await DetailAsync("env-three", "Three A");
        JsonElement log = detail.GetProperty("log")[0];
        Assert.Equal("run1.csv", log.GetProperty("file").GetString());
        Assert.True(log.GetProperty("uploaded").GetBoolean());
        // The device id joins the hub name and the agent name with dashes, so test-hub and "Three
        // A" give test-hub-Three-A.
        Assert.Equal(hub.InboxUrl + "#/entity/HubDevice/test-hub-Three-A", detail.GetProperty("webConfigUrl").GetString());
        // The inbox program writes each upload to files/<device>/<fileName> under its data folder.
        Assert.Equal("a,b\n1,2\n", File.ReadAllText(Path.Combine(hub.InboxDir, "files", "test-hub-Three-A", "run1.csv")));
        // The move can lag behind the log entry, so the archive copy is awaited separately.
        await hub.WaitUntilAsync(() => Task.FromResult(File.Exists(Path.Combine(folder, "uploaded", "run1.csv"))));
        Assert.False(File.Exists(Path.Combine(folder, "run1.csv")));

        JsonElement status = await hub.GetJsonAsync("/api/status");
        Assert.Equal(HubFixture.HubName, status.GetProperty("hub").GetString());
        JsonElement environment = HubFixture.Environment(status, "env-three")!.Value;
        Assert.Equal("Env Three", environment.GetProperty("name").GetString());
        // Compared as raw JSON, so property names, their order and all values are fixed, including
        // the folder relative to the drop root.
        Assert.Equal(
            """{"name":"Three A","state":"Watching","pendingCount":0,"failedCount":0,"folder":"/three"}""",
            environment.GetProperty("agents")[0].GetRawText());
    }

    [Fact]
    public async Task Operator_RetriesFailedAndPendingUploads()
    {
        await hub.AddEnvironmentAsync("Env Four", "env-four");
        string folder = await hub.AddAgentAsync("env-four", "Four A", "/four");
        const string device = "test-hub-Four-A";
        string devicesPath = Path.Combine(hub.InboxDir, "devices.json");

        // The inbox forgets the device, so it refuses the upload for good.
        JsonObject devices = JsonNode.Parse(File.ReadAllText(devicesPath))!.AsObject();
        JsonNode record = devices[device]!.DeepClone();
        devices.Remove(device);
        File.WriteAllText(devicesPath, devices.ToJsonString());
        File.WriteAllText(Path.Combine(folder, "refused.csv"), "x");
        await hub.WaitUntilAsync(async () => (await DetailAsync("env-four", "Four A")).GetProperty("failed").GetArrayLength() == 1);
        JsonElement failed = (await DetailAsync("env-four", "Four A")).GetProperty("failed")[0];
        Assert.Contains("unknown device", failed.GetProperty("error").GetString());
        Assert.Equal(1, HubFixture.Environment(await hub.GetJsonAsync("/api/status"), "env-four")!.Value.GetProperty("agents")[0].GetProperty("failedCount").GetInt32());

        devices = JsonNode.Parse(File.ReadAllText(devicesPath))!.AsObject();
        devices[device] = record;
        File.WriteAllText(devicesPath, devices.ToJsonString());
        // An unknown spool id is refused with 400.
        Assert.Contains("Unknown spool item", await ErrorOf(await hub.SendAsync(HttpMethod.Post, "/api/agents/env-four/retry", new { id = "nope" })));
        Assert.Equal(HttpStatusCode.OK, (await hub.SendAsync(HttpMethod.Post, "/api/agents/env-four/retry", new { id = failed.GetProperty("id").GetString() })).StatusCode);
        await hub.WaitUntilAsync(() => Task.FromResult(File.Exists(Path.Combine(hub.InboxDir, "files", device, "refused.csv"))));

        // A folder where the inbox would store the file makes it fail with 500: retryable, so the item stays pending.
        Directory.CreateDirectory(Path.Combine(hub.InboxDir, "files", device, "late.csv"));
        File.WriteAllText(Path.Combine(folder, "late.csv"), "y");
        // Allows up to 60 seconds for the first attempt to fail and be recorded.
        await hub.WaitUntilAsync(async () => (await DetailAsync("env-four", "Four A")).GetProperty("pending") is var p
            && p.GetArrayLength() == 1 && p[0].GetProperty("attempts").GetInt32() == 1, seconds: 60);
        string pendingId = (await DetailAsync("env-four", "Four A")).GetProperty("pending")[0].GetProperty("id").GetString()!;
        // The directory is removed before retry-now, so the immediate attempt can write the file.
        Directory.Delete(Path.Combine(hub.InboxDir, "files", device, "late.csv"));
        Assert.Equal(HttpStatusCode.OK, (await hub.SendAsync(HttpMethod.Post, "/api/agents/env-four/retry-now", new { id = pendingId })).StatusCode);
        // Without retry-now the uploader would wait for its 30 s wake-up.
        await hub.WaitUntilAsync(() => Task.FromResult(File.Exists(Path.Combine(hub.InboxDir, "files", device, "late.csv"))), seconds: 20);
    }

    [Fact]
    public async Task Guards_RefuseUnknownHostsAndChangesWithoutTheHeader()
    {
        using HttpClient bare = new() { BaseAddress = new Uri(hub.UiUrl) };
        // A Host the service does not accept is refused with 400.
        var foreign = await bare.SendAsync(new HttpRequestMessage(HttpMethod.Get, "/api/status") { Headers = { Host = "evil.example" } });
        Assert.Equal(HttpStatusCode.BadRequest, foreign.StatusCode);
        // This client sends no X-Requested-With header, so its POST is refused. The fixture's
        // client, which sends the header, gets 200 for the same call.
        Assert.Equal("Missing X-Requested-With header.", await ErrorOf(await bare.PostAsync("/api/refresh", null)));
        Assert.Equal(HttpStatusCode.OK, (await hub.SendAsync(HttpMethod.Post, "/api/refresh")).StatusCode);
    }

    [Fact]
    public async Task SettingsPage_IsServedAtTheRoot()
    {
        var page = await hub.Http.GetAsync("/");
        Assert.Equal("text/html", page.Content.Headers.ContentType?.MediaType);
        Assert.Contains("<title>File Hub settings</title>", await page.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Cli_StatusAndFileAgentsReadTheRunningService()
    {
        await hub.AddEnvironmentAsync("Env Five", "env-five");
        await hub.AddAgentAsync("env-five", "Five A", "/five");

        var (code, output) = await ServiceProcess.RunCommandAsync(hub.ServiceEnvironment, "status");
        Assert.Equal(0, code);
        Assert.Contains("Hub: test-hub", output);
        // Each environment gets one status line: its connection state, the number of watched
        // folders, and its pending and failed counts.
        Assert.Contains("  Env Five [env-five]: connected, 1 watched folder(s), 0 pending, 0 failed", output);

        (code, output) = await ServiceProcess.RunCommandAsync(hub.ServiceEnvironment, "file-agents");
        Assert.Equal(0, code);
        Assert.Contains("env-five  Five A  Watching  pending=0  failed=0  /five", output);

        (code, output) = await ServiceProcess.RunCommandAsync(
            new Dictionary<string, string> { ["FileHub__UiUrl"] = $"http://127.0.0.1:{ServiceProcess.FreePort()}" }, "status");
        Assert.Equal(1, code);
        Assert.Contains("not reachable", output);

        (code, output) = await ServiceProcess.RunCommandAsync(hub.ServiceEnvironment, "secure-data-folder");
        // On the platform the tests run on, the command is expected to be refused with exit code 2
        // and a Windows-only message.
        Assert.Equal(2, code);
        Assert.Contains("Windows-only", output);
    }

    [Fact]
    public async Task Browse_ShowsFoldersUnderTheDropRootAndElsewhereFullPaths()
    {
        Directory.CreateDirectory(Path.Combine(hub.DropRoot, "browse", "inner"));
        // Under a drop root, paths are shown relative to it and begin with "/".
        JsonElement clamped = await hub.GetJsonAsync("/api/browse?path=/browse");
        Assert.Equal("/browse", clamped.GetProperty("currentPath").GetString());
        Assert.Equal("/", clamped.GetProperty("parentPath").GetString());
        Assert.Equal("/browse/inner", clamped.GetProperty("folders")[0].GetProperty("fullPath").GetString());
        Assert.Equal(["/", "/browse"], clamped.GetProperty("breadcrumb").EnumerateArray().Select(b => b.GetProperty("fullPath").GetString()));
        // Climbing above the drop root stops at "/".
        Assert.Equal("/", (await hub.GetJsonAsync("/api/browse?path=/../..")).GetProperty("currentPath").GetString());
        // newSubfolder returns the joined path in "path". ".." is refused with a message about
        // separators.
        Assert.Equal("/browse/new", (await hub.GetJsonAsync("/api/browse?path=/browse&newSubfolder=new")).GetProperty("path").GetString());
        Assert.Contains("separators", await ErrorOf(await hub.Http.GetAsync("/api/browse?path=/browse&newSubfolder=..")));

        // Without a drop root the picker works on full paths.
        string uiUrl = $"http://127.0.0.1:{ServiceProcess.FreePort()}";
        using ServiceProcess unclamped = ServiceProcess.Start(ServiceProcess.ServiceProject, "file-hub", new Dictionary<string, string>
        {
            ["FileHub__DataDir"] = Path.Combine(hub.Root, "unclamped"),
            ["FileHub__UiUrl"] = uiUrl,
        });
        await unclamped.WaitForAsync(uiUrl + "/api/status");
        using HttpClient http = new();
        string browse = Path.Combine(hub.DropRoot, "browse");
        // The absolute path is escaped for the query string and comes back unchanged as
        // currentPath.
        JsonElement full = JsonDocument.Parse(await http.GetStringAsync($"{uiUrl}/api/browse?path={Uri.EscapeDataString(browse)}")).RootElement;
        Assert.Equal(browse, full.GetProperty("currentPath").GetString());
        Assert.Equal(Path.Combine(browse, "inner"), full.GetProperty("folders")[0].GetProperty("fullPath").GetString());
        Assert.Equal(Path.Combine(browse, "x"),
            JsonDocument.Parse(await http.GetStringAsync($"{uiUrl}/api/browse?path={Uri.EscapeDataString(browse)}&newSubfolder=x")).RootElement.GetProperty("path").GetString());
    }
}

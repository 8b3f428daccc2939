/*
 * Read-only CLI client for the running hub. RunAsync derives the local API address from the
 * configured UI bind URLs, fetches api/status once, and writes the text from Render. An
 * unreachable service gives exit code 1. Render turns the same JSON into either a per-environment
 * summary for the verb "status" or one line per watched folder for any other verb.
 */
using System.Text;
using System.Text.Json;
using FileHub.Ui;

namespace FileHub.Cli;

/// <summary>
/// Read-only client for the running hub: <c>status</c> gives the per-environment
/// activity rollup, any other verb gives one line per watched folder. Both
/// query the local hub API.
/// </summary>
public static class StatusCli
{
    public static async Task<int> RunAsync(string verb, FileHubOptions options, TextWriter output)
    {
        Uri baseAddress = UiClientUrl.FromBindUrls(options.UiUrl);
        using HttpClient http = new() { BaseAddress = baseAddress };

        string json;
        try
        {
            // The relative path resolves against BaseAddress; timeouts surface as
            // TaskCanceledException, which the filter below treats like a connection failure.
            json = await http.GetStringAsync("api/status");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            await output.WriteLineAsync($"The File Hub service is not reachable on {baseAddress} - is it running?");
            return 1;
        }

        using JsonDocument status = JsonDocument.Parse(json);
        await output.WriteAsync(Render(verb, status));
        return 0;
    }

    /// <summary>
    /// Render expects environments with name, slug, connected and agents, and agents with name,
    /// state, pendingCount, failedCount and folder; a missing property throws.
    /// </summary>
    public static string Render(string verb, JsonDocument status)
    {
        JsonElement root = status.RootElement;
        StringBuilder text = new();

        if (verb == "status")
        {
            text.AppendLine($"Hub: {root.GetProperty("hub").GetString()}");
            foreach (JsonElement environment in root.GetProperty("environments").EnumerateArray())
            {
                List<JsonElement> agents = [.. environment.GetProperty("agents").EnumerateArray()];
                // Counts are summed across the environment's agents: two agents with pendingCount
                // 1 and 2 and failedCount 0 give "2 watched folder(s), 3 pending, 0 failed".
                text.AppendLine(
                    $"  {environment.GetProperty("name").GetString()} " +
                    $"[{environment.GetProperty("slug").GetString()}]: " +
                    $"{(environment.GetProperty("connected").GetBoolean() ? "connected" : "not connected")}, " +
                    $"{agents.Count} watched folder(s), " +
                    $"{agents.Sum(a => a.GetProperty("pendingCount").GetInt32())} pending, " +
                    $"{agents.Sum(a => a.GetProperty("failedCount").GetInt32())} failed");
            }
        }
        else
        {
            // An environment with no agents writes no line in this view.
            foreach (JsonElement environment in root.GetProperty("environments").EnumerateArray())
            foreach (JsonElement agent in environment.GetProperty("agents").EnumerateArray())
            {
                text.AppendLine(
                    $"{environment.GetProperty("slug").GetString()}  " +
                    $"{agent.GetProperty("name").GetString()}  " +
                    $"{agent.GetProperty("state").GetString()}  " +
                    $"pending={agent.GetProperty("pendingCount").GetInt32()}  " +
                    $"failed={agent.GetProperty("failedCount").GetInt32()}  " +
                    $"{agent.GetProperty("folder").GetString()}");
            }
        }

        return text.ToString();
    }
}

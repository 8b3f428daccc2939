/*
 * Tests the tray helpers against fixed inputs. Health JSON goes through a local helper into the
 * status evaluator, which yields an icon level and tooltip text. The UI address is resolved from a
 * variable, service settings or a loopback default. Readiness polling gets stub probe and delay
 * callbacks, so delays are recorded instead of awaited.
 */
using System.Text.Json;
using FileHub.Tray;
using Xunit;

namespace FileHub.Tray.Tests;

public sealed class TrayTests
{
    /// <summary>
    /// Parses the text and disposes the document once the evaluator returns its enum-and-string
    /// tuple.
    /// </summary>
    private static (TrayHealth Health, string Text) Evaluate(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        return TrayStatus.Evaluate(document.RootElement);
    }

    private const string Healthy = """
        {"hub":"lab-pc","environments":[{"name":"Lab","slug":"lab","connected":true,"agents":[
          {"name":"Bench 1","state":"Watching","pendingCount":2,"failedCount":0,"folder":"/bench1"},
          {"name":"Bench 2","state":"Degraded","pendingCount":0,"failedCount":0,"folder":"/bench2"}]}]}
        """;

    [Fact]
    public void StatusIcon_IsGreenWhenEverythingWatches_AndAmberWithEachReason()
    {
        Assert.Equal((TrayHealth.Healthy, "Oblatec File Hub: 2 folder(s) watched"), Evaluate(Healthy));

        // Totals: one disconnected environment, 3 failures from B, and both NotConnected and
        // Blocked agents needing attention.
        var attention = Evaluate("""
            {"hub":"h","environments":[
              {"name":"A","slug":"a","connected":false,"agents":[{"name":"x","state":"NotConnected","pendingCount":0,"failedCount":0,"folder":"/x"}]},
              {"name":"B","slug":"b","connected":true,"agents":[{"name":"y","state":"Blocked","pendingCount":0,"failedCount":3,"folder":"/y"}]}]}
            """);
        Assert.Equal(
            (TrayHealth.Attention, "Oblatec File Hub: 1 environment(s) not connected, 3 failed upload(s), 2 watched folder(s) need attention"),
            attention);
    }

    [Fact]
    public void StatusIcon_RejectsADocumentWithoutItsFields()
    {
        // The poller maps this to the grey icon.
        Assert.Throws<KeyNotFoundException>(() => Evaluate("""{"hub":"h"}"""));
    }

    [Fact]
    public void UiUrl_PrefersTheVariable_ThenTheServiceSettings_ThenTheDefault()
    {
        // The trailing comma must be tolerated, since these settings still yield port 18000.
        const string settings = """{ "FileHub": { "UiUrl": "http://*:18000" }, }""";
        // A non-empty variable wins over the settings, and a trailing slash is added.
        Assert.Equal("http://10.1.2.3:9000/hub/", TrayUiUrl.Resolve(settings, "http://10.1.2.3:9000/hub").ToString());
        // A wildcard bind is browsed over loopback.
        Assert.Equal("http://127.0.0.1:18000/", TrayUiUrl.Resolve(settings, "").ToString());
        // Entries split on semicolons; the blank one is skipped and the first usable address wins.
        Assert.Equal("http://[::1]:18000/", TrayUiUrl.Resolve(null, " ; http://[::1]:18000 ; http://x:1").ToString());
        Assert.Equal("http://127.0.0.1:17800/", TrayUiUrl.Resolve("not json", null).ToString());
        // An entry without an http scheme is rejected, falling back to port 17800.
        Assert.Equal("http://127.0.0.1:17800/", TrayUiUrl.Resolve(null, "no-scheme:1").ToString());
    }

    [Fact]
    public async Task OpenConfiguration_WaitsForTheServiceWithinItsAttempts()
    {
        int probes = 0;
        List<TimeSpan> delays = [];
        bool ready = await ServiceReadiness.WaitAsync(
            _ => Task.FromResult(++probes == 3),
            (delay, _) => { delays.Add(delay); return Task.CompletedTask; },
            attempts: 5, TimeSpan.FromSeconds(1), CancellationToken.None);
        Assert.True(ready);
        // Success on the third probe means only two waits, one between each pair of probes.
        Assert.Equal([TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1)], delays);

        probes = 0;
        delays.Clear();
        Assert.False(await ServiceReadiness.WaitAsync(
            _ => Task.FromResult(false),
            (delay, _) => { delays.Add(delay); return Task.CompletedTask; },
            attempts: 3, TimeSpan.FromSeconds(1), CancellationToken.None));
        // Three failed probes give two waits, with no wait after the last probe.
        Assert.Equal(2, delays.Count);
    }

    [Fact]
    public void LaunchOptions_FindTheOpenConfigurationSwitchAnywhere()
    {
        Assert.True(TrayLaunchOptions.Parse(["--minimized", "--OPEN-Configuration"]).OpenConfiguration);
        // Matching is case-insensitive but exact, so a shorter prefix does not count.
        Assert.False(TrayLaunchOptions.Parse(["--open"]).OpenConfiguration);
    }
}

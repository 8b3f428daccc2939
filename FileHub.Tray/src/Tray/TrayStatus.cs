/*
 * Reduces the service's status JSON to a health level and the tooltip text for it.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace FileHub.Tray;

public enum TrayHealth
{
    Healthy,
    Attention,
    Unreachable,
}

public static class TrayStatus
{
    public const string UnreachableText = "Oblatec File Hub: service not reachable";

    public static (TrayHealth Health, string Text) Evaluate(JsonElement status)
    {
        var watchedFolderCount = 0;
        var failedUploadCount = 0;
        var attentionFolderCount = 0;
        var disconnectedEnvironmentCount = 0;
        // A missing environments, connected, agents, failedCount or state property throws
        // KeyNotFoundException, and the caller treats that as unreachable.
        foreach (var environment in status.GetProperty("environments").EnumerateArray())
        {
            if (!environment.GetProperty("connected").GetBoolean())
            {
                disconnectedEnvironmentCount++;
            }

            foreach (var agent in environment.GetProperty("agents").EnumerateArray())
            {
                // Each agent counts as one watched folder.
                watchedFolderCount++;
                failedUploadCount += agent.GetProperty("failedCount").GetInt32();
                var state = agent.GetProperty("state").GetString();
                if (state is "Blocked" or "NotConnected")
                {
                    attentionFolderCount++;
                }
            }
        }

        // For example, one disconnected environment and 2 failed uploads give Attention with the
        // reasons "1 environment(s) not connected, 2 failed upload(s)", always in this order. An
        // empty environments array gives Healthy with 0 folders.
        if (disconnectedEnvironmentCount > 0 || failedUploadCount > 0 || attentionFolderCount > 0)
        {
            var reasons = new List<string>();
            if (disconnectedEnvironmentCount > 0) reasons.Add($"{disconnectedEnvironmentCount} environment(s) not connected");
            if (failedUploadCount > 0) reasons.Add($"{failedUploadCount} failed upload(s)");
            if (attentionFolderCount > 0) reasons.Add($"{attentionFolderCount} watched folder(s) need attention");
            return (TrayHealth.Attention, "Oblatec File Hub: " + string.Join(", ", reasons));
        }

        return (TrayHealth.Healthy, $"Oblatec File Hub: {watchedFolderCount} folder(s) watched");
    }
}

/*
 * Implements the offline enroll command: it parses the name, URL and key flags, loads hub.json,
 * and finds any existing environment whose slug matches the name case-insensitively. A new record
 * is built against the state without that match, keeps the match's FileAgents, and replaces it.
 * The API key goes to the persistent secret store before the updated state is saved. Exit codes
 * are 0 for help or success, 2 for usage errors and 1 when record validation fails.
 */
using System.Collections.Immutable;
using FileHub.Hub;

namespace FileHub.Cli;

/// <summary>
/// <c>file-hub enroll</c>: registers a Oblatec environment without a network
/// call. It writes the environment record and its API key to files (hub.json +
/// the platform secret store) and exits 0, so a silent installer can create the
/// service before the hub exists. The host connects and syncs on its next start.
/// </summary>
public static class EnrollCli
{
    private const string Usage = """
        Usage: file-hub enroll --name <name> --url <url> --key <apiKey>

        Registers a Oblatec environment offline: the environment is written to
        hub.json and the API key to the platform secret store. No network
        traffic is generated - the service connects and syncs at its next
        start.

        Options:
          --name <name>    Display name of the environment (e.g. Production).
          --url <url>      Absolute http(s) URL of the Oblatec instance.
          --key <apiKey>   API key for this hub in that environment.
          -h, --help       Show this help.

        Enrolling a name that already exists updates that environment's URL
        and API key in place (its FileAgents are kept), so repeated silent
        installs are safe.

        If the OblatecFileHub service is already running, restart it to pick
        up the new environment.
        """;

    public static int Run(string[] args, FileHubOptions options, TextWriter output)
    {
        // Help is checked before parsing, so it wins even when other or invalid arguments are
        // present.
        if (args.Any(a => a is "--help" or "-h"))
        {
            output.WriteLine(Usage);
            return 0;
        }

        string? name = null, url = null, apiKey = null;
        for (int i = 0; i < args.Length; i++)
        {
            // A flag in the last position has no value and falls to the default case; for example
            // "--name Prod --url" stops at "--url" with exit 2. A repeated flag simply overwrites
            // the earlier value.
            bool hasValue = i < args.Length - 1;
            switch (args[i])
            {
                case "--name" when hasValue: name = args[++i]; break;
                case "--url" when hasValue: url = args[++i]; break;
                case "--key" when hasValue: apiKey = args[++i]; break;
                default:
                    output.WriteLine($"Unexpected argument '{args[i]}'.");
                    output.WriteLine(Usage);
                    return 2;
            }
        }

        if (name is null || url is null || apiKey is null)
        {
            output.WriteLine("--name, --url, and --key are all required.");
            output.WriteLine(Usage);
            return 2;
        }

        string hubPath = Path.Combine(options.DataDir, "hub.json");
        HubStateStore stateStore = new(hubPath);
        HubState state = stateStore.Load();

        string slug = EnvironmentRegistration.Slugify(name.Trim());
        EnvironmentRecord? existing = state.Environments
            .FirstOrDefault(e => string.Equals(e.Slug, slug, StringComparison.OrdinalIgnoreCase));
        // When there is no match, existing is null and every environment stays in this list.
        List<EnvironmentRecord> others = state.Environments.Where(e => e != existing).ToList();

        EnvironmentRecord record;
        try
        {
            // The record being replaced is left out of the state passed here, so the old entry
            // with the same slug is not part of what the new record is built against.
            record = EnvironmentRegistration.CreateRecord(state with { Environments = others }, name, url, apiKey, DateTimeOffset.UtcNow);
        }
        catch (HubValidationException ex)
        {
            output.WriteLine(ex.Message);
            return 1;
        }

        // Carries over the FileAgents of a re-enrolled environment, or an empty list for a new
        // one, so only the URL and key change.
        record = record with { FileAgents = existing?.FileAgents ?? [] };

        ISecretStore secrets = SecretStores.CreatePersistent(options.DataDir, new SecretRedactor());
        // The key is stored under the record's slug, which is the same key the secret store is
        // later read by.
        secrets.Set(record.Slug, apiKey);

        // The replaced record moves to the end of the environment list.
        stateStore.Save(state with { Environments = [.. others, record] });

        output.WriteLine(existing is null
            ? $"Enrolled environment '{record.Name}' [{record.Slug}] -> {record.Url}"
            : $"Updated environment '{record.Name}' [{record.Slug}] -> {record.Url}");
        output.WriteLine("If the OblatecFileHub service is running, restart it to pick up the new environment.");
        return 0;
    }
}

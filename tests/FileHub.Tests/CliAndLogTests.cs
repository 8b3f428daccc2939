/*
 * Tests the offline enroll command, run in-process against a temporary data folder, and the
 * console formatter that masks API keys. xUnit builds a new instance for each test, so each test
 * gets its own folder, which Dispose deletes. The test checks enrollment by reading hub.json
 * through HubStateStore and by reading the key back through a fresh persistent secret store, as a
 * later run of the hub would.
 */
using FileHub.Cli;
using FileHub.Hub;
using Microsoft.Extensions.Logging;
using Xunit;

namespace FileHub.Tests;

public sealed class CliAndLogTests : IDisposable
{
    private readonly string _dataDir = Directory.CreateTempSubdirectory("filehub-cli-").FullName;

    /// <summary>
    /// Runs EnrollCli in-process with DataDir set to this test's folder. It returns the exit code
    /// and everything the command wrote.
    /// </summary>
    private (int Code, string Output) Enroll(params string[] args)
    {
        StringWriter output = new();
        int code = EnrollCli.Run(args, new FileHubOptions { DataDir = _dataDir }, output);
        return (code, output.ToString());
    }

    /// <summary>
    /// Builds a new persistent store over the same folder, so the key is read back from disk rather
    /// than from anything the command held.
    /// </summary>
    private string StoredKey(string slug) =>
        SecretStores.CreatePersistent(_dataDir, new SecretRedactor()).TryGet(slug)!;

    [Fact]
    public void Enroll_RegistersOffline_AndAgainKeepsTheFileAgents()
    {
        // The name "Lab A" gives the slug "lab-a", and the URL comes back with a trailing slash
        // added.
        Assert.Equal(0, Enroll("--name", "Lab A", "--url", "https://lab.example", "--key", "first-key-123").Code);
        HubStateStore store = new(Path.Combine(_dataDir, "hub.json"));
        EnvironmentRecord record = Assert.Single(store.Load().Environments);
        Assert.Equal(("lab-a", "https://lab.example/"), (record.Slug, record.Url));
        Assert.Equal("first-key-123", StoredKey("lab-a"));

        FileAgentRecord agent = new() { Name = "Bench", Folder = "/data/bench" };
        // Gives the stored environment a file agent before enrolling again, so the test can see
        // that re-enrolling keeps it.
        store.Save(new HubState { Environments = [record with { FileAgents = [agent] }] });
        // "LAB a" maps to the same slug, so this run updates that environment's URL and key
        // instead of adding a second one.
        var (code, output) = Enroll("--name", "LAB a", "--url", "https://new.example", "--key", "second-key-456");
        Assert.Equal(0, code);
        Assert.StartsWith("Updated environment", output);
        record = Assert.Single(store.Load().Environments);
        Assert.Equal("https://new.example/", record.Url);
        Assert.Equal([agent], record.FileAgents);
        Assert.Equal("second-key-456", StoredKey("lab-a"));
    }

    [Fact]
    public void Enroll_SeparatesUsageErrorsFromInvalidValues()
    {
        // Exit code 2 marks usage errors, such as a missing --key or the unknown --force. Exit
        // code 1 marks values that parse but are refused, such as a 5-character key or the name
        // "!!".
        Assert.Equal(2, Enroll("--name", "Lab", "--url", "https://x").Code);
        Assert.Equal(2, Enroll("--name", "Lab", "--url", "https://x", "--key", "k-123456789", "--force").Code);
        var (code, output) = Enroll("--name", "Lab", "--url", "https://x", "--key", "short");
        Assert.Equal((1, "An API key is at least 8 characters - paste the full key."), (code, output.Trim()));
        Assert.Equal(1, Enroll("--name", "!!", "--url", "https://x", "--key", "k-123456789").Code);
        Assert.Contains("Usage: file-hub enroll", Enroll("--bogus", "-h").Output);
        // None of the refused runs may leave a hub.json behind.
        Assert.False(File.Exists(Path.Combine(_dataDir, "hub.json")));
    }

    [Fact]
    public void ConsoleLog_MasksApiKeysOfTheSecretStore()
    {
        // As Program.cs joins them: the stores register every key they write or read with the formatter's redactor.
        SecretRedactor redactor = new();
        ISecretStore secrets = new EnvironmentVariableSecretStore(SecretStores.CreatePersistent(_dataDir, redactor), redactor);
        secrets.Set("lab", "stored-secret-1");
        // This variable is process-wide, which is why the finally block clears it even when an
        // assertion fails.
        Environment.SetEnvironmentVariable("FILEHUB_APIKEY_ENV_VAR", "variable-secret-2");
        try
        {
            // A new redactor starts empty and learns keys only as they are read. The two TryGet
            // calls must therefore run before the formatter writes. The slug "env-var" is read
            // from FILEHUB_APIKEY_ENV_VAR.
            SecretRedactor afterRestart = new();
            ISecretStore reread = new EnvironmentVariableSecretStore(SecretStores.CreatePersistent(_dataDir, afterRestart), afterRestart);
            Assert.Equal("stored-secret-1", reread.TryGet("lab"));
            Assert.Equal("variable-secret-2", reread.TryGet("env-var"));

            StringWriter console = new();
            new RedactingConsoleFormatter(afterRestart).Write(
                new Microsoft.Extensions.Logging.Abstractions.LogEntry<string>(
                    LogLevel.Warning, "FileHub", default, "keys stored-secret-1 and variable-secret-2x",
                    new InvalidOperationException("inner stored-secret-1"), (state, _) => state),
                null, console);
            string line = console.ToString();
            // Masking works on substrings, so "variable-secret-2x" keeps its trailing "x". The
            // exception text is masked as well.
            Assert.Contains("warn FileHub: keys *** and ***x", line);
            Assert.Contains("inner ***", line);
            Assert.DoesNotContain("secret-", line);
        }
        finally
        {
            Environment.SetEnvironmentVariable("FILEHUB_APIKEY_ENV_VAR", null);
        }
    }

    public void Dispose() => Directory.Delete(_dataDir, recursive: true);
}

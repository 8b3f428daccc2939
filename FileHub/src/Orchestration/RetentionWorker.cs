using System.Security.Cryptography;
using FileHub.Oblatec;
using FileHub.Spooling;
using Microsoft.Extensions.Logging;

namespace FileHub.Orchestration;

/// <summary>
/// Applies an agent's <c>afterUpload</c> action to the watched file and ages out the archive in
/// <c>uploaded/</c> under the watched folder.
/// </summary>
public sealed class RetentionWorker
{
    /// <summary>The archive folder under a watched folder; the watcher ignores it.</summary>
    public const string ArchiveFolderName = "uploaded";

    private readonly TimeProvider _clock;
    private readonly ILogger<RetentionWorker> _logger;

    public RetentionWorker(TimeProvider clock, ILogger<RetentionWorker> logger)
    {
        _clock = clock;
        _logger = logger;
    }

    /// <summary>Whether a file stands at the item's relative path in the watched folder.</summary>
    public static bool IsSourceInPlace(string watchFolder, SpoolItem item) => File.Exists(SourcePath(watchFolder, item));

    /// <summary>Whether the file in the watched folder is still the version that was uploaded.</summary>
    public async Task<bool> IsUploadedVersionInPlaceAsync(string folder, SpoolItem item, CancellationToken cancellationToken)
    {
        string path = SourcePath(folder, item);
        if (!File.Exists(path))
        {
            return false;
        }
        await using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 80 * 1024, useAsync: true);
        byte[] hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        return string.Equals(Convert.ToHexStringLower(hash), item.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Moves or deletes the uploaded file as configured. Both act only when <paramref name="verified"/>, so a file
    /// that was changed after its upload is never taken from the operator.
    /// </summary>
    public void ApplyAfterUpload(string folder, FileAgentConfig config, SpoolItem item, bool verified)
    {
        if (config.AfterUpload == AfterUploadAction.Leave || !verified)
        {
            return;
        }

        string source = SourcePath(folder, item);
        if (config.AfterUpload == AfterUploadAction.Delete)
        {
            File.Delete(source);
            _logger.LogInformation("Deleted uploaded file {RelativePath}", item.RelativePath);
            return;
        }

        string target = Path.Combine(folder, ArchiveFolderName, item.RelativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Move(source, target, overwrite: true);
        // A move keeps the file's times, so the archive's age is stamped here: retention counts from the move.
        File.SetLastWriteTimeUtc(target, _clock.GetUtcNow().UtcDateTime);
        _logger.LogInformation("Moved uploaded file {RelativePath} to {Archive}/", item.RelativePath, ArchiveFolderName);
    }

    /// <summary>Removes the files that have stayed in the archive longer than <c>retentionDays</c>.</summary>
    public Task SweepArchiveOnceAsync(string folder, FileAgentConfig config)
    {
        string archive = Path.Combine(folder, ArchiveFolderName);
        if (!Directory.Exists(archive))
        {
            return Task.CompletedTask;
        }

        DateTime cutoff = _clock.GetUtcNow().UtcDateTime - TimeSpan.FromDays(config.RetentionDays);
        foreach (string file in Directory.EnumerateFiles(archive, "*", SearchOption.AllDirectories))
        {
            if (File.GetLastWriteTimeUtc(file) < cutoff)
            {
                File.Delete(file);
                _logger.LogInformation("Removed {File} from the archive after {Days} days", file, config.RetentionDays);
            }
        }
        return Task.CompletedTask;
    }

    private static string SourcePath(string folder, SpoolItem item) => Path.Combine(folder, item.RelativePath);
}

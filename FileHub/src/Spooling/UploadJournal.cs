/*
 * Writes journal records as one JSON object per line and reads them back across the active and
 * rotated files. Each append first trims any partial line left by an interrupted write. It then
 * rotates if the active file has reached the size cap, and only then appends and flushes to disk,
 * so reads and later appends see whole lines. Rotation moves older files to higher numbers, which
 * is why reading walks from the highest index down to the active file.
 */
using System.Text;
using System.Text.Json;

namespace FileHub.Spooling;

/// <summary>
/// Append-only journal of spool lifecycle events, capped by size with
/// numbered rotation (.1 .. .N). Records are durable once the append
/// stream has been flushed.
/// </summary>
public sealed class UploadJournal
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading.
    /// </summary>
    private static readonly JsonSerializerOptions s_json = new(JsonSerializerDefaults.Web);

    private readonly string _directory;
    private readonly long _maxBytes;
    private readonly int _maxRotatedFiles;
    private readonly string _activePath;

    public UploadJournal(string directory, long maxBytes, int maxRotatedFiles)
    {
        _directory = directory;
        _maxBytes = maxBytes;
        _maxRotatedFiles = maxRotatedFiles;
        _activePath = Path.Combine(_directory, "journal.jsonl");
    }

    public string ActivePath => _activePath;

    public async Task AppendAsync(JournalEntry entry, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_directory);
        TruncateIncompleteTail();
        // The size check runs before the write, so the active file can exceed the cap by one
        // record and rotates on the next append.
        RotateIfNeeded();

        var json = JsonSerializer.Serialize(entry, s_json) + "\n";
        await using var stream = new FileStream(
            _activePath, FileMode.Append, FileAccess.Write, FileShare.Read);
        await stream.WriteAsync(Encoding.UTF8.GetBytes(json), cancellationToken);
        stream.Flush(flushToDisk: true);
    }

    /// <summary>
    /// Reads every journal file, oldest first, tolerating a partial trailing
    /// line. Used by replay.
    /// </summary>
    public async Task<IReadOnlyList<JournalEntry>> ReadAllAsync(CancellationToken cancellationToken)
    {
        var entries = new List<JournalEntry>();

        foreach (var file in EnumerateFilesOldestFirst())
        {
            string content;
            try
            {
                content = await ReadSharedAsync(file, cancellationToken);
            }
            catch (FileNotFoundException)
            {
                continue; // rotated away between enumeration and read
            }

            var lastNewline = content.LastIndexOf('\n');
            if (lastNewline < 0)
            {
                continue; // no complete record
            }

            // Only text up to the last newline is parsed; a complete line holding invalid JSON
            // still throws.
            foreach (var line in content[..(lastNewline + 1)].Split('\n'))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                entries.Add(JsonSerializer.Deserialize<JournalEntry>(line, s_json)!);
            }
        }

        return entries;
    }

    private static async Task<string> ReadSharedAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete, bufferSize: 4096,
            useAsync: true);
        using var reader = new StreamReader(stream);
        return await reader.ReadToEndAsync(cancellationToken);
    }

    private IEnumerable<string> EnumerateFilesOldestFirst()
    {
        for (var i = _maxRotatedFiles; i >= 1; i--)
        {
            var rotated = RotatedPath(i);
            if (File.Exists(rotated))
            {
                yield return rotated;
            }
        }

        if (File.Exists(_activePath))
        {
            yield return _activePath;
        }
    }

    private void TruncateIncompleteTail()
    {
        if (!File.Exists(_activePath)) return;

        using var stream = new FileStream(_activePath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
        var length = stream.Length;
        // This scans backward one byte at a time for the last newline. For "A\nB" (length 3) it
        // stops with length 2, and a file with no newline at all shrinks to zero.
        while (length > 0)
        {
            stream.Position = length - 1;
            if (stream.ReadByte() == '\n') break;
            length--;
        }

        if (length < stream.Length)
        {
            stream.SetLength(length);
            stream.Flush(flushToDisk: true);
        }
    }

    private void RotateIfNeeded()
    {
        var info = new FileInfo(_activePath);
        if (!info.Exists || info.Length < _maxBytes) return;

        var oldest = RotatedPath(_maxRotatedFiles);
        // With four rotated files, .4 is deleted, then .3 moves to .4, .2 to .3 and .1 to .2, and
        // the active file becomes .1.
        if (File.Exists(oldest)) File.Delete(oldest);

        for (var i = _maxRotatedFiles - 1; i >= 1; i--)
        {
            var from = RotatedPath(i);
            if (File.Exists(from)) File.Move(from, RotatedPath(i + 1));
        }

        File.Move(_activePath, RotatedPath(1));
    }

    private string RotatedPath(int index) => Path.Combine(_directory, $"journal.{index}.jsonl");
}

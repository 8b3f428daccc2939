/*
 * Spool settings: a required root path, and defaults of a 10 GiB spool, 5 MiB journal files and
 * four rotated files.
 */
namespace FileHub.Spooling;

public sealed record SpoolOptions
{
    public required string RootPath { get; init; }
    public long MaxSpoolBytes { get; init; } = 10L * 1024 * 1024 * 1024;
    public long MaxJournalBytes { get; init; } = 5L * 1024 * 1024;
    public int MaxJournalFiles { get; init; } = 4;
}

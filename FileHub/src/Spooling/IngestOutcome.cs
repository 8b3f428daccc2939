/*
 * Result of ingesting one spooled item: ingested, duplicate, or quota-rejected.
 */
namespace FileHub.Spooling;

public enum IngestOutcome
{
    Ingested = 0,
    DuplicateSkipped = 1,
    QuotaRejected = 2,
}

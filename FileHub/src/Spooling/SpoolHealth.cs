/*
 * Spool health: normal, or quota exceeded.
 */
namespace FileHub.Spooling;

public enum SpoolHealth
{
    Ok = 0,
    QuotaExceeded = 1,
}

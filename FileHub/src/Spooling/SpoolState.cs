/*
 * State of a spooled item: pending upload or failed.
 */
namespace FileHub.Spooling;

public enum SpoolState
{
    Pending = 0,
    Failed = 1,
}

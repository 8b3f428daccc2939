/*
 * States of a watched folder agent: watching, degraded or blocked.
 */
namespace FileHub.Orchestration;

public enum FileAgentState
{
    Watching = 0,
    Degraded = 1,
    Blocked = 2,
}

namespace FileHub.Orchestration;
using FileHub.Spooling;

/// <summary>
/// Off-poll backoff for the hub-owned upload queue: after the Nth failed attempt the next one waits
/// <c>initial * 2^(N-1)</c>, capped at <see cref="MaxDelay"/>. Without it a doomed item would be retried on every
/// supervision pass.
/// </summary>
public sealed record UploadBackoffPolicy
{
    public TimeSpan InitialDelay { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan MaxDelay { get; init; } = TimeSpan.FromMinutes(15);

    /// <summary>The delay owed after <paramref name="attempts"/> failed deliveries (0 → none).</summary>
    public TimeSpan DelayAfter(int attempts)
    {
        if (attempts <= 0) return TimeSpan.Zero;
        // Doubles per attempt from the initial delay: with the 5 s default, attempts 1, 2, 3 give
        // 5 s, 10 s, 20 s; from attempt 9 on (1280 s) the 15 min cap applies. Computing in double
        // keeps large attempt counts from overflowing before the clamp.
        double ms = InitialDelay.TotalMilliseconds * Math.Pow(2, attempts - 1);
        return TimeSpan.FromMilliseconds(Math.Min(MaxDelay.TotalMilliseconds, ms));
    }

    /// <summary>When the item is next worth attempting (<see cref="DateTimeOffset.MinValue"/> → immediately).</summary>
    public DateTimeOffset NextAttemptUtc(SpoolItem item) =>
        item.Attempts == 0 || item.LastAttemptUtc is null
            ? DateTimeOffset.MinValue
            : item.LastAttemptUtc.Value + DelayAfter(item.Attempts);

    /// <summary>
    /// An item never attempted, or with no recorded attempt time, is always due.
    /// </summary>
    public bool IsDue(SpoolItem item, DateTimeOffset now) => now >= NextAttemptUtc(item);
}

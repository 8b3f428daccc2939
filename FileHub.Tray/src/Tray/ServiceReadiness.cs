namespace FileHub.Tray;

using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// How the startup flow bounds its wait for the service.
/// </summary>
public static class ServiceReadiness
{
    /// <summary>How long the service gets to start, in polling attempts.</summary>
    public const int DefaultAttempts = 30;

    /// <summary>The delay between polling attempts.</summary>
    public static readonly System.TimeSpan DefaultInterval = System.TimeSpan.FromSeconds(1);

    /// <summary>
    /// Calls <paramref name="probeAsync"/> up to <paramref name="attempts"/> times, sleeping
    /// <paramref name="interval"/> between tries, and reports whether any try succeeded.
    /// </summary>
    /// <param name="delayAsync">
    /// How to wait between tries. Injected so the bounded loop can be tested without
    /// sleeping in real time.
    /// </param>
    /// <remarks>
    /// Running out of attempts is a normal outcome, not an error, so it is the return
    /// value rather than an exception. Cancellation propagates as
    /// <see cref="System.OperationCanceledException"/>.
    /// </remarks>
    public static async Task<bool> WaitAsync(
        System.Func<CancellationToken, Task<bool>> probeAsync,
        System.Func<System.TimeSpan, CancellationToken, Task> delayAsync,
        int attempts,
        System.TimeSpan interval,
        CancellationToken cancellationToken)
    {
        // With zero or negative attempts the probe never runs and the result is false.
        for (var attempt = 1; attempt <= attempts; attempt++)
        {
            if (await probeAsync(cancellationToken))
            {
                return true;
            }

            // No delay after the final try, so 30 attempts at one second wait at most 29 seconds
            // plus probe time.
            if (attempt < attempts)
            {
                await delayAsync(interval, cancellationToken);
            }
        }

        return false;
    }
}

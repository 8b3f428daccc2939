using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using FileHub.Spooling;
using Microsoft.Extensions.Logging;

namespace FileHub.Oblatec;

/// <summary>
/// The hub's conversation with the instrument-inbox. Every method retries any <i>retryable</i> failure with capped,
/// jittered backoff, up to <see cref="InboxClientOptions.MaxAttempts"/> attempts, after which
/// <see cref="InboxUnavailableException"/> is thrown.
/// <para>
/// A response the inbox will <i>never</i> accept ends that loop at once and surfaces as
/// <see cref="InboxRejectedException"/>. The host's cancellation also ends it.
/// </para>
/// </summary>
public sealed class InboxClient : IInboxClient
{
    /// <remarks>
    /// The web defaults: camelCase property names.
    /// </remarks>
    private static readonly JsonSerializerOptions s_json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Used only for the FileAgent upsert, so unset optional fields of the initial config are left
    /// out of the request rather than sent as null.
    /// </summary>
    private static readonly JsonSerializerOptions s_jsonOmitNull = new(s_json)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly HttpClient _http;
    private readonly InboxClientOptions _options;
    private readonly TimeProvider _clock;
    private readonly ILogger<InboxClient> _logger;

    public InboxClient(HttpClient http, InboxClientOptions options, TimeProvider clock, ILogger<InboxClient> logger)
    {
        _http = http;
        _options = options;
        _clock = clock;
        _logger = logger;
        // Routed through the injected clock so a test TimeProvider controls the wait; tests may
        // also replace DelayAsync outright.
        DelayAsync = (delay, ct) => Task.Delay(delay, _clock, ct);
    }

    internal Func<TimeSpan, CancellationToken, Task> DelayAsync { get; set; }

    public string HubName => _options.HubName;

    public Task RegisterHubAsync(CancellationToken cancellationToken) =>
        SendWithRetryAsync(
            () => new HttpRequestMessage(HttpMethod.Post, Url("api/instrument/hub"))
            {
                Content = JsonContent.Create(new { name = _options.HubName, status = "Active" }, options: s_json),
            },
            DrainAsync,
            "register hub",
            cancellationToken);

    /// <remarks>
    /// <c>type: "FileAgent"</c>, always.
    /// </remarks>
    /// <param name="id">The inbox device id.</param>
    public Task UpsertFileAgentAsync(
        string id, string deviceSerial, string port, string status, FileAgentConfig initialConfig, CancellationToken cancellationToken) =>
        SendWithRetryAsync(
            () => new HttpRequestMessage(HttpMethod.Post, Url("api/instrument/device"))
            {
                Content = JsonContent.Create(
                    new
                    {
                        id,
                        macId = deviceSerial,
                        serialNumber = deviceSerial,
                        hub = _options.HubName,
                        port,
                        status,
                        manufacturer = "Oblatec File Hub",
                        type = "FileAgent",
                        properties = initialConfig,
                    },
                    options: s_jsonOmitNull),
            },
            DrainAsync,
            $"upsert FileAgent {id}",
            cancellationToken);

    public Task<DeviceDto?> GetFileAgentAsync(string deviceId, CancellationToken cancellationToken) =>
        SendWithRetryAsync(
            () => new HttpRequestMessage(HttpMethod.Get, Url($"api/instrument/device/{Uri.EscapeDataString(deviceId)}")),
            async (response, ct) => await response.Content.ReadFromJsonAsync<DeviceDto>(s_json, ct),
            $"get FileAgent {deviceId}",
            cancellationToken);

    /// <remarks>
    /// The spool's <i>recorded</i> <c>SHA-256</c> is forwarded as <c>headerHash</c>.
    /// </remarks>
    public Task<IngestReceipt?> IngestAsync(SpoolItem item, string payloadPath, CancellationToken cancellationToken) =>
        SendWithRetryAsync(
            () =>
            {
                // Opened per attempt, not per call: a sent request's content is disposed, so replaying the same
                // stream instance on the next attempt would not work.
                var payload = OpenPayload(item, payloadPath);
                var metadata = new
                {
                    device = item.FileAgentId,
                    fileName = item.RelativePath,
                    headerHash = item.Sha256,
                    fileCreatedUtc = item.CreatedUtc,
                    fileModifiedUtc = item.ModifiedUtc,
                };

                var content = new StreamContent(payload);
                // The content type is chosen from the relative path's extension.
                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(MimeTypes.FromFileName(item.RelativePath));

                var form = new MultipartFormDataContent
                {
                    { JsonContent.Create(metadata, options: s_json), "metadata" },

                    // The filename is the <i>basename</i>. The full relative path travels in the metadata.
                    { content, "file", Path.GetFileName(item.RelativePath) },
                };

                return new HttpRequestMessage(HttpMethod.Post, Url("api/instrument/inbox")) { Content = form };
            },
            async (response, ct) => await response.Content.ReadFromJsonAsync<IngestReceipt>(s_json, ct),
            $"ingest {item.RelativePath}",
            cancellationToken);

    /// <remarks>
    /// A missing payload is not transient, so it is reported as <see cref="InboxPayloadMissingException"/> rather
    /// than retried.
    /// </remarks>
    private static FileStream OpenPayload(SpoolItem item, string payloadPath)
    {
        try
        {
            // FileShare.Read lets other readers open the payload while it is uploaded, but blocks
            // writers for the duration of the attempt.
            return new FileStream(payloadPath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 81920, useAsync: true);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            // Escapes the retry loop because this exception is not in the retried set.
            throw new InboxPayloadMissingException(item.RelativePath, payloadPath, ex);
        }
    }

    private Uri Url(string relative) => new(_options.BaseAddress, relative);

    private static async Task<bool> DrainAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // The body is read fully so the connection can be returned to the pool before the response
        // is disposed.
        await response.Content.ReadAsStringAsync(cancellationToken);
        return true;
    }

    /// <summary>
    /// Sends a request with a <i>fresh</i> message from <paramref name="requestFactory"/> on every attempt – an
    /// <see cref="HttpRequestMessage"/>'s content is disposed by the send, so a retried request must never reuse one
    /// – and retries every <i>retryable</i> failure up to <see cref="InboxClientOptions.MaxAttempts"/> times. A
    /// response the inbox will never accept throws <see cref="InboxRejectedException"/>; an exhausted budget throws
    /// <see cref="InboxUnavailableException"/>.
    /// </summary>
    private async Task<T> SendWithRetryAsync<T>(
        Func<HttpRequestMessage> requestFactory,
        Func<HttpResponseMessage, CancellationToken, Task<T>> readResponseAsync,
        string operation,
        CancellationToken cancellationToken)
    {
        string? lastError = null;
        Exception? lastException = null;

        for (var attempt = 1; attempt <= _options.MaxAttempts; attempt++)
        {
            // Checked before each attempt, including after a delay, so a cancelled host stops
            // without sending another request.
            cancellationToken.ThrowIfCancellationRequested();
            HttpResponseMessage? response = null;

            try
            {
                try
                {
                    using var request = requestFactory();

                    // Read per attempt: a rotated key must take effect on the next request rather than wait for the
                    // hub to be restarted.
                    request.Headers.Add("x-api-key", _options.ApiKeyProvider());

                    // Headers-only completion keeps the body unbuffered; every path below either
                    // reads it or leaves it to the finally block to dispose.
                    response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

                    if (response.IsSuccessStatusCode)
                        return await readResponseAsync(response, cancellationToken);

                    if (!IsRetryable(response.StatusCode))
                    {
                        // The body is read before the throw because the response is disposed as
                        // the exception leaves the try.
                        var body = await response.Content.ReadAsStringAsync(cancellationToken);
                        throw new InboxRejectedException(response.StatusCode, body);
                    }

                    // A retryable status clears any earlier exception, so the final
                    // InboxUnavailableException carries only the latest failure's cause.
                    lastError = $"HTTP {(int)response.StatusCode}";
                    lastException = null;
                }
                // Narrowed deliberately: transport failures, I/O faults, unreadable responses and timeouts that are
                // not the host's own cancellation are retried; an unexpected defect propagates.
                catch (Exception ex) when ((ex is HttpRequestException or IOException or JsonException)
                                           || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
                {
                    lastError = ex.Message;
                    lastException = ex;
                }

                // No delay after the last attempt: the loop ends and the exhausted budget is
                // reported at once.
                if (attempt < _options.MaxAttempts)
                {
                    var delay = NextDelay(attempt, response);
                    _logger.LogWarning(
                        "Retryable failure on {Operation} (attempt {Attempt}/{MaxAttempts}): {Error}; retrying in {Delay}",
                        operation,
                        attempt,
                        _options.MaxAttempts,
                        lastError,
                        delay);
                    // Awaited inside the try so the previous response is disposed only after the
                    // wait; cancellation during the wait propagates as OperationCanceledException.
                    await DelayAsync(delay, cancellationToken);
                }
            }
            finally
            {
                // Runs on success too, after the reader has consumed the body, so the returned
                // value must not depend on the response staying open.
                response?.Dispose();
            }
        }

        // Only reached after every attempt was retryable; with MaxAttempts of zero or less no
        // request is sent and this is thrown with no last error.
        throw new InboxUnavailableException(
            $"{operation} failed after {_options.MaxAttempts} attempts; last error: {lastError}",
            lastException);
    }

    /// <summary>
    /// Whether a response status is worth retrying: any 5xx, plus 408 and 429, the two non-5xx statuses that still
    /// name a condition resolved by waiting. Every other failure status is final.
    /// </summary>
    private static bool IsRetryable(HttpStatusCode statusCode) =>
        (int)statusCode >= 500 || statusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests;

    /// <remarks>
    /// A server-supplied <c>Retry-After</c> is honoured ahead of our own schedule. Otherwise the delay is a random
    /// fraction of a capped exponential backoff, so that many clients do not reconnect at the same instant.
    /// </remarks>
    private TimeSpan NextDelay(int attempt, HttpResponseMessage? response)
    {
        // Null when the attempt failed with an exception rather than a response, so only jittered
        // backoff applies then.
        var retryAfter = response?.Headers.RetryAfter;
        if (retryAfter is not null)
        {
            // A zero or negative Retry-After is ignored and the computed backoff is used instead,
            // so the loop never spins without waiting.
            if (retryAfter.Delta is { } delta && delta > TimeSpan.Zero)
                return delta;
            // A Retry-After date already in the past yields a non-positive gap and likewise falls
            // back to the computed backoff.
            if (retryAfter.Date is { } date && date - _clock.GetUtcNow() is { } untilDate && untilDate > TimeSpan.Zero)
                return untilDate;
        }

        var exponential = Math.Min(
            _options.MaxBackoff.TotalMilliseconds,
            _options.InitialBackoff.TotalMilliseconds * Math.Pow(2, attempt - 1));

        // Full jitter: the wait is uniform in [0, exponential). With the defaults, attempt 3 gives
        // min(30000, 1000 × 2²) = 4000 ms, so a wait between 0 and 4 s; from attempt 6 on the cap
        // of 30 s applies.
        return TimeSpan.FromMilliseconds(Random.Shared.NextDouble() * exponential);
    }
}

public sealed record InboxClientOptions
{
    public required Uri BaseAddress { get; init; }

    /// <summary>
    /// Consulted <i>per request</i>, never captured at construction, so a rotated key takes effect on the very next
    /// request.
    /// </summary>
    public required Func<string> ApiKeyProvider { get; init; }

    /// <summary>
    /// The identity this hub registers as. Defaults to <see cref="HubIdentity.Resolve()"/>.
    /// </summary>
    public string HubName { get; init; } = HubIdentity.Resolve();

    /// <summary>
    /// The attempt budget for one request, defaulting to <c>5</c>.
    /// </summary>
    public int MaxAttempts { get; init; } = 5;

    public TimeSpan InitialBackoff { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Caps each computed backoff gap; a server's <c>Retry-After</c> is honoured as given.
    /// </summary>
    public TimeSpan MaxBackoff { get; init; } = TimeSpan.FromSeconds(30);
}

/// <summary>
/// An inbox response the hub will <i>never</i> get past, and so the one outcome of
/// <see cref="InboxClient"/>'s retry loop that is neither success, an exhausted budget nor the host's own
/// cancellation.
/// </summary>
public sealed class InboxRejectedException : Exception
{
    public InboxRejectedException(HttpStatusCode statusCode, string body)
        : base($"The inbox refused the request: HTTP {(int)statusCode} {Truncate(body)}")
    {
        StatusCode = statusCode;
        ResponseBody = Truncate(body);
    }

    public HttpStatusCode StatusCode { get; }

    public string ResponseBody { get; }

    /// <summary>
    /// Caps the stored body at 500 characters plus an ellipsis, so a large error page does not
    /// bloat logs.
    /// </summary>
    private static string Truncate(string body) => body.Length <= 500 ? body : body[..500] + "...";
}

/// <summary>
/// The inbox has not answered within <see cref="InboxClientOptions.MaxAttempts"/> attempts.
/// </summary>
public sealed class InboxUnavailableException(string message, Exception? innerException = null)
    : Exception(message, innerException);

/// <summary>
/// The spooled payload of an item is gone, so no retry can upload it; the item belongs in <c>failed/</c>.
/// </summary>
public sealed class InboxPayloadMissingException(string relativePath, string payloadPath, Exception innerException)
    : Exception($"The spooled payload of {relativePath} is missing ({payloadPath}).", innerException);

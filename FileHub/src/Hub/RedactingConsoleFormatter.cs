/*
 * Console formatter that writes each log entry as one local-time timestamped line with a
 * four-letter level and the full category, appends the exception text when present, and passes the
 * whole result through the shared SecretRedactor before writing. Entries with neither message nor
 * exception are dropped.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Logging.Console;

namespace FileHub.Hub;

/// <summary>
/// Console formatter that masks registered secrets in the service log. Full
/// categories are kept verbatim.
/// </summary>
public sealed class RedactingConsoleFormatter : ConsoleFormatter
{
    public const string FormatterName = "redacting";

    private readonly SecretRedactor _redactor;

    public RedactingConsoleFormatter(SecretRedactor redactor) : base(FormatterName)
    {
        _redactor = redactor;
    }

    public override void Write<TState>(
        in LogEntry<TState> logEntry,
        IExternalScopeProvider? scopeProvider,
        TextWriter textWriter)
    {
        string message = logEntry.Formatter(logEntry.State, logEntry.Exception);
        if (message.Length == 0 && logEntry.Exception is null)
        {
            return;
        }

        string line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} {ShortLevel(logEntry.LogLevel)} {logEntry.Category}: {message}";
        if (logEntry.Exception is { } exception)
        {
            line = $"{line}{Environment.NewLine}{exception}";
        }

        // Redaction runs on the finished line, so secrets inside the category or the exception
        // text are masked too.
        textWriter.WriteLine(_redactor.Redact(line));
    }

    private static string ShortLevel(LogLevel level) => level switch
    {
        LogLevel.Trace => "trce",
        LogLevel.Debug => "dbug",
        LogLevel.Information => "info",
        LogLevel.Warning => "warn",
        LogLevel.Error => "fail",
        LogLevel.Critical => "crit",
        _ => "none",
    };
}

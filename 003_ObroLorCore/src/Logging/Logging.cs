/*
 * Builds structured log records and renders them as text. `StructuredLogger.Log` drops records
 * below the logger's minimum level, stamps the rest with the injected clock's UTC time and its
 * category, and passes the `LogEntry` to the sink. `LogFormatter.Format` turns an entry into one
 * line: a millisecond UTC timestamp, a five-character level label, the bracketed category, the
 * message, then space-separated key=value fields. Field values are formatted with the invariant
 * culture and quoted when needed. Loggers made by `ForCategory` share the sink, minimum level and
 * clock, and differ only in category.
 */
using System.Globalization;

namespace ObroLor.Core.Logging;

/// <summary>A single key/value annotation carried by a structured log entry.</summary>
public readonly record struct LogField(string Key, object? Value);

/// <summary>
/// One structured log record: a time, a severity, a category, a message, and zero or more fields.
/// </summary>
public readonly record struct LogEntry(
    DateTimeOffset Timestamp,
    LogLevel Level,
    string Category,
    string Message,
    IReadOnlyList<LogField> Fields);

/// <summary>
/// Renders <see cref="LogEntry"/> values as single-line, human-readable text for the default sink.
/// Format: <c>2026-05-04T15:10:23.412Z INFO  [core] message key=value key2="quoted value"</c>.
/// </summary>
public static class LogFormatter
{
    /// <summary>Formats one entry as a single line (no trailing newline).</summary>
    public static string Format(in LogEntry entry)
    {
        var builder = new System.Text.StringBuilder(128);

        // `UtcDateTime` normalises any offset, so the literal "Z" is accurate. For example,
        // 17:10:23.412+02:00 prints as 15:10:23.412Z, and the invariant culture keeps the digits
        // and separators fixed.
        builder.Append(entry.Timestamp.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture));
        builder.Append(' ');
        // Labels are padded to five characters so that messages line up. Any enum value outside
        // these five throws, which makes the whole `Format` call fail.
        builder.Append(LevelLabel(entry.Level));
        builder.Append(" [").Append(entry.Category).Append("] ");
        // The category, message and field keys are written as given, and only field values go
        // through the quoting in `AppendValue`.
        builder.Append(entry.Message);

        foreach (var field in entry.Fields)
        {
            builder.Append(' ').Append(field.Key).Append('=');
            AppendValue(builder, field.Value);
        }

        return builder.ToString();
    }

    private static string LevelLabel(LogLevel level) => level switch
    {
        LogLevel.Trace   => "TRACE",
        LogLevel.Debug   => "DEBUG",
        LogLevel.Info    => "INFO ",
        LogLevel.Warning => "WARN ",
        LogLevel.Error   => "ERROR",
        _ => throw new ArgumentOutOfRangeException(nameof(level), level, "Unknown log level."),
    };

    private static void AppendValue(System.Text.StringBuilder builder, object? value)
    {
        // Formattable values use a null format with the invariant culture, so a double 1.5 prints
        // as "1.5" whatever the current culture is. A null value prints as the bare word null, and
        // a `ToString` result of null becomes empty.
        var text = value switch
        {
            null => "null",
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString() ?? string.Empty,
        };

        // A value is quoted when it is empty, contains a space, or contains a double quote. So an
        // empty string prints as "", and the text say "hi" prints as "say \"hi\"", with its inner
        // quotes escaped by a backslash.
        if (text.Length == 0 || text.Contains(' ', StringComparison.Ordinal) || text.Contains('"', StringComparison.Ordinal))
        {
            builder.Append('"').Append(text.Replace("\"", "\\\"", StringComparison.Ordinal)).Append('"');
        }
        else
        {
            // Any other text is written bare, for example count=3.
            builder.Append(text);
        }
    }
}

/// <summary>
/// A structured, level-filtered logger. It filters by <see cref="MinimumLevel"/>, stamps each record
/// with a timestamp from its injected <see cref="TimeProvider"/>, and hands the entry to an
/// <see cref="ILogSink"/>. Services that log are given a category, e.g. <c>serverLogger.ForCategory("net")</c>.
/// </summary>
public sealed class StructuredLogger
{
    private readonly ILogSink _sink;
    private readonly TimeProvider _timeProvider;

    public StructuredLogger(ILogSink sink, string category, LogLevel minimumLevel = LogLevel.Info, TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(sink);
        // The category must contain a non-whitespace character, because it is printed inside
        // brackets on every line.
        ArgumentException.ThrowIfNullOrWhiteSpace(category);

        _sink = sink;
        // Without an injected provider the system clock is used. Tests can pass their own provider
        // to get fixed timestamps.
        _timeProvider = timeProvider ?? TimeProvider.System;
        Category = category;
        MinimumLevel = minimumLevel;
    }

    /// <summary>The category attached to every record this logger emits.</summary>
    public string Category { get; }

    /// <summary>
    /// The minimum level this logger emits, fixed at construction.
    /// </summary>
    public LogLevel MinimumLevel { get; }

    /// <summary>Creates a sibling logger that shares this one's sink but differs in category.</summary>
    public StructuredLogger ForCategory(string category) =>
        new(_sink, category, MinimumLevel, _timeProvider);

    /// <summary>
    /// Returns whether a record at <paramref name="level"/> would be emitted: true when it is at or
    /// above <see cref="MinimumLevel"/>. Guard expensive field construction behind it.
    /// </summary>
    public bool IsEnabled(LogLevel level) => level >= MinimumLevel;

    /// <summary>
    /// Records a message at <paramref name="level"/>. Returns immediately when the level is below
    /// <see cref="MinimumLevel"/>.
    /// </summary>
    public void Log(LogLevel level, string message, params LogField[] fields)
    {
        // Filtering happens before the clock is read or the entry is built, so a suppressed record
        // never reaches the sink. The caller has still built the params array, which is why
        // `IsEnabled` is offered as a guard.
        if (!IsEnabled(level))
        {
            return;
        }

        // The entry records the level that was passed in, and the category, which was fixed when
        // this logger was constructed.
        _sink.Write(new LogEntry(_timeProvider.GetUtcNow(), level, Category, message, fields));
    }

    /// <summary>Records a message at <see cref="LogLevel.Trace"/>.</summary>
    public void Trace(string message, params LogField[] fields) => Log(LogLevel.Trace, message, fields);

    /// <summary>Records a message at <see cref="LogLevel.Debug"/>.</summary>
    public void Debug(string message, params LogField[] fields) => Log(LogLevel.Debug, message, fields);

    /// <summary>Records a message at <see cref="LogLevel.Info"/>.</summary>
    public void Info(string message, params LogField[] fields) => Log(LogLevel.Info, message, fields);

    /// <summary>Records a message at <see cref="LogLevel.Warning"/>.</summary>
    public void Warning(string message, params LogField[] fields) => Log(LogLevel.Warning, message, fields);

    /// <summary>Records a message at <see cref="LogLevel.Error"/>.</summary>
    public void Error(string message, params LogField[] fields) => Log(LogLevel.Error, message, fields);
}

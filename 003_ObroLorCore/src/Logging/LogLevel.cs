/*
 * Ranks log entries from Trace, the least important, up to Error.
 */
namespace ObroLor.Core.Logging;

/// <summary>How important a log entry is.</summary>
public enum LogLevel
{
    Trace,
    Debug,
    Info,
    Warning,
    Error,
}

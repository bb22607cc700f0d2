/*
 * Receives each log entry as an in parameter, a read-only reference.
 */
namespace ObroLor.Core.Logging;

/// <summary>Somewhere log entries are written to.</summary>
public interface ILogSink
{
    void Write(in LogEntry entry);
}

/*
 * Writes one timestamped line per message to the current run's log in a folder, and keeps the
 * previous two runs as numbered files. Open shifts the older logs along and truncates the current
 * one. It returns an instance whose Write and Dispose share one lock over a single writer. Once
 * that writer is gone, whether from a failed open, a failed write or Dispose, every later Write
 * returns without doing anything.
 */
using System;
using System.Globalization;
using System.IO;

namespace ObroLor.Launcher.Core.Platform;

public sealed class LauncherLog : IDisposable
{
    /// <summary>
    /// Counts the current run plus its predecessors, so with 3 the slots 0, 1 and 2 are kept.
    /// </summary>
    public const int Runs = 3;
    public const string FileName = "launcher.log";

    private readonly object _lock = new();
    private readonly Func<DateTimeOffset> _clock;
    private StreamWriter? _writer;

    private LauncherLog(StreamWriter? writer, string path, Func<DateTimeOffset> clock)
    {
        _writer = writer;
        Path = path;
        _clock = clock;
    }

    public string Path { get; }

    /// <summary>
    /// Rotates the previous runs out, then opens this run's log. It never throws: if the log cannot be
    /// opened the launcher still runs, and <see cref="Write"/> does nothing.
    /// </summary>
    public static LauncherLog Open(string folder, Func<DateTimeOffset>? clock = null)
    {
        ArgumentNullException.ThrowIfNull(folder);
        string path = System.IO.Path.Combine(folder, FileName);
        try
        {
            Directory.CreateDirectory(folder);
            // "launcher.log" → "launcher.1.log" → "launcher.2.log"; the oldest one falls off.
            for (int age = Runs - 1; age >= 1; age--)
            {
                // The loop walks from the oldest slot down, so each move first empties the slot
                // the next newer file moves into. With Runs 3 it moves 1 to 2, replacing the old
                // 2, and then moves 0 to 1.
                string older = RunPath(folder, age);
                string newer = RunPath(folder, age - 1);
                if (File.Exists(newer))
                {
                    File.Move(newer, older, overwrite: true);
                }
            }
            // FileMode.Create truncates anything left in slot 0. The sharing flags let other
            // processes read or delete the log while it is held open. AutoFlush hands each line to
            // the file straight away.
            StreamWriter w = new(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
            {
                AutoFlush = true,
            };
            return new LauncherLog(w, path, clock ?? (() => DateTimeOffset.UtcNow));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Returns the same kind of instance with no writer, so callers never need a null
            // check.
            return new LauncherLog(null, path, clock ?? (() => DateTimeOffset.UtcNow));
        }
    }

    /// <summary>The file for a run that is <paramref name="runsAgo"/> runs in the past.</summary>
    public static string RunPath(string folder, int runsAgo)
        => System.IO.Path.Combine(folder,
            runsAgo == 0 ? FileName : "launcher." + runsAgo.ToString(CultureInfo.InvariantCulture) + ".log");

    public void Write(string message)
    {
        lock (_lock)
        {
            if (_writer is null)
            {
                return;
            }
            try
            {
                // A line reads as the UTC time to the second, then "Z", then the message.
                // Converting through UtcDateTime drops whatever offset the clock returned.
                _writer.WriteLine(_clock().UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                    + "Z " + message);
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException)
            {
                // Out of disk space, or the log was closed under us — a log must never end the launcher.
                _writer = null;
            }
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _writer?.Dispose();
            _writer = null;
        }
    }
}

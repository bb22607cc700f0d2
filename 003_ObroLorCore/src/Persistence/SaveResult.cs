namespace ObroLor.Core.Persistence;

/// <summary>
/// What attempting a save reported, host-neutral: the host prints
/// <see cref="Message"/> and the file's size; the timings are
/// diagnostic data.
/// </summary>
/// <param name="Succeeded">Whether the save was written.</param>
/// <param name="Message">The player-facing confirmation or reason it was not.</param>
/// <param name="Bytes">The size written, in bytes.</param>
/// <param name="CaptureMilliseconds">Time spent capturing the world, in milliseconds.</param>
/// <param name="WriteMilliseconds">Time spent encoding and writing, in milliseconds.</param>
/// <param name="Counts">What the file holds.</param>
public sealed record SaveResult(
    bool Succeeded,
    string Message,
    long Bytes,
    double CaptureMilliseconds,
    double WriteMilliseconds,
    SaveTableCounts Counts);

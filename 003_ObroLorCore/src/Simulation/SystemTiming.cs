namespace ObroLor.Core.Simulation;

/// <summary>
/// One system's share of the tick's budget, so the frame rate's breakdown is what the
/// systems say they cost rather than guesses. Times are in milliseconds.
/// </summary>
public readonly record struct SystemTiming(string Name, double AverageMilliseconds, double PeakMilliseconds, double TotalMilliseconds);

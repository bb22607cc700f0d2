namespace ObroLor.Core.Simulation;

/// <summary>
/// A snapshot of how the server is getting on — for an operator's console, not the
/// game.
/// </summary>
public readonly record struct ServerDiagnostics(
    long Tick,
    double LastTickMilliseconds,
    double AverageTickMilliseconds,
    double PeakTickMilliseconds,
    long DroppedTicks,
    int Connections,
    int Players,
    int Characters,
    bool Paused);

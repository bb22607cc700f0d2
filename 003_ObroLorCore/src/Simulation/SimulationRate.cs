/*
 * Fixes the simulation at 30 ticks a second, so one tick is about 0.0333 seconds.
 */
namespace ObroLor.Core.Simulation;

/// <summary>How fast the simulation runs.</summary>
public static class SimulationRate
{
    public const int TicksPerSecond = 30;
    public const float TickSeconds = 1f / TicksPerSecond;
    public const int MaxCatchUpTicks = 5;
}

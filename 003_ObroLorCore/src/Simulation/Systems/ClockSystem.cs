/*
 * Replaces the shared clock each tick with one that is a tick later and timeScale/30 in-game
 * seconds further on.
 */
namespace ObroLor.Core.Simulation.Systems;

/// <summary>Advances the shared world clock by one tick.</summary>
internal sealed class ClockSystem : ISimulationSystem
{
    public string Name => "clock";

    public void Run(WorldState world, float tickSeconds)
    {
        world.Clock = Advance(world.Clock, world.Definitions.Clock.TimeScale);
    }

    /// <summary>
    /// The step does not depend on tickSeconds. A scale of 60 adds 2 in-game seconds per tick.
    /// </summary>
    public static WorldClock Advance(WorldClock clock, double timeScale) => new(
        clock.Tick + 1,
        clock.InGameSeconds + timeScale / SimulationRate.TicksPerSecond);
}

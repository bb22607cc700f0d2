/*
 * One named system, run on the world state with the tick's length in seconds.
 */
namespace ObroLor.Core.Simulation;

/// <summary>One system the simulation runs every tick.</summary>
internal interface ISimulationSystem
{
    string Name { get; }

    void Run(WorldState world, float tickSeconds);
}

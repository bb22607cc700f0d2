/*
 * Copies each player's current control input onto the character they control, once per tick.
 */
using ObroLor.Core.Characters;

namespace ObroLor.Core.Simulation.Systems;

internal sealed class ControlSystem : ISimulationSystem
{
    public string Name => "control";

    public void Run(WorldState world, float tickSeconds)
    {
        foreach (var player in world.Players.All)
        {
            // Skips players with no character, a character no longer present, or a character owned
            // by another player.
            if (player.Character is not { } id ||
                !world.Characters.TryGet(id, out var character) ||
                character.Owner != player.Id)
            {
                continue;
            }

            world.Characters.Set(character with { Control = player.Control });
        }
    }
}

/*
 * One tick's movement input for a character, where None sets every field to its default.
 */
using ObroLor.Core.Simulation;

namespace ObroLor.Core.Characters;

public readonly record struct CharacterControl(PlanarVector Direction, Gait Gait, bool Aim, PlanarVector Facing, bool Guard = false)
{
    public static CharacterControl None => default;
}

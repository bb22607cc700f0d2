/*
 * Picks a spawn point by testing the planned spawn and twelve offsets around it, 1.5 metres apart.
 * It returns the first candidate clear of blocking terrain and of existing characters.
 */
using ObroLor.Core.Simulation.Movement;
using ObroLor.Core.World;

namespace ObroLor.Core.Simulation;

/// <summary>Chooses the nearest unblocked land that no existing character occupies.</summary>
internal static class SpawnPlacement
{
    private const double Spacing = 1.5d;
    
    /// <summary>
    /// Candidates are tried in this order: centre, four orthogonal neighbours, four diagonals, then
    /// four points two steps out. Offset (2, 0) tests 3 metres east of spawn.
    /// </summary>
    private static readonly (int X, int Z)[] Offsets =
    {
        (0, 0), (1, 0), (-1, 0), (0, 1), (0, -1), (1, 1), (-1, 1), (1, -1), (-1, -1),
        (2, 0), (-2, 0), (0, 2), (0, -2),
    };
    
    /// <summary>Chooses a spawn position that avoids terrain blockage and nearby characters.</summary>
    public static (double X, double Z) Choose(WorldState world, double radius)
    {
        var spawn = world.Generated.Plan.Spawn;
        foreach (var offset in Offsets)
        {
            var x = spawn.X + offset.X * Spacing;
            var z = spawn.Z + offset.Z * Spacing;
            if (IsClear(world, x, z, radius)) return (x, z);
        }
        // If all thirteen candidates fail, the planned spawn is returned without any check.
        return (spawn.X, spawn.Z);
    }
    
    /// <summary>Checks terrain blockage and character proximity for a candidate position.</summary>
    private static bool IsClear(WorldState world, double x, double z, double radius)
    {
        if (MovementResolver.IsBlocked(world.Terrain, x, z, radius)) return false;
        var point = WorldPosition.FromWorldMetres(x, 0, z);
        // A candidate too close to any existing character is not clear.
        foreach (var other in world.Characters.All)
        {
            var (dx, dz) = WorldPosition.HorizontalDelta(point, other.Position);
            // A squared distance below 1.125 means the other character is closer than about 1.06
            // metres. The radius plays no part in this test.
            if (dx * dx + dz * dz < 1.125d) return false;
        }
        return true;
    }
}

/*
 * Spawns one wolf pack from the world seed. It rolls the pack size, then for each wolf picks a
 * place in the den clearing, allocates an id and rolls a facing. Each wolf is then added to
 * Characters, Bodies and Creatures, in that order. Every roll hashes the seed together with
 * WolfStream and fixed coordinates, so one seed always gives the same pack in the same places.
 */
using ObroLor.Core.Characters;
using ObroLor.Core.Characters.Definitions;
using ObroLor.Core.Creatures;
using ObroLor.Core.Creatures.Definitions;
using ObroLor.Core.Determinism;
using ObroLor.Core.Generation.Dens;
using ObroLor.Core.Players;
using ObroLor.Core.Simulation.Movement;
using ObroLor.Core.World;

namespace ObroLor.Core.Simulation;

/// <summary>Puts a wolf pack into the clearing around the den.</summary>
internal static class WolfSpawning
{
    /// <summary>How many places to try before putting a wolf on the mouth of the den.</summary>
    private const int Attempts = 16;

    /// <summary>The hash stream the pack's rolls are drawn from.</summary>
    private const ulong WolfStream = SimulationHashChannels.WolfPack;

    /// <summary>Creates one pack inside the generated world.</summary>
    public static void CreatePack(WorldState world)
    {
        WolfPackDefinition pack = world.Definitions.WolfPack;
        CharacterDefinition kind = world.Definitions.CharacterOf(pack.Character);
        DenLayout den = world.Generated.Den;

        // Counts the pack sizes from PackMin through PackMax inclusive, so PackMin 3 and PackMax 5
        // give a span of 3.
        int span = pack.PackMax - pack.PackMin + 1;
        // The hash coordinates are fixed at 0, 0, so the size depends only on the seed.
        int packSize = pack.PackMin + SeededHash.ToRange(SeededHash.Hash(
            world.Seed, 0, 0, WolfStream), 0, span);

        for (int index = 0; index < packSize; index++)
        {
            (double x, double z) = Place(world, den, pack, kind, index);
            CharacterId id = world.Characters.AllocateId();

            // A unit roll scaled to a bearing between 0 and 2π radians, which then becomes the
            // unit facing vector (cos, sin).
            double bearing = SeededHash.ToUnitDouble(SeededHash.Hash(
                world.Seed, index + 1, 16, WolfStream)) * (2 * Math.PI);

            // Belongs to no player and starts walking with full stamina, standing at the terrain
            // height under its spawn point.
            world.Characters.Add(new CharacterState(
                id,
                PlayerId.None,
                AppearanceGenerator.Generate(world.Seed, id, world.Definitions.Appearance),
                WorldPosition.FromWorldMetres(x, world.Terrain.HeightAt(x, z), z),
                PlanarVector.Zero,
                new PlanarVector((float)Math.Cos(bearing), (float)Math.Sin(bearing)),
                (float)kind.Stamina.Max, false, 0f,
                MovementState.Walk, CharacterControl.None, default(Actions.ActionState), false, false,
                kind.DefinitionId, default(Combat.CombatState), default(TraversalState)));

            // The body starts unhurt, built from the kind's body plan and health.
            world.Bodies.Set(id, Combat.InjuryRules.Unhurt(world.Definitions.BodyPlanOf(kind), kind.Health));

            // The wolf's mind starts Unaware and records its spawn point x, z.
            world.Creatures.Set(new WolfState(id, WolfMind.Unaware, 0f, null, x, z, 0, 0, 0, WolfPhase.None, 0));
        }
    }

    /// <summary>
    /// Somewhere in the clearing to put a wolf — not blocked for its body and not on
    /// wadeable ground. A place that is not found within the attempts falls back on
    /// the mouth of the den.
    /// </summary>
    private static (double X, double Z) Place(
        WorldState world, DenLayout den, WolfPackDefinition pack, CharacterDefinition kind, int index)
    {
        // Each attempt draws fresh rolls from the wolf index and the attempt number, so a rejected
        // spot is never tried again.
        for (int attempt = 0; attempt < Attempts; attempt++)
        {
            double bearing = SeededHash.ToUnitDouble(SeededHash.Hash(
                world.Seed, index + 1, attempt, 0, WolfStream)) * (2 * Math.PI);
            // Taking the square root of a uniform roll spreads wolves evenly over the disc's area
            // instead of bunching them at the centre. With ClearingRadius 20 and SpawnRadiusShare
            // 0.5 the limit is 10, and a roll of 0.25 gives a distance of 5.
            double distance = den.ClearingRadius * pack.SpawnRadiusShare * Math.Sqrt(
                SeededHash.ToUnitDouble(SeededHash.Hash(
                    world.Seed, index + 1, attempt, 1, WolfStream)));

            double x = den.Centre.X + Math.Cos(bearing) * distance;
            double z = den.Centre.Z + Math.Sin(bearing) * distance;
            // A spot is accepted only when the wolf's collision radius fits there and the ground
            // is not wadeable.
            if (!MovementResolver.IsBlocked(world.Terrain, x, z, kind.CollisionRadius)
                && !world.Terrain.IsWadeable(x, z))
                return (x, z);
        }

        // The den front is used without those checks, and several wolves can end up sharing it.
        return (den.Front.X, den.Front.Z);
    }
}

/*
 * Scores what a wolf senses this tick on one scale, where 1 is at the wolf and 0 is at the edge of
 * a reach. Strongest checks three sources in a fixed order: every prey character by sight and by
 * hearing, then each blow, then each noise. A later candidate replaces the one kept only if it is
 * strictly stronger, so on a tie the earlier one wins, and characters beat blows and noises.
 * SightRange feeds both CanSee and the sight falloff, and IsPrey and IsWolf use the creature table
 * to filter every source.
 */
using ObroLor.Core.Characters;
using ObroLor.Core.Creatures.Definitions;
using ObroLor.Core.Simulation;

namespace ObroLor.Core.Creatures;

/// <summary>
/// What a wolf pack notices this tick, in the same number space everywhere:
/// 1 is right on top of the wolf, 0 is beyond any way it has of sensing.
/// </summary>
internal static class WolfSenses
{
    /// <summary>How far a pack's eyes carry at the given light.</summary>
    public static double SightRange(WolfPackDefinition pack, double light) =>
        pack.SightNightRange +
        (pack.SightDayRange - pack.SightNightRange) * Math.Clamp(light, 0.0, 1.0);

    /// <summary>
    /// Whether a pack at <paramref name="facing"/> can see a thing
    /// <paramref name="dx"/>, <paramref name="dz"/> away from it, at the
    /// given light: within its sight range, and within its eyes' cone.
    /// </summary>
    public static bool CanSee(
        WolfPackDefinition pack, double light, PlanarVector facing, double dx, double dz)
    {
        // SightRange blends the night and day ranges by light, clamped to 0 to 1. For example,
        // night 10, day 30 and light 0.5 give 20, and light 1.5 acts as 1 and gives 30.
        var distance = Math.Sqrt(dx * dx + dz * dz);
        if (distance > SightRange(pack, light))
        {
            return false;
        }

        // Right on top of the wolf counts as seen, whatever the cone.
        return distance < 1e-6 ||
               (dx * facing.X + dz * facing.Z) / distance >= pack.SightConeHalfAngleCosine;
    }

    /// <summary>
    /// The strongest thing the wolf perceives this tick, or none: nothing it
    /// can see or hear, and no blow struck or noise made near it.
    /// <paramref name="light"/> is the fraction of daylight reaching it;
    /// hearing doesn't change with it.
    /// </summary>
    public static Stimulus? Strongest(WorldState world, CharacterState wolf, double light)
    {
        var pack = world.Definitions.WolfPack;
        Stimulus? strongest = null;

        // This is worked out once per call, since light is the same for every character; a range
        // of zero turns sight off below and so avoids dividing by zero.
        var sightRange = SightRange(pack, light);
        foreach (var character in world.Characters.All)
        {
            if (!IsPrey(world, character))
            {
                continue;
            }

            var dx = character.Position.WorldX - wolf.Position.WorldX;
            var dz = character.Position.WorldZ - wolf.Position.WorldZ;
            var distance = Math.Sqrt(dx * dx + dz * dz);
            var strength = 0.0;

            // Sight and hearing are separate reaches; each runs its own
            // falloff, and the person carries whichever of the two is
            // stronger. Either alone is a perfectly good way to be found.
            if (sightRange > 0.0 && CanSee(pack, light, wolf.Facing, dx, dz))
            {
                // Sight range 20 and distance 5 give 0.75.
                strength = Math.Max(strength, 1.0 - distance / sightRange);
            }

            // How far a person is heard depends on how it moves.
            var hearingRange = pack.Hearing.RadiusOf(character.Movement);
            // Movement not listed in the hearing definition gives radius 0 and is skipped, which
            // also keeps the division below from using zero. Run radius 40 and distance 10 give
            // 0.75.
            if (hearingRange > 0.0 && distance <= hearingRange)
            {
                strength = Math.Max(strength, 1.0 - distance / hearingRange);
            }

            // At exactly the edge of a reach the strength is 0, and that is not kept as a
            // stimulus.
            if (strength > 0.0 && (strongest is null || strength > strongest.Value.Strength))
            {
                strongest = new Stimulus(character.Id, strength, character.Position.WorldX, character.Position.WorldZ);
            }
        }

        // A blow isn't sensed through propagation; wherever it lands inside
        // the full combat reach, the wolf's nose is on it from that
        // distance. Any struck character counts -- the sea shepherd fighting
        // back draws the pack too.
        foreach (var blow in world.Events.Blows)
        {
            // When a wolf struck, the one it hit is scored; otherwise the one who struck is
            // scored. Either way the stimulus is that character at its present position.
            var target = IsWolf(world, blow.Attacker) ? blow.Target : blow.Attacker;
            if (IsWolf(world, target) || !world.Characters.TryGet(target, out var wounded) || !IsPrey(world, wounded))
            {
                continue;
            }

            var dx = wounded.Position.WorldX - wolf.Position.WorldX;
            var dz = wounded.Position.WorldZ - wolf.Position.WorldZ;
            var distance = Math.Sqrt(dx * dx + dz * dz);
            // A combat radius of zero or less turns this source off and avoids dividing by zero.
            // Radius 50 and distance 10 give 0.8.
            if (pack.Hearing.Combat <= 0.0 || distance > pack.Hearing.Combat)
            {
                continue;
            }

            var strength = 1.0 - distance / pack.Hearing.Combat;
            if (strongest is null || strength > strongest.Value.Strength)
            {
                strongest = new Stimulus(target, strength, wounded.Position.WorldX, wounded.Position.WorldZ);
            }
        }

        // A noise isn't a blow: it announces what was done, not that it
        // connected, and the stimulus carries the position where the noise
        // was made. Wherever it lands inside the noise's own reach, the
        // wolf's nose is on it from that distance.
        foreach (var noise in world.Events.Noises)
        {
            // Only the maker's identity is checked here. Distance is measured to where the noise
            // was made, not to where the maker stands now.
            if (!world.Characters.TryGet(noise.Source, out var maker) ||
                !IsPrey(world, maker) ||
                noise.Radius <= 0.0)
            {
                continue;
            }

            var dx = noise.Position.WorldX - wolf.Position.WorldX;
            var dz = noise.Position.WorldZ - wolf.Position.WorldZ;
            var distance = Math.Sqrt(dx * dx + dz * dz);
            if (distance > noise.Radius)
            {
                continue;
            }

            var strength = 1.0 - distance / noise.Radius;
            if (strongest is null || strength > strongest.Value.Strength)
            {
                strongest = new Stimulus(noise.Source, strength, noise.Position.WorldX, noise.Position.WorldZ);
            }
        }

        // Null when no candidate was kept.
        return strongest;
    }

    /// <summary>Whether a character counts as prey: outdoors, and not a wolf.</summary>
    public static bool IsPrey(WorldState world, CharacterState character) =>
        !character.Indoors && !IsWolf(world, character.Id);

    /// <summary>
    /// Any character with an entry in the creature table counts as a wolf, whatever its state.
    /// </summary>
    public static bool IsWolf(WorldState world, CharacterId character) =>
        world.Creatures.TryGet(character, out _);
}

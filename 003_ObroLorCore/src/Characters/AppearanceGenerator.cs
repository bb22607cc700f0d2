/*
 * Derives a character's looks by hashing the world seed, the character id and a per-quality slot
 * number, so one seed and id always give the same appearance. Generate first picks a preset whose
 * min and max bounds limit the body proportions. It then draws each proportion, colour and hair
 * style from its own slot, and finally keeps the tunic and trousers apart. Pick turns a hash into
 * an index, and Range scales it into a span of reals.
 */
using System;
using ObroLor.Core.Characters.Definitions;
using ObroLor.Core.Determinism;
using ObroLor.Core.Simulation;

namespace ObroLor.Core.Characters;

/// <summary>
/// Draws a character's looks from the seed alone: the same world and id always yield the
/// same person, and the bounds are content's. Each quality takes its own draw slot, so
/// changing the draws of one changes nothing of another.
/// </summary>
public static class AppearanceGenerator
{
    /// <summary>
    /// Each slot number is part of the hash input, so renumbering or reusing one changes that
    /// quality for every existing character.
    /// </summary>
    private const long PresetDraw = 0;
    private const long HeightDraw = 1;
    private const long BuildDraw = 2;
    private const long LegDraw = 3;
    private const long ShoulderDraw = 4;
    private const long SkinDraw = 5;
    private const long HairDraw = 6;
    private const long HairStyleDraw = 7;
    private const long TunicDraw = 8;
    private const long TrousersDraw = 9;

    /// <summary>Draw a character's appearance within the definition's bounds.</summary>
    public static CharacterAppearance Generate(
        ulong worldSeed,
        CharacterId id,
        AppearanceDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);

        // The chosen preset supplies the bounds for height, build, leg ratio and shoulders below.
        var preset = Pick(worldSeed, id, PresetDraw, definition.Presets.Count);
        var bounds = definition.Presets[preset];
        var tunic = Pick(worldSeed, id, TunicDraw, definition.ClothingTones.Count);
        var trousers = Pick(worldSeed, id, TrousersDraw, definition.ClothingTones.Count);

        // Tunic and trousers never share a tone when the palette offers more than one;
        // a clash moves the trousers on to the next tone.
        if (trousers == tunic && definition.ClothingTones.Count > 1)
        {
            // With four tones and both draws landing on 3, the trousers move to (3 + 1) % 4 = 0;
            // with a single tone the clash is kept.
            trousers = (trousers + 1) % definition.ClothingTones.Count;
        }

        return new CharacterAppearance(
            preset,
            Range(worldSeed, id, HeightDraw, bounds.HeightMin, bounds.HeightMax),
            Range(worldSeed, id, BuildDraw, bounds.BuildMin, bounds.BuildMax),
            Range(worldSeed, id, LegDraw, bounds.LegRatioMin, bounds.LegRatioMax),
            Range(worldSeed, id, ShoulderDraw, bounds.ShoulderMin, bounds.ShoulderMax),
            PickColour(worldSeed, id, SkinDraw, definition.SkinTones),
            PickColour(worldSeed, id, HairDraw, definition.HairTones),
            Pick(worldSeed, id, HairStyleDraw, definition.HairStyles),
            definition.ClothingTones[tunic],
            definition.ClothingTones[trousers]);
    }

    /// <summary>
    /// Every draw mixes the same seed, id and namespace, so only the slot separates one quality
    /// from another for a given character.
    /// </summary>
    private static ulong Draw(ulong worldSeed, CharacterId id, long slot)
    {
        // Keeps these draws apart from other consumers of the same world seed.
        const ulong Namespace = SimulationHashChannels.CharacterAppearance;
        return SeededHash.Hash(worldSeed, (long)id.Value, slot, Namespace);
    }

    private static int Pick(ulong worldSeed, CharacterId id, long slot, int count)
    {
        return SeededHash.ToRange(Draw(worldSeed, id, slot), 0, count);
    }

    /// <summary>
    /// Uses the palette's own count as the range, so the index drawn always belongs to that
    /// palette.
    /// </summary>
    private static Rgb PickColour(ulong worldSeed, CharacterId id, long slot, System.Collections.Generic.IReadOnlyList<Rgb> palette)
    {
        return palette[Pick(worldSeed, id, slot, palette.Count)];
    }

    private static float Range(ulong worldSeed, CharacterId id, long slot, double min, double max)
    {
        // Interpolates linearly from a unit draw: min 1.6, max 2.0 and a unit value of 0.25 give
        // 1.6 + 0.4 × 0.25 = 1.7, narrowed to float.
        return (float)(min + ((max - min) * SeededHash.ToUnitDouble(Draw(worldSeed, id, slot))));
    }
}

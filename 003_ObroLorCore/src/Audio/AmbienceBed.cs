/*
 * Describes one ambience layer and works out how loud it is at a given time and place. Read pulls
 * its settings from a data object, asking only for the fields its source kind uses and filling
 * neutral values for the rest. LevelAt multiplies the base level by the time-of-day blend, the
 * forest and village value, the biome blend and the place's feature level. Any of these factors at
 * zero silences the bed.
 */
namespace ObroLor.Core.Audio;

using System;
using System.Collections.Generic;
using ObroLor.Core.Art;
using ObroLor.Core.Data;

/// <summary>
/// One layer of an ambience: what it sounds like (a <see cref="SoundSource"/>)
/// and how much of it there should be, by time of day and by place
/// (Section 15.2).
/// </summary>
/// <param name="Times">How loud it is at each time of day.</param>
/// <param name="Places">How loud it is by forest and by village.</param>
/// <param name="Biomes">How loud it is by biome (Section 15.2.1).</param>
/// <param name="Feature">Whether it belongs to a feature
/// (Section 15.2.2): a river, lake or sea nearby, or the altitude.</param>
public sealed record AmbienceBed(
    string Id,
    SoundSource Source,
    NoiseColour Noise,
    double Frequency,
    double Density,
    SoundFilter? Filter,
    IReadOnlyList<SoundModulation> Modulations,
    double Level,
    TimeOfDayValues Times,
    PlaceValues Places,
    BiomeValues Biomes,
    AmbienceFeature Feature)
{
    /// <summary>Reads <paramref name="data"/>, failing naming the first
    /// thing wrong with it.</summary>
    public static AmbienceBed Read(DataObject data)
    {
        ArgumentNullException.ThrowIfNull(data);

        SoundSource source = data.GetEnum<SoundSource>("source");
        // Only the four waveforms read a frequency, as in a sound's layers. Every other source gets 0.
        bool tonal = source is SoundSource.Sine or SoundSource.Triangle or SoundSource.Square or SoundSource.Saw;

        // Noise colour is read only for Noise and Dust sources, and density only for Dust. A
        // missing filter gives null and missing modulations give an empty list. Missing biomes
        // give Everywhere, which contributes 1. A missing feature gives None, which FeatureLevel
        // turns into 1.
        return new(
            data.GetString("id"),
            source,
            source is SoundSource.Noise or SoundSource.Dust ? data.GetEnum<NoiseColour>("noise") : NoiseColour.White,
            tonal ? data.GetDouble("frequency", 10, 10_000) : 0,
            source is SoundSource.Dust ? data.GetDouble("density", 0.1, 20_000) : 0,
            data.Has("filter") ? data.GetObject("filter", SoundFilter.Read) : null,
            data.Has("modulations") ? data.GetObjectArray("modulations", SoundModulation.Read) : [],
            data.GetDouble("level", 0, 2),
            data.GetObject("times", static times => TimeOfDayValues.Read(times, 0.0, 2.0)),
            data.GetObject("places", PlaceValues.Read),
            data.Has("biomes") ? data.GetObject("biomes", BiomeValues.Read) : BiomeValues.Everywhere,
            data.Has("feature") ? data.GetEnum<AmbienceFeature>("feature") : AmbienceFeature.None);
    }

    /// <summary>
    /// How loud this bed is right now, where: its own level times its
    /// level at this time of day, times where it is, times the biomes
    /// around it, times whichever of the place's own features it
    /// belongs to.
    /// </summary>
    public double LevelAt(TimeOfDay time, AmbiencePlace place)
    {
        ArgumentNullException.ThrowIfNull(place);
        // Example: a level of 0.8 with a time blend of 0.5, a place value of 1, a biome blend of
        // 0.625 and no feature gives 0.8 × 0.5 × 1 × 0.625 × 1 = 0.25.
        return Level * time.Blend(Times) * Places.At(place.Forest, place.Village) * Biomes.At(place.Biomes) * place.FeatureLevel(Feature);
    }
}

/*
 * Plain records for what the biome data reads and what classification returns: the eleven ground
 * weights a biome puts down, a text swap pair, and a per-point result. Every ground weight is read
 * in the range 0 to 1, and wet, sphagnum and rock_rise fall back to 0 when absent. BiomePoint
 * keeps the dominant generation biome and the dominant shown entry apart, because several
 * generation biomes can fold onto one entry, so the two weights can differ.
 */
using ObroLor.Core.Data;
using ObroLor.Core.Generation.Climate;

namespace ObroLor.Core.Generation.Biomes;

/// <summary>
/// The ground surface a biome puts down at each weight: dry, needles, moss, lichen, heather, snow,
/// rock, sparse, wet, sphagnum and rock rise.
/// </summary>
public sealed record BiomeGround(
    double Dry, double Needles, double Moss, double Lichen,
    double Heather, double Snow, double Rock, double Sparse,
    double Wet, double Sphagnum, double RockRise)
{
    /// <summary>Reads the ground weights; wet, sphagnum and rock_rise are optional and default to 0.</summary>
    public static BiomeGround Read(DataObject data) => new(
        data.GetDouble("dry", 0.0, 1.0), data.GetDouble("needles", 0.0, 1.0),
        data.GetDouble("moss", 0.0, 1.0), data.GetDouble("lichen", 0.0, 1.0),
        data.GetDouble("heather", 0.0, 1.0), data.GetDouble("snow", 0.0, 1.0),
        data.GetDouble("rock", 0.0, 1.0), data.GetDouble("sparse", 0.0, 1.0),
        data.Has("wet") ? data.GetDouble("wet", 0.0, 1.0) : 0.0,
        data.Has("sphagnum") ? data.GetDouble("sphagnum", 0.0, 1.0) : 0.0,
        data.Has("rock_rise") ? data.GetDouble("rock_rise", 0.0, 1.0) : 0.0);
}

/// <summary>
/// One text swap in a profile: the text to replace, and what replaces it.
/// </summary>
public sealed record PaletteSwap(string Replace, string With)
{
    /// <summary>
    /// Unlike the three optional ground weights, neither key is checked with Has before GetString
    /// reads it.
    /// </summary>
    public static PaletteSwap Read(DataObject data) => new(data.GetString("replace"), data.GetString("with"));
}

/// <summary>
/// A location's classification. Weights are in the dense biome index;
/// <see cref="BiomeMap.Fold"/> folds them onto the profile's list.
/// </summary>
/// <param name="Biome">The dominant generation-table biome, by dense index.</param>
/// <param name="BiomeWeight">Its weight.</param>
/// <param name="Shown">The dominant profile list entry.</param>
/// <param name="ShownWeight">The weight of every generation biome that folds to it, summed.</param>
public readonly record struct BiomePoint(
    ClimateSample Climate, ElevationClass Elevation, bool IsSea,
    int Biome, double BiomeWeight, int Shown, double ShownWeight);

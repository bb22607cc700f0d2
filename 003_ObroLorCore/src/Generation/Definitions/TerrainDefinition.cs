/*
 * Reads the terrain surface settings from one section, in the record's positional order. The three
 * numbers are bounded on their own, and the nested noise and hill settings are read through their
 * own Read methods. Nothing is checked between fields, so any combination within the bounds loads.
 */
namespace ObroLor.Core.Generation.Definitions;

using ObroLor.Core.Data;

/// <summary>How the terrain's surface rolls: a mean level, a gentle noise over it, and a few rounded hills.</summary>
/// <param name="BaseHeight">Mean surface level, in blocks above sea level.</param>
/// <param name="Amplitude">Peak noise deviation from the mean, in blocks.</param>
/// <param name="Noise">The gentle deviation every column takes.</param>
/// <param name="MaxRelief">Steepest rise to a neighbouring column allowed, in blocks.</param>
/// <param name="Hills">The few rounded hills raised above and around the origin.</param>
public sealed record TerrainDefinition(
    double BaseHeight,
    double Amplitude,
    NoiseDefinition Noise,
    double MaxRelief,
    HillDefinition Hills)
{
    /// <summary>
    /// Reads a terrain section, naming the offending field on error.
    /// <para>
    /// The bounds catch an authoring mistake — a surface above or below everything, or bumps that would
    /// dwarf the terrain — and nothing else: sensible pack terrain is nowhere near them.
    /// </para>
    /// </summary>
    /// <param name="data">Terrain section.</param>
    public static TerrainDefinition Read(DataObject data)
    {
        // base_height and amplitude both accept 0, while max_relief must be at least 1. Since the
        // fields are never compared, base_height 0 with amplitude 500 loads, even though that
        // noise peak is far beyond the mean level.
        return new TerrainDefinition(
            data.GetDouble("base_height", min: 0, max: 1000),
            data.GetDouble("amplitude", min: 0, max: 500),
            data.GetObject("noise", NoiseDefinition.Read),
            data.GetDouble("max_relief", min: 1, max: 1000),
            data.GetObject("hills", HillDefinition.Read));
    }
}

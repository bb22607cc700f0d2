/*
 * Reads the starting-home placement settings into an immutable record. Scalars for candidate
 * spacing, sea clearance, the ring search, the temperature window and the sampling steps are each
 * read with fixed low and high figures. Biome lists, north-line offsets and relaxation rungs come
 * from arrays of nested objects, read by NorthBiome.Read, a private wrapper and
 * HomeRelaxation.Read. Only reach and reach_step may be left out of the data.
 */
using System;
using System.Collections.Generic;
using ObroLor.Core.Data;

namespace ObroLor.Core.Generation.Climate;

/// <param name="CandidateStep">Spacing between candidate homes.</param>
/// <param name="Candidates">Candidates tested.</param>
/// <param name="SeaClearance">Metres a home must be from the sea.</param>
/// <param name="RingStep">Metres between the rings a home is moved out along.</param>
/// <param name="RingDirections">Directions tested on each ring.</param>
/// <param name="TemperatureMin">The lowest acceptable home temperature, in degrees C.</param>
/// <param name="TemperatureMax">The highest acceptable home temperature, in degrees C.</param>
/// <param name="VarietyRadius">Metres the variety region is taken over.</param>
/// <param name="VarietyStep">Metres between the cells the variety region is sampled at.</param>
/// <param name="VarietyBiomes">Biome symbols the variety region counts distinctly.</param>
/// <param name="NorthLines">Offsets, in metres, of the lines <c>North</c> measures against.</param>
/// <param name="NorthStep">Metres between the cells <c>North</c> is sampled at.</param>
/// <param name="North">Biomes nudging the home north of them.</param>
/// <param name="Reach">Biomes nudging the home back south of them.</param>
/// <param name="ReachStep">Metres between the cells <c>Reach</c> is sampled at.</param>
/// <param name="Relaxation">The rungs of the relaxation ladder.</param>
public sealed record HomePlacementRules(
    int CandidateStep,
    int Candidates,
    double SeaClearance,
    double RingStep,
    int RingDirections,
    double TemperatureMin,
    double TemperatureMax,
    double VarietyRadius,
    double VarietyStep,
    IReadOnlyList<string> VarietyBiomes,
    IReadOnlyList<double> NorthLines,
    double NorthStep,
    IReadOnlyList<NorthBiome> North,
    IReadOnlyList<NorthBiome> Reach,
    double ReachStep,
    IReadOnlyList<HomeRelaxation> Relaxation
)
{
    /// <param name="Offset">Metres.</param>
    private sealed record NorthLine(double Offset)
    {
        /// <summary>
        /// This wrapper exists so that north_lines can be read as an array of objects. Its figures
        /// of -100000 and 100000 let offsets be negative as well as positive.
        /// </summary>
        public static NorthLine Read(DataObject data) =>
            new(data.GetDouble("offset", -100000, 100000));
    }

    public static HomePlacementRules Read(DataObject data)
    {
        // The offsets are unwrapped into plain doubles in array order, so the private NorthLine
        // type never escapes into the public record.
        var northLines = new List<double>();
        foreach (var line in data.GetObjectArray("north_lines", NorthLine.Read, 1))
        {
            northLines.Add(line.Offset);
        }

        // The arguments are positional, and many of them are doubles, so their order must match
        // the record's parameters exactly. A swapped pair would still compile and silently
        // exchange values such as sea clearance and ring step. When reach is absent, its list is
        // empty and reach_step falls back to 2000 metres, which lies inside its 256 to 10000
        // figures.
        return new(
            data.GetInt("candidate_step", 256, 1000000),
            data.GetInt("candidates", 1, 1024),
            data.GetDouble("sea_clearance", 0, 100000),
            data.GetDouble("ring_step", 64, 100000),
            data.GetInt("ring_directions", 4, 64),
            data.GetDouble("temperature_min", -60, 60),
            data.GetDouble("temperature_max", -60, 60),
            data.GetDouble("variety_radius", 0, 100000),
            data.GetDouble("variety_step", 64, 10000),
            data.GetStringArray("variety_biomes"),
            northLines,
            data.GetDouble("north_step", 64, 10000),
            data.GetObjectArray("north", NorthBiome.Read),
            data.Has("reach") ? data.GetObjectArray("reach", NorthBiome.Read) : Array.Empty<NorthBiome>(),
            data.Has("reach_step") ? data.GetDouble("reach_step", 256, 10000) : 2000.0,
            data.GetObjectArray("relaxation", HomeRelaxation.Read));
    }
}

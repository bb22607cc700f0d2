/*
 * Builds four immutable rule records from data objects, each through a static Read factory that
 * reads named keys and passes them positionally to the record constructor. Nested noise settings
 * are handed to NoiseDefinition.Read through GetObject, so every Read relies on that reader for
 * its sub-objects.
 */
using ObroLor.Core.Data;

namespace ObroLor.Core.Generation.Definitions;

public sealed record SeaCliffRules(NoiseDefinition Noise, double Threshold, double Width, double Height, double Reach)
{
    /// <summary>
    /// Arguments are positional, so the getters must stay in the record's parameter order; swapping
    /// two doubles would still compile but mix up values such as threshold and width.
    /// </summary>
    public static SeaCliffRules Read(DataObject data) => new(
        data.GetObject("noise", NoiseDefinition.Read),
        data.GetDouble("threshold", -1, 1),
        data.GetDouble("width", 0.001, 2),
        data.GetDouble("height", 0, 500),
        data.GetDouble("reach", 0.0001, 1));
}

public sealed record BeachRules(double Height, double Depth, double MaxSlope)
{
    /// <summary>
    /// All three keys have a lower bound of zero, so zero is accepted for each.
    /// </summary>
    public static BeachRules Read(DataObject data) => new(
        data.GetDouble("height", 0, 20),
        data.GetDouble("depth", 0, 20),
        data.GetDouble("max_slope", 0, 5));
}

public sealed record TerraceRules(double LedgeStep, double CliffStep, double Riser, double Tread, NoiseDefinition Offset, NoiseDefinition Rock, double RockAmplitude, double UplandSlope, double UplandSlopeWidth, double MountainRock, double CliffFrom, double PassClearance)
{
    /// <summary>
    /// Twelve positional values: ledge_step allows up to 50 while cliff_step allows up to 200, and
    /// offset and rock are separate noise objects read the same way.
    /// </summary>
    public static TerraceRules Read(DataObject data) => new(
        data.GetDouble("ledge_step", 0.1, 50),
        data.GetDouble("cliff_step", 0.1, 200),
        data.GetDouble("riser", 0.001, 0.5),
        data.GetDouble("tread", 0, 1),
        data.GetObject("offset", NoiseDefinition.Read),
        data.GetObject("rock", NoiseDefinition.Read),
        data.GetDouble("rock_amplitude", 0, 4),
        data.GetDouble("upland_slope", 0, 10),
        data.GetDouble("upland_slope_width", 0.0001, 10),
        data.GetDouble("mountain_rock", 0, 4),
        data.GetDouble("cliff_from", 0, 1),
        data.GetDouble("pass_clearance", 0.001, 1));
}

public sealed record RavineRules(NoiseDefinition Noise, int Sharpness, double Threshold, double Width, double Depth, NoiseDefinition Mask, double MaskThreshold, double MaskWidth, double UplandFrom)
{
    /// <summary>
    /// sharpness is the only integer setting, read with GetInt over 1 to 16.
    /// </summary>
    public static RavineRules Read(DataObject data) => new(
        data.GetObject("noise", NoiseDefinition.Read),
        data.GetInt("sharpness", 1, 16),
        data.GetDouble("threshold", 0, 1),
        data.GetDouble("width", 0.001, 1),
        data.GetDouble("depth", 0, 500),
        data.GetObject("mask", NoiseDefinition.Read),
        data.GetDouble("mask_threshold", -1, 1),
        data.GetDouble("mask_width", 0.001, 2),
        data.GetDouble("upland_from", 0, 2));
}

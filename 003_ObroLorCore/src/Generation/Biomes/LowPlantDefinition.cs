/*
 * Builds one low plant kind from a data object, reading each radius and height within its own
 * bounds, and rejects a kind whose maximum falls below its minimum; a kind with no flower gets an
 * empty string.
 */
using ObroLor.Core.Data;

namespace ObroLor.Core.Generation.Biomes;

public sealed record LowPlantDefinition(
    string Id, LowPlantForm Form, double RadiusMin, double RadiusMax,
    double HeightMin, double HeightMax, string Colour, string Flower)
{
    public const string FilePath = "vegetation/low_plants.json";

    public static LowPlantDefinition Read(DataObject data)
    {
        var definition = new LowPlantDefinition(
            data.GetString("id"),
            data.GetEnum<LowPlantForm>("form"),
            data.GetDouble("radius_min", 0.02, 4.0),
            data.GetDouble("radius_max", 0.02, 4.0),
            data.GetDouble("height_min", 0.01, 3.0),
            data.GetDouble("height_max", 0.01, 3.0),
            data.GetString("colour"),
            data.Has("flower") ? data.GetString("flower") : string.Empty);
        // Each read checks its field alone, so the order of a minimum and maximum pair can only be
        // checked once both have been read.
        if (definition.RadiusMax < definition.RadiusMin)
        {
            throw data.Error("radius_max", "must not be less than radius_min");
        }
        if (definition.HeightMax < definition.HeightMin)
        {
            throw data.Error("height_max", "must not be less than height_min");
        }
        return definition;
    }
}

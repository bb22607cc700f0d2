using ObroLor.Core.Data;

namespace ObroLor.Core.Generation.Definitions;
/// <summary>
/// Street paving and lot clearance from config/worldgen/village_path.json: the road half-width,
/// the extra distance from a road that lots keep clear of, and the layout footprint grid spacing.
/// </summary>
/// <param name="HalfWidth">Half the road surface width, in metres.</param>
/// <param name="Clearance">Distance beyond a road's edge a lot's foundation must keep clear, in metres.</param>
/// <param name="GridSpacing">Footprint grid pitch, in metres.</param>
public sealed record VillagePathRules(double HalfWidth, double Clearance, double GridSpacing)
{
    /// <summary>
    /// Builds the validated path rules from config/worldgen/village_path.json.
    /// </summary>
    /// <param name="data">config/worldgen/village_path.json.</param>
    public static VillagePathRules Read(DataObject data)
        => new(
            data.GetDouble("half_width", 0.1, 5.0),
            data.GetDouble("clearance", 0.1, 5.0),
            data.GetDouble("grid_spacing", 0.25, 2.0));
}

/*
 * Turns one tree species config object into an immutable record. Read pulls every field through
 * DataObject with a lower and upper bound for each, and treats the two paleness values as
 * optional. It then checks that each min/max pair is in order. Both halves of a pair share the
 * same bounds, so only these later checks catch an inverted range, and the record is returned only
 * after all of them pass. TreeSpeciesId wraps the raw id string and orders ids by ordinal
 * comparison, which does not depend on culture.
 */
using ObroLor.Core.Data;

namespace ObroLor.Core.Generation.Definitions;
/// <summary>
/// Type-safe identifier for biome tree species (`tree_species/*.json`).
/// </summary>
/// <param name="Value">Lowercase id (for example oak, oak_dead).</param>
public readonly record struct TreeSpeciesId(string Value) : IComparable<TreeSpeciesId>
{
    /// <inheritdoc />
    public int CompareTo(TreeSpeciesId other) => string.CompareOrdinal(Value, other.Value);

    /// <inheritdoc />
    public override string ToString()
    {
        // A default TreeSpeciesId carries a null Value, so this falls back to an empty string
        // rather than returning null.
        return Value ?? string.Empty;
    }
}

/// <summary>
/// Tree shape assembly and size ranges from config/worldgen/tree_species/*.json.
/// </summary>
/// <param name="Id">Unique tree species id.</param>
/// <param name="Form">Assembly style of the tree shape.</param>
/// <param name="HeightMin">Minimum trunk height in metres.</param>
/// <param name="HeightMax">Maximum trunk height in metres.</param>
/// <param name="TrunkRadiusRatio">Trunk base radius as a fraction of height.</param>
/// <param name="CanopyRadiusRatioMin">Minimum canopy radius as a fraction of height.</param>
/// <param name="CanopyRadiusRatioMax">Maximum canopy radius as a fraction of height.</param>
/// <param name="CanopyBaseRatioMin">Minimum canopy base height as a fraction of trunk height.</param>
/// <param name="CanopyBaseRatioMax">Maximum canopy base height as a fraction of trunk height.</param>
/// <param name="PaleBark">Paleness of the bark colour. Zero is the unchanged bark; one is fully pale.</param>
/// <param name="PaleLeaves">Paleness of the leaf colour. Zero is the default leaf colour; one is fully pale.</param>
public sealed record TreeSpeciesDefinition(
    TreeSpeciesId Id,
    TreeForm Form,
    double HeightMin,
    double HeightMax,
    double TrunkRadiusRatio,
    double CanopyRadiusRatioMin,
    double CanopyRadiusRatioMax,
    double CanopyBaseRatioMin,
    double CanopyBaseRatioMax,
    double PaleBark = 0.0,
    double PaleLeaves = 0.0)
{
    /// <summary>
    /// Builds one validated tree species definition.
    /// </summary>
    /// <param name="data">config/worldgen/tree_species/*.json.</param>
    public static TreeSpeciesDefinition Read(DataObject data)
    {
        // Each min/max pair is read with the same bounds, so height_min 12 and height_max 8 both
        // pass here and are only rejected by the ordering checks below. A missing pale_bark or
        // pale_leaves is not an error; it yields 0.0, the unchanged colour.
        var definition = new TreeSpeciesDefinition(
            new TreeSpeciesId(data.GetString("id")),
            data.GetEnum<TreeForm>("form"),
            data.GetDouble("height_min", 0.5, 100.0),
            data.GetDouble("height_max", 0.5, 100.0),
            data.GetDouble("trunk_radius_ratio", 0.001, 0.5),
            data.GetDouble("canopy_radius_ratio_min", 0.01, 2.0),
            data.GetDouble("canopy_radius_ratio_max", 0.01, 2.0),
            data.GetDouble("canopy_base_ratio_min", 0.0, 0.95),
            data.GetDouble("canopy_base_ratio_max", 0.0, 0.95),
            data.Has("pale_bark") ? data.GetDouble("pale_bark", 0.0, 1.0) : 0.0,
            data.Has("pale_leaves") ? data.GetDouble("pale_leaves", 0.0, 1.0) : 0.0);

        // Equal values are allowed and give a fixed size: height_min 10 with height_max 10 passes.
        if (definition.HeightMax < definition.HeightMin)
        {
            throw data.Error("height_max", "must not be less than height_min");
        }

        if (definition.CanopyRadiusRatioMax < definition.CanopyRadiusRatioMin)
        {
            throw data.Error("canopy_radius_ratio_max", "must not be less than canopy_radius_ratio_min");
        }

        // Same rule as for height and canopy radius; each failure names the max key in its error.
        if (definition.CanopyBaseRatioMax < definition.CanopyBaseRatioMin)
        {
            throw data.Error("canopy_base_ratio_max", "must not be less than canopy_base_ratio_min");
        }

        return definition;
    }
}

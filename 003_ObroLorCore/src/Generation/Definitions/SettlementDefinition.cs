/*
 * Builds an immutable settlement configuration from a parsed data object. Scalars are read with
 * bounds, and each nested rule group is read through its own Read method. Read constructs the
 * whole record first and only then runs the checks that span several fields, so those checks can
 * use the typed properties. Each failed check is thrown as an error tied to the offending key.
 */
using System.Collections.Generic;
using ObroLor.Core.Data;

namespace ObroLor.Core.Generation.Definitions;

/// <summary>
/// Everything the settlement generator needs to know, read from
/// <c>settlements/forest_village.json</c> instead of living in the runtime.
/// </summary>
public sealed record SettlementDefinition(
    string Id,
    int HouseCountMin,
    int HouseCountMax,
    IReadOnlyList<HouseSize> HouseSizes,
    double SquareRadius,
    double LaneHalfWidth,
    double Setback,
    double Alley,
    double DoorApron,
    double RoadClearance,
    double SpawnClearance,
    double WindowShare,
    double TorchOffset,
    SettlementParts Parts,
    OutbuildingRules Outbuildings,
    CroftRules Crofts,
    YardRules Yards,
    LayoutVariationRules Variation,
    StallRules Stall,
    FenceRules Fence,
    VillagePathRules Paths,
    HouseStyleRules Style,
    PropRules Props,
    IReadOnlyList<string> NpcRoles,
    IReadOnlyList<SettlementRelaxationStep> Relaxation)
{
    /// <summary>
    /// The workspace-relative path of the file this record is read from.
    /// </summary>
    public const string ForestVillageFilePath = "settlements/forest_village.json";

    /// <summary>
    /// Returns the definition only after all three cross-field checks pass; the first failing check
    /// throws, so no inconsistent record is handed back.
    /// </summary>
    public static SettlementDefinition Read(DataObject data)
    {
        // Arguments must follow the record's positional order, so a new parameter has to be read
        // here at the same position. The numeric bounds passed here concern single values;
        // relations between values are checked below.
        var settlement = new SettlementDefinition(
            data.GetString("id"),
            data.GetInt("house_count_min", 1, 60),
            data.GetInt("house_count_max", 1, 60),
            data.GetObjectArray("house_sizes", HouseSize.Read, minCount: 1),
            data.GetDouble("square_radius", 2.0, 50.0),
            data.GetDouble("lane_half_width", 0.5, 10.0),
            data.GetDouble("setback", 0.0, 20.0),
            data.GetDouble("alley", 0.5, 20.0),
            data.GetDouble("door_apron", 0.5, 10.0),
            data.GetDouble("road_clearance", 0.0, 20.0),
            data.GetDouble("spawn_clearance", 0.0, 20.0),
            data.GetDouble("window_share", 0.0, 1.0),
            data.GetDouble("torch_offset", 0.2, 10.0),
            data.GetObject("parts", SettlementParts.Read),
            data.GetObject("outbuildings", OutbuildingRules.Read),
            data.GetObject("crofts", CroftRules.Read),
            data.GetObject("yards", YardRules.Read),
            data.GetObject("variation", LayoutVariationRules.Read),
            data.GetObject("stall", StallRules.Read),
            data.GetObject("fence", FenceRules.Read),
            data.GetObject("paths", VillagePathRules.Read),
            data.GetObject("style", HouseStyleRules.Read),
            data.GetObject("props", PropRules.Read),
            data.GetStringArray("npc_roles", minCount: 0),
            data.GetObjectArray("relaxation", SettlementRelaxationStep.Read, minCount: 0));

        // Equal minimum and maximum pass and leave exactly one possible house count.
        if (settlement.HouseCountMax < settlement.HouseCountMin)
        {
            throw data.Error("house_count_max", "must not be less than house_count_min");
        }
        // Jitter is capped at a quarter of the croft gap: with a gap of 2.0, a jitter of 0.5
        // passes and 0.6 throws.
        if (settlement.Variation.FenceJitter > settlement.Crofts.Gap * 0.25)
        {
            throw data.Error(
                "variation.fence_jitter",
                "must be at most a quarter of crofts.gap");
        }
        // A size list whose weights add up to nothing cannot pick a house.
        double totalWeight = 0.0;
        foreach (HouseSize size in settlement.HouseSizes)
        {
            totalWeight += size.Weight;
        }
        // The check is on the sum, so weights 0 and 1 pass, while 0 and 0 throw, and so do 1 and
        // -1, which sum to 0.
        if (totalWeight <= 0.0)
        {
            throw data.Error("house_sizes", "needs at least one size with a weight above 0");
        }

        return settlement;
    }
}

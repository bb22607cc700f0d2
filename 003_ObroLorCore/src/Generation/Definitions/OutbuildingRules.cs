/*
 * Reads a settlement's outbuilding rules from a DataObject. It rejects shed and woodpile shares
 * that together exceed 1, so the two can be treated as parts of one whole.
 */
using ObroLor.Core.Data;

namespace ObroLor.Core.Generation.Definitions;

/// <summary>
/// The care-buildings a settlement sheds onto its land once the house is settled: tool
/// sheds and woodpiles. The two shares together may not exceed 1; at 0 a settlement
/// gets none of either.
/// </summary>
public sealed record OutbuildingRules(
    HouseSize ShedSize,
    double ShedShare,
    double WoodpileShare,
    double YardGap)
{
    public static OutbuildingRules Read(DataObject data)
    {
        var rules = new OutbuildingRules(
            data.GetObject("shed_size", HouseSize.Read),
            data.GetDouble("shed_share", 0.0, 1.0),
            data.GetDouble("woodpile_share", 0.0, 1.0),
            data.GetDouble("yard_gap", 0.5, 20.0));

        // Each share is read against 0–1 on its own, so 0.7 and 0.5 both pass their reads but add
        // up to 1.2. The sum is therefore checked here and reported against woodpile_share.
        if (rules.ShedShare + rules.WoodpileShare > 1.0)
            throw data.Error("woodpile_share", "shed_share and woodpile_share must add up to at most 1");

        return rules;
    }
}

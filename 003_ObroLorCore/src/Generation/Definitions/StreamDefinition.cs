/*
 * Reads the one cross section and source-routing setup that every stream shares. Each field is
 * first bounded on its own, with the nested bank and meander settings read through their own Read
 * methods. Two checks between fields then cover the rules that single bounds cannot express. The
 * record is returned only when both of those checks pass.
 */
namespace ObroLor.Core.Generation.Definitions;

using ObroLor.Core.Data;

/// <summary>
/// One stream the simulation carries: the water it starts and keeps in view, and the cross section it runs in.
/// <para>
/// The section is the channel the ground takes around the water: a bed the water sits in, and banks the ground
/// rises along out to where it meets it. The width runs out from either side of the line, the depths are the
/// gap between the two, and the banks are the shapes the ground takes between them. Every length is in
/// blocks, every height against the ground at source, like the sea's level — a section is shaped by the terrain
/// beside it, not moved up and down as a whole.
/// </para>
/// <para>
/// One section serves every stream of the pack. What varies from one stream to the next is found and
/// remembered in the simulation, never authored: where its line runs, how wide it is there, how deep it sits,
/// and which way its banks climb.
/// </para>
/// </summary>
public sealed record StreamDefinition(
    double HalfWidth,
    double WaterDepth,
    double BankHeight,
    BankDefinition Bank,
    double SourceEdgeDistanceMin,
    double SourceEdgeDistanceMax,
    int SourceCandidates,
    double UphillCost,
    double ValleyPreference,
    NoiseDefinition Meander,
    double MeanderAmplitude,
    double MinBedDrop,
    double BoundBand,
    double BoundCost)
{
    /// <summary>
    /// Reads the definition from its section, naming the field on error. Loading rejects, before the section
    /// is ever used, the values that would make it meaningless: banks no higher than the water they hold,
    /// and a source that must be found farther from the edge it reaches than on it.
    /// </summary>
    public static StreamDefinition Read(DataObject data)
    {
        // The record is built first so the checks between fields below compare parsed values, not
        // raw data. The ranges alone would allow water_depth 2 with bank_height 0.05, and only the
        // next check rejects that.
        var section = new StreamDefinition(
            data.GetDouble("half_width", min: 0.25, max: 20),
            data.GetDouble("water_depth", min: 0.05, max: 2),
            data.GetDouble("bank_height", min: 0.05, max: 5),
            data.GetObject<BankDefinition>("bank", BankDefinition.Read),
            data.GetDouble("source_edge_distance_min", min: 0, max: 10000),
            data.GetDouble("source_edge_distance_max", min: 0, max: 10000),
            data.GetInt("source_candidates", min: 1, max: 1000),
            data.GetDouble("uphill_cost", min: 0, max: 10000),
            data.GetDouble("valley_preference", min: 0, max: 100),
            data.GetObject<NoiseDefinition>("meander", NoiseDefinition.Read),
            data.GetDouble("meander_amplitude", min: 0, max: 100),
            data.GetDouble("min_bed_drop", min: 0, max: 1),
            data.GetDouble("bound_band", min: 1, max: 1000),
            data.GetDouble("bound_cost", min: 0, max: 100));

        // Equal values fail as well: bank_height 0.5 with water_depth 0.5 is rejected, because the
        // comparison is less-than-or-equal.
        if (section.BankHeight <= section.WaterDepth)
        {
            throw data.Error("bank_height", "must be greater than water_depth so the water stays in its bed");
        }

        // Equal bounds pass and fix the source distance to one value. A minimum of 40 with a
        // maximum of 30 is rejected, and the error names the maximum's field.
        if (section.SourceEdgeDistanceMax < section.SourceEdgeDistanceMin)
        {
            throw data.Error("source_edge_distance_max", "must not be less than source_edge_distance_min");
        }

        return section;
    }
}

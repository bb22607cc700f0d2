/*
 * Reads a hill definition from a DataObject, passing each key its own bounds to GetInt or
 * GetDouble. Once all twelve values are read, the code checks each min/max pair, then checks the
 * edge margin against the widest possible hill base. A failed check throws the exception that
 * data.Error builds for the offending key; otherwise the record is returned.
 */
using ObroLor.Core.Data;

namespace ObroLor.Core.Generation.Definitions;

/// <summary>How hillocks are grown across the campaign terrain.</summary>
public sealed record HillDefinition(int CountMin, int CountMax, double HeightMin, double HeightMax,
                                    double RadiusPerHeightMin, double RadiusPerHeightMax, double ElongationMax,
                                    double EdgeMargin, double MinSpacing, int PlacementAttempts,
                                    double Irregularity, double IrregularityWavelength)
{
    /// <summary>Reads a definition from its data, rejecting ranges it cannot be drawn from.</summary>
    public static HillDefinition Read(DataObject data)
    {
        // Every value is read before any cross-check, so the pair checks below only compare values
        // that already passed their own bounds.
        HillDefinition hill = new(
            CountMin: data.GetInt("count_min", 0, 16),
            CountMax: data.GetInt("count_max", 0, 16),
            HeightMin: data.GetDouble("height_min", 0, 200),
            HeightMax: data.GetDouble("height_max", 0, 200),
            RadiusPerHeightMin: data.GetDouble("radius_per_height_min", 1, 50),
            RadiusPerHeightMax: data.GetDouble("radius_per_height_max", 1, 50),
            ElongationMax: data.GetDouble("elongation_max", 1, 4),
            EdgeMargin: data.GetDouble("edge_margin", 0, 1000),
            MinSpacing: data.GetDouble("min_spacing", 0, 1000),
            PlacementAttempts: data.GetInt("placement_attempts", 1, 256),
            Irregularity: data.GetDouble("irregularity", 0, 0.9),
            IrregularityWavelength: data.GetDouble("irregularity_wavelength", 1, 1000));

        // Equal bounds pass: count_min = count_max = 3 fixes the count at 3, and only a max below
        // its min is refused.
        if (hill.CountMax < hill.CountMin)
            throw data.Error("count_max", "must not be less than count_min");
        if (hill.HeightMax < hill.HeightMin)
            throw data.Error("height_max", "must not be less than height_min");
        if (hill.RadiusPerHeightMax < hill.RadiusPerHeightMin)
            throw data.Error("radius_per_height_max", "must not be less than radius_per_height_min");

        // The tallest hill's base radius is HeightMax x RadiusPerHeightMax; keeping its seed at least
        // that far inside the edge keeps every hill within its cell.
        double largestBase = hill.HeightMax * hill.RadiusPerHeightMax;
        // Example: height_max 20 and radius_per_height_max 5 give 100 m, so edge_margin 80 is
        // refused and 100 passes; with both at their upper bounds, 200 x 50 = 10000 exceeds
        // edge_margin's own limit of 1000, so such data can never pass.
        if (hill.EdgeMargin < largestBase)
            throw data.Error("edge_margin", $"must be at least height_max x radius_per_height_max ({largestBase} m) so no hill crosses its cell");

        return hill;
    }
}

/*
 * Reads the width of the coast band from its data object into a record with a single field.
 */
using ObroLor.Core.Data;

namespace ObroLor.Core.Generation.Definitions
{
    /// <summary>
    /// The coast: how wide the band of strand and shallow water runs along every shoreline.
    /// </summary>
    public sealed record SeaRules(double CoastBand)
    {
        public static SeaRules Read(DataObject data) => new(data.GetDouble("coast_band", 0, 100));
    }
}

/*
 * Reads the top-level land-and-sea settings from one data object, handing the "continents" and
 * "seas" sub-objects to the Read methods of ContinentRules and InlandSeaRules so one call builds
 * the whole tree.
 */
using ObroLor.Core.Data;
using ObroLor.Core.Generation.Definitions;

namespace ObroLor.Core.Generation.Climate;

public sealed record ContinentalnessRules(NoiseDefinition Noise, NoiseDefinition Warp, double WarpDistance,
                                          double NoiseAmplitude, double Bias, double SeaLevel, ContinentRules Continents,
                                          InlandSeaRules Seas)
{
    /// <summary>
    /// Each range stands alone, so sea_level and bias may be any pair within -1 to 1.
    /// </summary>
    public static ContinentalnessRules Read(DataObject data) => new(
        data.GetObject("noise", NoiseDefinition.Read),
        data.GetObject("warp", NoiseDefinition.Read),
        data.GetDouble("warp_distance", 0d, 100000d),
        data.GetDouble("noise_amplitude", 0d, 2d),
        data.GetDouble("bias", -1d, 1d),
        data.GetDouble("sea_level", -1d, 1d),
        data.GetObject("continents", ContinentRules.Read),
        data.GetObject("seas", InlandSeaRules.Read)
    );
}

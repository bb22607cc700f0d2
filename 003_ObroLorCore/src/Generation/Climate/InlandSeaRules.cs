/*
 * Reads the inland sea settings under the "seas" key: one noise definition and three numbers.
 */
using ObroLor.Core.Data;
using ObroLor.Core.Generation.Definitions;

namespace ObroLor.Core.Generation.Climate;

public sealed record InlandSeaRules(NoiseDefinition Noise, double Threshold, double Width, double Strength)
{
    /// <summary>
    /// Width alone has a lower bound above zero.
    /// </summary>
    public static InlandSeaRules Read(DataObject data) => new(
        data.GetObject("noise", NoiseDefinition.Read),
        data.GetDouble("threshold", -1d, 1d),
        data.GetDouble("width", 0.001, 2d),
        data.GetDouble("strength", 0d, 4d)
    );
}

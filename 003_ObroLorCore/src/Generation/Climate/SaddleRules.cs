using System.Text.Json.Serialization;
using ObroLor.Core.Data;
using ObroLor.Core.Generation.Definitions;

namespace ObroLor.Core.Generation.Climate;

public sealed record SaddleRules(NoiseDefinition Noise, double Threshold, double Width, double Depth)
{
    public static SaddleRules Read(DataObject data) => new(
        data.GetObject("noise", NoiseDefinition.Read), 
        data.GetDouble("threshold", -1.0d, 1.0d), 
        data.GetDouble("width", 0.001d, 2.0d), 
        data.GetDouble("depth", 0.0d, 1.0d)
    );
}

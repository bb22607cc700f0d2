using System.Text.Json.Serialization;
using ObroLor.Core.Data;
using ObroLor.Core.Generation.Definitions;

namespace ObroLor.Core.Generation.Climate;

public sealed record ElevationRules(NoiseDefinition Ridges, NoiseDefinition Uplands, NoiseDefinition Ranges, double InlandRise, int RidgeSharpness, double RidgeWeight, double RidgeMaskBias, double RidgeMaskGain, double UplandWeight, double UplandFrom, double MountainFrom, SaddleRules Saddles)
{
    public static ElevationRules Read(DataObject data)
    {
        var value = new ElevationRules(
            data.GetObject("ridges", NoiseDefinition.Read), 
            data.GetObject("uplands", NoiseDefinition.Read), 
            data.GetObject("ranges", NoiseDefinition.Read), 
            data.GetDouble("inland_rise", 0.001d, 2.0d), 
            data.GetInt("ridge_sharpness", 1, 8), 
            data.GetDouble("ridge_weight", 0.0d, 2.0d), 
            data.GetDouble("ridge_mask_bias", -4.0d, 4.0d), 
            data.GetDouble("ridge_mask_gain", 0.0d, 16.0d), 
            data.GetDouble("upland_weight", 0.0d, 2.0d), 
            data.GetDouble("upland_from", 0.0d, 2.0d), 
            data.GetDouble("mountain_from", 0.0d, 2.0d), 
            data.GetObject("saddles", SaddleRules.Read)
        );
        if (value.MountainFrom <= value.UplandFrom) throw data.Error("mountain_from", "must be greater than upland_from");
        return value;
    }
}

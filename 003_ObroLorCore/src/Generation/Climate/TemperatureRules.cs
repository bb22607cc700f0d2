using System.Text.Json.Serialization;
using ObroLor.Core.Data;
using ObroLor.Core.Generation.Definitions;

namespace ObroLor.Core.Generation.Climate;

public sealed record TemperatureRules(double AtOrigin, double PerKilometreSouth, NoiseDefinition Noise, double NoiseAmplitude, double LapsePerKilometre, double CoastReach, double CoastSoftening)
{
    public static TemperatureRules Read(DataObject data) => new(
        data.GetDouble("at_origin", -60.0d, 60.0d), 
        data.GetDouble("per_kilometre_south", 0.0d, 10.0d), 
        data.GetObject("noise", NoiseDefinition.Read), 
        data.GetDouble("noise_amplitude", 0.0d, 30.0d), 
        data.GetDouble("lapse_per_kilometre", 0.0d, 60.0d), 
        data.GetDouble("coast_reach", 0.001d, 2.0d), 
        data.GetDouble("coast_softening", 0.0d, 1.0d)
    );
}

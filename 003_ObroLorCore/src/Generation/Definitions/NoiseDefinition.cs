/*
 * Holds the shape of terrain noise, read from data with bounded keys.
 */
using ObroLor.Core.Data;

namespace ObroLor.Core.Generation.Definitions;

public sealed record NoiseDefinition(
    double Wavelength, int Octaves, double Persistence)
{
    /// <summary>
    /// Octaves runs from 1 to 8, so there is always at least one layer.
    /// </summary>
    public static NoiseDefinition Read(DataObject data) => new(
        data.GetDouble("wavelength", 1.0, 100000.0),
        data.GetInt("octaves", 1, 8),
        data.GetDouble("persistence", 0.0, 1.0));
}

/*
 * Reads the climate definition: the lattice spacing and five nested rule objects, each parsed by
 * its own Read. It then checks that the spacings line up before returning the record.
 */
using ObroLor.Core.Data;
using ObroLor.Core.World;

namespace ObroLor.Core.Generation.Climate;

/// <summary>
/// The climate, read from <see cref="FilePath"/>: the lattice spacing of its fields, the continentalness, elevation, temperature and moisture
/// rules, and the home placement rules.
/// </summary>
public sealed record ClimateDefinition(int LatticeSpacing, ContinentalnessRules Continentalness, ElevationRules Elevation,
    TemperatureRules Temperature, MoistureRules Moisture, HomePlacementRules Home)
{
    /// <summary>The climate definition's path.</summary>
    public const string FilePath = "world/climate.json";

    public static ClimateDefinition Read(DataObject data)
    {
        ClimateDefinition climate = new(data.GetInt("lattice_spacing", 16, 4096), data.GetObject("continentalness", ContinentalnessRules.Read),
            data.GetObject("elevation", ElevationRules.Read), data.GetObject("temperature", TemperatureRules.Read), data.GetObject("moisture", MoistureRules.Read),
            data.GetObject("home", HomePlacementRules.Read));
        // This check runs only after the whole record is built, because it needs the nested home
        // rules. With a spacing of 128, a step of 256 passes and a step of 192 fails. The error
        // names the nested key by its dotted path.
        if (climate.Home.CandidateStep % climate.LatticeSpacing != 0) throw data.Error("home.candidate_step", $"must be a whole number of lattice cells ({climate.LatticeSpacing} m)");
        // A spacing of 32 is inside the range 16 to 4096 but fails here, while 192 passes.
        if (climate.LatticeSpacing % RegionCoord.SizeInMetres != 0) throw data.Error("lattice_spacing", "must be a whole number of regions (64 m)");
        return climate;
    }
}

/*
 * The starter slice's own relief before anything is planned on it: a mean level, a gentle fractal
 * noise over it and a few rounded hills, seeded per cell so any region can read the hills near it
 * without building the rest. Forest density is a second noise over the same ground.
 */
using ObroLor.Core.Generation.Definitions;
using ObroLor.Core.World;

namespace ObroLor.Core.Generation;

/// <summary>
/// The home relief of the starter slice: base height plus amplitude times fractal noise plus the
/// hill rise, held within the terrain's maximum relief.
/// </summary>
public sealed class NaturalTerrain
{
    /// <summary>Reads the slice's terrain definition and the seed once.</summary>
    public NaturalTerrain(GenerationContext context)
    {
        throw new NotImplementedException();
    }

    /// <summary>The terrain definition this relief is built from.</summary>
    public TerrainDefinition Definition => throw new NotImplementedException();

    /// <summary>The ground height at a point.</summary>
    public double Height(double x, double z) => throw new NotImplementedException();

    /// <summary>The ground height at a point, reading only the given hills.</summary>
    public double Height(IReadOnlyList<Hill> hills, double x, double z) => throw new NotImplementedException();

    /// <summary>How far the hills raise the ground at a point.</summary>
    public double HillRise(double x, double z) => throw new NotImplementedException();

    /// <summary>How far the given hills raise the ground at a point.</summary>
    public double HillRise(IReadOnlyList<Hill> hills, double x, double z) => throw new NotImplementedException();

    /// <summary>The hills of the cells touching a region.</summary>
    public IReadOnlyList<Hill> HillsOfRegion(RegionCoord coord) => throw new NotImplementedException();

    /// <summary>How dense the forest is at a point, 0..1.</summary>
    public double ForestDensity(double x, double z) => throw new NotImplementedException();
}

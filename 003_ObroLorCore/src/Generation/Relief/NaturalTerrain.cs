/*
 * The starter slice's own relief before anything is planned on it: a mean level, a gentle fractal
 * noise over it and a few rounded hills. The world is cut into cells the size of the slice, and
 * each cell seeds its own hills, so any region reads the hills near it without building the rest;
 * the edge margin keeps every hill inside its cell. The deviation from the mean is held within the
 * maximum relief by a soft limit. Forest density is a second noise over the same ground.
 */
using System.Collections.Concurrent;
using ObroLor.Core.Determinism;
using ObroLor.Core.Generation.Definitions;
using ObroLor.Core.Generation.Noise;
using ObroLor.Core.World;

namespace ObroLor.Core.Generation;

/// <summary>
/// The home relief of the starter slice: base height plus amplitude times fractal noise plus the
/// hill rise, held within the terrain's maximum relief.
/// </summary>
public sealed class NaturalTerrain
{
    /// <summary>Draws of one hill; each property hashes its own slot.</summary>
    private const long DrawCount = 0;
    private const long DrawX = 1;
    private const long DrawZ = 2;
    private const long DrawHeight = 3;
    private const long DrawRadius = 4;
    private const long DrawElongation = 5;
    private const long DrawAngle = 6;
    private const long DrawSeed = 7;

    private readonly ulong _seed;
    private readonly double _cellSize;
    private readonly HillDefinition _hills;

    /// <summary>Hills by cell, built once per cell; regions are generated on several threads.</summary>
    private readonly ConcurrentDictionary<(long I, long J), Hill[]> _cells = new();

    /// <summary>Reads the slice's terrain definition, its size and the seed once.</summary>
    public NaturalTerrain(GenerationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        _seed = context.Seed;
        Definition = context.Definitions.Slice.Terrain;
        _hills = Definition.Hills;
        _cellSize = context.Definitions.Slice.SizeInMetres;
    }

    /// <summary>The terrain definition this relief is built from.</summary>
    public TerrainDefinition Definition { get; }

    /// <summary>The ground height at a point.</summary>
    public double Height(double x, double z) => Compose(x, z, HillRise(x, z));

    /// <summary>The ground height at a point, reading only the given hills.</summary>
    public double Height(IReadOnlyList<Hill> hills, double x, double z) => Compose(x, z, HillRise(hills, x, z));

    /// <summary>How far the hills raise the ground at a point; only its own cell's hills reach it.</summary>
    public double HillRise(double x, double z) =>
        HillRise(HillsOfCell((long)Math.Floor(x / _cellSize), (long)Math.Floor(z / _cellSize)), x, z);

    /// <summary>How far the given hills raise the ground at a point; overlapping hills take the higher.</summary>
    public double HillRise(IReadOnlyList<Hill> hills, double x, double z)
    {
        var rise = 0.0;
        foreach (var hill in hills)
        {
            rise = Math.Max(rise, Rise(hill, x, z));
        }

        return rise;
    }

    /// <summary>The hills of the cells touching a region, its far edge samples included.</summary>
    public IReadOnlyList<Hill> HillsOfRegion(RegionCoord coord)
    {
        var i0 = (long)Math.Floor(coord.MinWorldX / _cellSize);
        var j0 = (long)Math.Floor(coord.MinWorldZ / _cellSize);
        var i1 = (long)Math.Floor((coord.MinWorldX + RegionCoord.SizeInMetres) / _cellSize);
        var j1 = (long)Math.Floor((coord.MinWorldZ + RegionCoord.SizeInMetres) / _cellSize);
        var hills = new List<Hill>();
        for (var j = j0; j <= j1; j++)
        {
            for (var i = i0; i <= i1; i++)
            {
                hills.AddRange(HillsOfCell(i, j));
            }
        }

        return hills;
    }

    /// <summary>How dense the forest is at a point, 0..1.</summary>
    public double ForestDensity(double x, double z) =>
        GenMath.Clamp01(0.5 + 0.5 * ValueNoise.Fractal(_seed, HashChannels.ForestDensity, Definition.Noise, x, z));

    /// <summary>
    /// Mean level plus the noise and hill rise, with the deviation softly limited so it never
    /// passes the maximum relief either way.
    /// </summary>
    private double Compose(double x, double z, double hillRise)
    {
        var roll = Definition.Amplitude * ValueNoise.Fractal(_seed, HashChannels.TerrainHeight, Definition.Noise, x, z) + hillRise;
        return Definition.BaseHeight + Definition.MaxRelief * Math.Tanh(roll / Definition.MaxRelief);
    }

    /// <summary>
    /// A rounded bump over an ellipse: full height at the centre, nothing at the rim, the rim pulled
    /// in by up to the irregularity share so the outline is never a clean oval.
    /// </summary>
    private double Rise(Hill hill, double x, double z)
    {
        var dx = x - hill.X;
        var dz = z - hill.Z;
        if (dx * dx + dz * dz >= hill.Radius * hill.Radius)
        {
            return 0.0;
        }

        var along = dx * hill.AxisX + dz * hill.AxisZ;
        var across = (-dx * hill.AxisZ + dz * hill.AxisX) * hill.Elongation;
        var pull = 0.5 + 0.5 * ValueNoise.Sample(hill.Seed, HashChannels.HillShape, 0, x, z, _hills.IrregularityWavelength);
        var radius = hill.Radius * (1.0 - _hills.Irregularity * pull);
        var d = GenMath.Length(along, across) / radius;
        if (d >= 1.0)
        {
            return 0.0;
        }

        return hill.Height * 0.5 * (1.0 + Math.Cos(Math.PI * d));
    }

    private Hill[] HillsOfCell(long i, long j) =>
        _cells.GetOrAdd((i, j), static (key, terrain) => terrain.GrowHills(key.I, key.J), this);

    /// <summary>
    /// Seeds one cell's hills: a drawn count, each tried up to the placement attempts at a point
    /// the edge margin inside the cell and kept only clear of the hills before it.
    /// </summary>
    private Hill[] GrowHills(long i, long j)
    {
        var rules = _hills;
        var count = rules.CountMin + SeededHash.ToRange(Draw(i, j, 0, DrawCount, 0), 0, rules.CountMax - rules.CountMin + 1);
        var span = Math.Max(0.0, _cellSize - 2.0 * rules.EdgeMargin);
        var originX = i * _cellSize + Math.Min(rules.EdgeMargin, _cellSize * 0.5);
        var originZ = j * _cellSize + Math.Min(rules.EdgeMargin, _cellSize * 0.5);
        var hills = new List<Hill>(count);
        for (var k = 0; k < count; k++)
        {
            for (var attempt = 0; attempt < rules.PlacementAttempts; attempt++)
            {
                var x = originX + span * Unit(i, j, k, DrawX, attempt);
                var z = originZ + span * Unit(i, j, k, DrawZ, attempt);
                if (hills.Exists(other => GenMath.Length(other.X - x, other.Z - z) < rules.MinSpacing))
                {
                    continue;
                }

                var height = GenMath.Lerp(rules.HeightMin, rules.HeightMax, Unit(i, j, k, DrawHeight, 0));
                var radius = height * GenMath.Lerp(rules.RadiusPerHeightMin, rules.RadiusPerHeightMax, Unit(i, j, k, DrawRadius, 0));
                var elongation = GenMath.Lerp(1.0, rules.ElongationMax, Unit(i, j, k, DrawElongation, 0));
                var angle = Math.PI * Unit(i, j, k, DrawAngle, 0);
                hills.Add(new Hill(x, z, height, radius, elongation, Math.Cos(angle), Math.Sin(angle), Draw(i, j, k, DrawSeed, 0)));
                break;
            }
        }

        return hills.ToArray();
    }

    private ulong Draw(long i, long j, long hill, long kind, long attempt) =>
        SeededHash.Hash(SeededHash.Hash(_seed, i, j, HashChannels.Hills), hill, kind, attempt, HashChannels.Hills);

    private double Unit(long i, long j, long hill, long kind, long attempt) => SeededHash.ToUnitDouble(Draw(i, j, hill, kind, attempt));
}

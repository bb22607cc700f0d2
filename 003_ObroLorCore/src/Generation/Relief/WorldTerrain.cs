/*
 * Works out the ground height and rock share at any world point by blending a hand-made home
 * relief into generated wild ground. The wild ground starts from the planner's coarse height and
 * adds detail noise and the home hill rise. It is then cut by ravines and stepped into terraces
 * wherever mountain, sea-cliff, ravine-wall or steep upland rock shows. HomeWeight drives the
 * blend: 0 inside the slice square, rising to 1 across the blend band. Rock fades in by the same
 * weight. FillRegion produces the same result for a whole 65×65 region, reading the hills and one
 * coarse cell once.
 */
using ObroLor.Core.Generation.Climate;
using ObroLor.Core.Generation.Definitions;
using ObroLor.Core.Generation.Noise;
using ObroLor.Core.World;

namespace ObroLor.Core.Generation.Relief;

/// <summary>
/// The composed world: the height and the ground at any point. Inside the starter slice the
/// home relief answers; past it the planner's coarse ground, with its detail rolls, ravines,
/// sea cliffs and terraces, takes over across the blend band, and the rock fades in with the
/// same weight.
/// </summary>
public sealed class WorldTerrain
{
    /// <summary>
    /// Width of elevation over which a class fades in.
    /// </summary>
    private const double ClassFade = 0.1;

    /// <summary>
    /// Share of cliff stone over which the cliff steps give way to ledge steps.
    /// </summary>
    private const double CliffFade = 0.2;
    /// <summary>
    /// Multiplied by the sea cliffs' Reach: cliff rock stays full up to that many Reach units past
    /// sea level, then fades over as many more.
    /// </summary>
    private const double SeaCliffBand = 3.0;
    /// <summary>
    /// Coarse height over which sea-cliff rock grows from none to full on the land side.
    /// </summary>
    private const double SeaCliffLand = 4.0;
    /// <summary>
    /// Valley share at which a ravine's flank rock is full, so the walls turn to stone before the
    /// floor reaches its full depth.
    /// </summary>
    private const double RavineWallFade = 0.35;

    private readonly ulong _seed;
    private readonly WorldFields _fields;
    private readonly NaturalTerrain _home;
    private readonly ReliefDefinition _relief;
    private readonly ElevationRules _elevation;
    private readonly double _baseHeight;
    private readonly double _tileSize;

    /// <summary>
    /// All definitions are read once here, and every later call uses these cached values; null
    /// arguments throw.
    /// </summary>
    public WorldTerrain(GenerationContext context, WorldFields fields, NaturalTerrain home)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(fields);
        ArgumentNullException.ThrowIfNull(home);

        _seed = context.Seed;
        _fields = fields;
        _home = home;
        _relief = context.Definitions.Relief;
        _elevation = context.Definitions.Climate.Elevation;
        _baseHeight = context.Definitions.Slice.Terrain.BaseHeight;
        _tileSize = context.Definitions.Slice.SizeInMetres;
    }

    /// <summary>
    /// The planner's fields the wild relief is read from.
    /// </summary>
    public WorldFields Fields => _fields;

    /// <summary>
    /// The home relief of the starter slice.
    /// </summary>
    public NaturalTerrain Home => _home;

    /// <summary>
    /// The blended height at a point.
    /// </summary>
    public double Height(double x, double z)
    {
        // A weight of 0 means the point is inside the slice square, so the wild ground is never
        // evaluated there.
        var home = HomeWeight(x, z);
        if (home <= 0.0)
        {
            return _home.Height(x, z);
        }

        // Wild ground is read in the planner's frame, so local coordinates are shifted by the
        // fields' origin.
        var fx = x + _fields.OriginX;
        var fz = z + _fields.OriginZ;
        return Blend(_home.Height(x, z), Sample(_fields.CellAt(fx, fz), _home.HillRise(x, z), x, z).Height, home);
    }

    /// <summary>
    /// The ground at a point: its height, its rock share and the planner's height under it,
    /// blended toward the home relief near the slice.
    /// </summary>
    public TerrainSample Sample(double x, double z)
    {
        var fx = x + _fields.OriginX;
        var fz = z + _fields.OriginZ;
        // The wild sample is built even inside the slice, so Coarse always carries the planner's
        // height.
        var wild = Sample(_fields.CellAt(fx, fz), _home.HillRise(x, z), x, z);
        var world = HomeWeight(x, z);
        if (world >= 1.0)
        {
            return wild;
        }

        // Rock is scaled by the same weight as the height blend, so it is 0 inside the slice and
        // full past the band.
        return wild with { Height = Blend(_home.Height(x, z), wild.Height, world), Rock = wild.Rock * world };
    }

    /// <summary>
    /// Every sample of a region in one pass into the caller's arrays, reading one coarse cell
    /// and one set of hills for the whole region.
    /// </summary>
    public void FillRegion(RegionCoord coord, Span<double> heights, Span<double> rock, Span<double> coarse)
    {
        // 65 samples per side, stored row-major with z as the row: index = rs * 65 + cs.
        const int side = WorldGrid.SamplesPerRegionEdge;
        if (heights.Length != side * side || rock.Length != side * side || coarse.Length != side * side)
        {
            throw new ArgumentException($"A region has {side * side} samples.");
        }

        var originX = coord.MinWorldX;
        var originZ = coord.MinWorldZ;
        // Both are read once at the region's minimum corner, and every sample of the region
        // evaluates that same cell.
        var hills = _home.HillsOfRegion(coord);
        var cell = _fields.CellAt(originX + _fields.OriginX, originZ + _fields.OriginZ);
        for (var rs = 0; rs < side; rs++)
        {
            for (var cs = 0; cs < side; cs++)
            {
                var x = originX + cs;
                var z = originZ + rs;
                var index = rs * side + cs;
                var world = HomeWeight(x, z);
                // Inside the slice the home height stands alone with no rock, but the coarse array
                // is still filled from the cell.
                if (world <= 0.0)
                {
                    heights[index] = _home.Height(hills, x, z);
                    rock[index] = 0.0;
                    coarse[index] = cell.Evaluate(x + _fields.OriginX, z + _fields.OriginZ).Height;
                    continue;
                }

                var wild = Sample(cell, _home.HillRise(hills, x, z), x, z);
                // This mirrors the public Sample: pure wild at weight 1, otherwise lerped toward
                // the home height.
                heights[index] = world >= 1.0 ? wild.Height : Blend(_home.Height(hills, x, z), wild.Height, world);
                rock[index] = wild.Rock * world;
                coarse[index] = wild.Coarse;
            }
        }
    }

    /// <summary>
    /// How far a point is past the authored valley, 0 inside it and 1 once the blend band ends.
    /// </summary>
    public double HomeWeight(double x, double z)
    {
        // Distance outside the 0..tileSize square along x, 0 inside. For example, x = tileSize +
        // 30 gives ex = 30.
        var ex = Math.Max(0.0, Math.Max(-x, x - _tileSize));
        var ez = Math.Max(0.0, Math.Max(-z, z - _tileSize));
        if (ex <= 0.0 && ez <= 0.0)
        {
            return 0.0;
        }

        // The Euclidean length rounds the band at the corners. With ex = 30, ez = 0 and HomeBlend
        // 60, the weight is SmoothStep(0.5).
        return GenMath.SmoothStep(GenMath.Length(ex, ez) / _relief.HomeBlend);
    }

    private static double Blend(double home, double wild, double weight) => GenMath.Lerp(home, wild, weight);

    /// <summary>
    /// The wild ground at a point: the planner's height with the detail rolls and the hill rise,
    /// cut by ravines and stepped into terraces where rock shows.
    /// </summary>
    private TerrainSample Sample(CoarseCell cell, double hillRise, double x, double z)
    {
        var fx = x + _fields.OriginX;
        var fz = z + _fields.OriginZ;
        var coarse = cell.Evaluate(fx, fz);
        var ground = _home.Definition;
        var detail = _relief.Detail;

        // Near the coast the detail is damped. At coarse height 0 the scale is CoastScale, and it
        // climbs to 1 as the height reaches CoastRamp.
        var scale = GenMath.Lerp(detail.CoastScale, 1.0, GenMath.SmoothStep(coarse.Height / detail.CoastRamp));
        // The roll is the home ground's noise at its amplitude plus the hill rise, read in local
        // coordinates.
        var roll = ground.Amplitude * ValueNoise.Fractal(_seed, HashChannels.TerrainHeight, ground.Noise, x, z) + hillRise;
        var height = coarse.Height + scale * roll;

        // The ravine is cut before the terraces are read, so a terrace never pulls the cut back out.
        var ravine = Ravine(fx, fz, coarse);
        height -= ravine.Depth;

        // Mountain stone is anywhere its band reaches; upland takes it only where the coarse
        // slope is steep.
        var mountain = GenMath.SmoothStep((coarse.Elevation - (_elevation.MountainFrom - ClassFade)) / ClassFade);
        // Each class fades in over ClassFade below its threshold. With MountainFrom 0.7, mountain
        // is 0 at elevation 0.6 and 1 at 0.7.
        var upland = GenMath.SmoothStep((coarse.Elevation - (_elevation.UplandFrom - ClassFade)) / ClassFade);
        var terraces = _relief.Terraces;
        var slope = GenMath.SmoothStep((coarse.Slope - terraces.UplandSlope) / terraces.UplandSlopeWidth) * upland;
        var coast = SeaCliffRock(fx, fz, coarse);
        // The strongest of the four rock sources wins; they are not summed.
        var stone = Math.Max(Math.Max(Math.Max(mountain * terraces.MountainRock, coast), ravine.Wall), slope);
        var rock = 0.0;
        if (stone > 0.0)
        {
            // Noise scales the stone around 1 by RockAmplitude, and the product is clamped to 0..1
            // below.
            var variation = 1.0 + terraces.RockAmplitude * ValueNoise.Fractal(_seed, HashChannels.Rock, terraces.Rock, fx, fz);
            // Where SaddleShare reaches PassClearance, open drops to 0.
            var open = 1.0 - GenMath.SmoothStep(_fields.SaddleShare(fx, fz) / terraces.PassClearance);

            // Coast and ravine walls keep their rock through passes; only the open ground
            // clears it there.
            rock = GenMath.Clamp01(stone * variation) * (Math.Max(coast, ravine.Wall) > 0.0 ? 1.0 : open);
        }

        if (rock > 0.0)
        {
            // Steep upland slope is left out here, so its rock takes only ledge steps. Cliff steps
            // start at a stone share of CliffFrom and are full by CliffFrom + 0.2.
            var face = GenMath.SmoothStep((Math.Max(Math.Max(mountain, coast), ravine.Wall) - terraces.CliffFrom) / CliffFade);
            // One offset serves both passes, so cliff and ledge risers are staggered alike.
            var offset = 0.5 * (1.0 + ValueNoise.Fractal(_seed, HashChannels.TerraceOffset, terraces.Offset, fx, fz));
            // Cliff and ledge steps get complementary shares of the rock, so together they never
            // exceed it.
            height = Terrace(height, terraces.CliffStep, offset, rock * face, terraces);
            height = Terrace(height, terraces.LedgeStep, offset, rock * (1.0 - face), terraces);
        }

        return new TerrainSample(height, rock, coarse.Height);
    }

    /// <summary>
    /// A winding valley cut into the upland along the crests of a noise, where a mask lets it.
    /// Returns the depth to cut and the wall share of its flanks.
    /// </summary>
    private (double Depth, double Wall) Ravine(double fx, double fz, CoarsePoint coarse)
    {
        var ravines = _relief.Ravines;
        // Unlike the rock classes, the gate starts at UplandFrom and is full only ClassFade above
        // it.
        var gate = GenMath.SmoothStep((coarse.Elevation - ravines.UplandFrom) / ClassFade);
        if (gate <= 0.0)
        {
            return (0.0, 0.0);
        }

        var reach = GenMath.SmoothStep((ValueNoise.Fractal(_seed, HashChannels.RavineMask, ravines.Mask, fx, fz) - ravines.MaskThreshold) / ravines.MaskWidth) * gate;
        if (reach <= 0.0)
        {
            return (0.0, 0.0);
        }

        // Peaks at 1 where the noise crosses zero, tracing winding lines.
        var crest = 1.0 - Math.Abs(ValueNoise.Fractal(_seed, HashChannels.Ravines, ravines.Noise, fx, fz));
        var cut = 1.0;
        // Raising the crest to the Sharpness power narrows the line: crest 0.9 with Sharpness 3
        // gives 0.729. A Sharpness of 0 leaves the cut at 1 everywhere.
        for (var i = 0; i < ravines.Sharpness; i++)
        {
            cut *= crest;
        }

        var valley = GenMath.SmoothStep((cut - ravines.Threshold) / ravines.Width);
        // Depth scales with both mask reach and valley share; the wall share saturates once the
        // valley reaches RavineWallFade.
        return (ravines.Depth * reach * valley, reach * GenMath.SmoothStep(valley / RavineWallFade));
    }

    /// <summary>
    /// Sea cliff rock on land near the coast, fading out over a band past the sea level.
    /// </summary>
    private double SeaCliffRock(double fx, double fz, CoarsePoint coarse)
    {
        var sea = _relief.SeaCliffs;
        var level = _fields.Definition.Continentalness.SeaLevel;
        // Offshore is 1 while continentalness is at most SeaLevel + 3·Reach and falls to 0 by
        // SeaLevel + 6·Reach.
        var offshore = 1.0 - GenMath.SmoothStep((coarse.Continentalness - level - sea.Reach * SeaCliffBand) / (sea.Reach * SeaCliffBand));
        if (offshore <= 0.0 || coarse.Height <= 0.0)
        {
            return 0.0;
        }

        // Rock needs positive coarse height and is full once that height reaches SeaCliffLand.
        return _fields.SeaCliffShare(fx, fz) * offshore * GenMath.SmoothStep(coarse.Height / SeaCliffLand);
    }

    /// <summary>
    /// Pulls a height part way onto the riser above the nearest step. <paramref name="offset"/>
    /// staggers the risers, and <paramref name="share"/> blends step with slope so the change is
    /// graded rather than switched.
    /// </summary>
    private static double Terrace(double height, double step, double offset, double share, TerraceRules rules)
    {
        // A zero share leaves the height untouched and skips the step arithmetic.
        if (share <= 0.0)
        {
            return height;
        }

        var shift = offset * step;
        // For example, with step 10, offset 0.5, height 17: shift 5, level 2.2, floor 2, frac 0.2.
        var level = (height + shift) / step;
        var floor = Math.Floor(level);
        var frac = level - floor;
        var tread = 1.0 - rules.Riser;
        // The tread climbs only Tread of a step over the first 1 − Riser of it, and the riser
        // climbs the rest. With Riser 0.3 and Tread 0.1, frac 0.2 gives about 0.0286, a target of
        // about 15.29, so share 1 pulls 17 down to that. Both branches meet at frac = tread, and
        // at frac 1 the result equals the next floor.
        var stepped = frac < tread ? rules.Tread * frac / tread : rules.Tread + (1.0 - rules.Tread) * (frac - tread) / rules.Riser;
        return height + share * ((floor + stepped) * step - shift - height);
    }
}

/// <summary>
/// One point of ground.
/// </summary>
/// <param name="Height">The ground's height.</param>
/// <param name="Rock">How much rock shows.</param>
/// <param name="Coarse">The planner's own height at that point.</param>
public readonly record struct TerrainSample(double Height, double Rock, double Coarse);

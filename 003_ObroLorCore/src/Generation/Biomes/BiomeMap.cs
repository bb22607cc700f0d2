/*
 * Turns global points into per-biome weights. Climate fields, the home tile pin, wet ground,
 * coarse height and border noise all feed the classifier, and the home biome is then blended in
 * near the home tile. Fold sums generation weights onto the profile's shown list, and ForRegion
 * runs that per point over a 9×9 grid and packs only the biomes present. Tree and snow lines come
 * from a sea-level temperature, which is the climate temperature with the height lapse added back.
 * All state is read once from the generation context in the constructor and never changes
 * afterwards.
 */
using System;
using ObroLor.Core.Generation.Climate;
using ObroLor.Core.Generation.Noise;
using ObroLor.Core.Generation.Water;
using ObroLor.Core.World;

namespace ObroLor.Core.Generation.Biomes;

/// <summary>
/// Classification facade: climate fields + border wobble + wet ground → per-biome weights.
/// Global-coordinate entry points only.
///
/// Consumers:
///   <see cref="ForRegion"/> — a 9×9 corner grid over the region at <see cref="GridSpacing"/>,
///     weights of every biome present packed as a dense list + float weights, with tree and
///     snow lines at the four corners.
///   <see cref="At"/> — one location: every generation weight, the dominant among them, and the
///     dominant profile list entry.
/// </summary>
public sealed class BiomeMap
{
    /// <summary>Spacing of the 9×9 corner grid <see cref="ForRegion(RegionCoord)"/> samples.</summary>
    public const int GridSpacing = 8;

    /// <summary>
    /// Only the border wobble noise uses the seed.
    /// </summary>
    private readonly ulong _seed;
    private readonly BiomeSet _set;
    /// <summary>
    /// The home tile spans 0 to this size on both X and Z, in global coordinates.
    /// </summary>
    private readonly double _tileSize;
    /// <summary>
    /// Stored per metre. For example, a climate lapse of 6.5 per kilometre becomes 0.0065 here.
    /// </summary>
    private readonly double _lapse;

    public BiomeMap(GenerationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        _seed = context.Seed;
        _set = context.Definitions.Biomes;
        _tileSize = context.Definitions.Slice.SizeInMetres;
        _lapse = LapsePerMetre(context.Definitions.Climate);
        Fields = new WorldFields(context);
        Classifier = new BiomeClassifier(_set, context.Definitions.Climate);
        // WetGround is handed Fields, so Fields must be built before this line.
        Wet = new WetGround(Fields, _set.Table.Wetness, context.Definitions.Water.Rivers.TileMargin);
    }

    public WorldFields Fields { get; }
    public BiomeClassifier Classifier { get; }

    public WetGround Wet { get; }
    public BiomeSet Set => _set;

    /// <summary>
    /// Every generation biome's weight at a global point, after border wobble, written into
    /// <paramref name="weights"/>; returns the climate sample there. Inside the home tile the home
    /// biome takes all the weight; around it the <see cref="HomePin"/> blend mixes in after
    /// classification.
    /// </summary>
    public ClimateSample Weights(double worldX, double worldZ, Span<double> weights) => Weights(worldX, worldZ, weights, null);

    /// <summary>
    /// <paramref name="hint"/> is this point's river tile, handed on to the wet-ground sampler;
    /// the public overload leaves it null.
    /// </summary>
    internal ClimateSample Weights(double worldX, double worldZ, Span<double> weights, RiverTile? hint)
    {
        // The sample is taken before the home check because it is returned even when the point is
        // fully pinned.
        var sample = Fields.Sample(worldX, worldZ);
        var home = HomePin(worldX, worldZ);
        // A fully pinned point skips wet ground, ground inputs and classification altogether.
        if (home >= 1.0)
        {
            // The caller's span may hold old values, so everything is zeroed before the home biome
            // gets the whole weight.
            weights.Clear();
            weights[_set.HomeIndex] = 1.0;
            return sample;
        }
        // Wet ground and GroundAt work in field coordinates, which are the global point shifted by
        // the field origin. Fields.Sample, HomePin and Wobble take global coordinates.
        var fieldX = worldX + Fields.OriginX;
        var fieldZ = worldZ + Fields.OriginZ;
        var (wetness, wetnessSlope, groundSlope) = Wet.Sample(fieldX, fieldZ, hint, true);
        var ground = GroundAt(Fields, _set.Table, _lapse, fieldX, fieldZ,
            in sample, (wetness, wetnessSlope), groundSlope);
        Classifier.Classify(in sample, in ground, Wobble(worldX, worldZ), weights);
        if (home > 0.0)
        {
            // Each biome is scaled by 1 − home and then home is added to the home biome, so a
            // total of 1 stays 1. For example, with home 0.25 a biome at 0.8 drops to 0.6.
            for (var i = 0; i < _set.Count; i++) weights[i] *= 1.0 - home;
            weights[_set.HomeIndex] += home;
        }
        return sample;
    }

    /// <summary>The climate temperature at this point, blended toward the snow temperature above
    /// the tree line. Unlike <see cref="SeaLevelTemperature"/>, this is the temperature at the
    /// point's own height.</summary>
    public double TemperatureAt(double worldX, double worldZ)
    {
        var sample = Fields.Sample(worldX, worldZ);
        // The coarse height, not the detailed ground height, decides how far the temperature moves
        // toward snow.
        return AtAltitude(in sample, Fields.CoarseHeight(worldX, worldZ)).Temperature;
    }

    // Between the tree line and the snow line the temperature blends toward the snow temperature.
    private ClimateSample AtAltitude(in ClimateSample sample, double coarseHeight)
    {
        var altitude = _set.Table.Altitude;
        var seaLevel = SeaLevel(in sample, coarseHeight, _lapse);
        var treeLine = altitude.TreeLineAt(seaLevel);
        var snowLine = altitude.SnowLineAt(seaLevel);
        // This is the fraction of the way from the tree line to the snow line. For example, with
        // the tree line at 1000, the snow line at 1500 and a height of 1250, fold is 0.5. At or
        // below the tree line the sample comes back unchanged.
        var fold = (coarseHeight - treeLine) / (snowLine - treeLine);
        if (fold <= 0.0) return sample;
        // The snow temperature keeps falling by the lapse above the snow line and rises by it
        // below. For example, 100 m below the snow line with a lapse of 0.0065 it sits 0.65 above
        // SnowTemperature.
        var snowTemperature = altitude.SnowTemperature - _lapse * (coarseHeight - snowLine);
        var altitudeSample = sample;
        // Math.Min clamps fold to 1, so above the snow line the temperature is the lapsed snow
        // temperature alone.
        altitudeSample.Temperature = GenMath.Lerp(sample.Temperature, snowTemperature, Math.Min(1.0, fold));
        return altitudeSample;
    }

    /// <summary>Folded to the profile's list: each shown entry's weight is the sum over every
    /// generation biome whose <see cref="BiomeSet.ShownIndex"/> is it.</summary>
    public ClimateSample ShownWeights(double worldX, double worldZ, Span<double> shown)
        => ShownWeights(worldX, worldZ, shown, null);

    private ClimateSample ShownWeights(double worldX, double worldZ, Span<double> shown, RiverTile? hint)
    {
        // The caller's shown span must cover every ShownIndex, since Fold writes into it by those
        // indices.
        Span<double> generation = stackalloc double[_set.Count];
        var sample = Weights(worldX, worldZ, generation, hint);
        Fold(generation, shown);
        return sample;
    }

    /// <summary>The sea-level temperature at this point: the climate temperature with the lapse
    /// over the point's height above sea level added back.</summary>
    public double SeaLevelTemperature(double worldX, double worldZ)
    {
        var sample = Fields.Sample(worldX, worldZ);
        // Tree and snow line lookups take this sea-level value, so they read the climate rather
        // than the point's own height.
        return SeaLevel(in sample, Fields.CoarseHeight(worldX, worldZ), _lapse);
    }

    public double TreeLineAt(double worldX, double worldZ)
        => _set.Table.Altitude.TreeLineAt(SeaLevelTemperature(worldX, worldZ));

    public double SnowLineAt(double worldX, double worldZ)
        => _set.Table.Altitude.SnowLineAt(SeaLevelTemperature(worldX, worldZ));

    /// <summary>Whether a height is at or above the snow line here.</summary>
    public bool IsSnowCap(double worldX, double worldZ, double groundHeight)
        => groundHeight >= SnowLineAt(worldX, worldZ);

    /// <summary>Sums generation weights onto the folded list (zeroed first).</summary>
    public void Fold(ReadOnlySpan<double> classified, Span<double> shown)
    {
        // Fold accumulates with +=, so a span left unzeroed would add onto stale weights. Zero
        // weights are skipped.
        shown.Clear();
        for (var i = 0; i < _set.Count; i++)
            if (classified[i] > 0.0) shown[_set.ShownIndex(i)] += classified[i];
    }

    /// <summary>
    /// A location's full classification: its climate, elevation class, whether it is sea, and the
    /// dominant generation biome and profile entry with their weights.
    /// </summary>
    public BiomePoint At(double worldX, double worldZ)
    {
        Span<double> generation = stackalloc double[_set.Count];
        // Shown is sized like generation, so every ShownIndex must fall below the biome count.
        Span<double> shown = stackalloc double[_set.Count];
        var sample = Weights(worldX, worldZ, generation);
        Fold(generation, shown);
        var dominant = BiomeClassifier.Dominant(generation);
        // This can differ from the entry of the dominant generation biome. For example, two biomes
        // at 0.3 that fold to one entry give 0.6, which beats a lone biome at 0.4.
        var dominantShown = BiomeClassifier.Dominant(shown);
        return new BiomePoint(sample, Fields.ClassOf(sample.Elevation), Fields.IsSea(sample.Continentalness),
            dominant, generation[dominant], dominantShown, shown[dominantShown]);
    }

    /// <summary>1 inside the home tile, falling smoothly to 0 over the table's home blend
    /// distance outside it.</summary>
    public double HomePin(double worldX, double worldZ)
    {
        // This is the distance outside the tile along X, on whichever side the point lies. With a
        // tile size of 256, worldX 300 gives 44, worldX −10 gives 10, and anything from 0 to 256
        // gives 0.
        var east = Math.Max(0.0, Math.Max(-worldX, worldX - _tileSize));
        var north = Math.Max(0.0, Math.Max(-worldZ, worldZ - _tileSize));
        // Points on the tile's edges count as inside.
        if (east <= 0.0 && north <= 0.0) return 1.0;
        // The Euclidean distance to the nearest edge or corner of the tile is taken, so east 30
        // and north 40 give 50, and that is divided by HomeBlend before SmoothStep.
        return 1.0 - GenMath.SmoothStep(GenMath.Length(east, north) / _set.Table.HomeBlend);
    }

    /// <summary>
    /// The region's biome footprint: shown weights on a 9×9 corner grid for every entry present
    /// anywhere on it, plus tree and snow lines at its four corners.
    /// </summary>
    public RegionBiomes ForRegion(RegionCoord coord) => ForRegion(coord, null);

    internal RegionBiomes ForRegion(RegionCoord coord, RiverTile? tile)
    {
        var count = _set.Count;
        // This holds the weights cell by cell: cell index × count + biome.
        var at = new double[81 * count];
        Span<double> generation = stackalloc double[count];
        Span<bool> any = stackalloc bool[count];
        for (var z = 0; z < 9; z++)
        for (var x = 0; x < 9; x++)
        {
            // Grid points run from 0 to 64 metres in steps of 8, so a region's last row and column
            // sit on its neighbour's first. The buffer named generation receives shown (folded)
            // weights here.
            ShownWeights(coord.MinWorldX + x * GridSpacing, coord.MinWorldZ + z * GridSpacing, generation, tile);
            var index = z * 9 + x;
            for (var i = 0; i < count; i++)
            {
                at[index * count + i] = generation[i];
                // A biome is kept in the output if it has positive weight at even one grid point.
                any[i] |= generation[i] > 0.0;
            }
        }
        // Table order, so reads across consumers name the same biome.
        var included = 0;
        for (var i = 0; i < count; i++) if (any[i]) included++;
        // Each kept column is stored as a byte, so this layout holds biome indices 0 to 255.
        var biomes = new byte[included];
        // The packed layout is also cell-major, with a stride of included. For example, with 3
        // biomes present, cell 10's second slot sits at 10 × 3 + 1 = 31.
        var weights = new float[81 * included];
        var slot = 0;
        for (var column = 0; column < count; column++)
        {
            if (!any[column]) continue;
            biomes[slot] = (byte)column;
            for (var cell = 0; cell < 81; cell++) weights[cell * included + slot] = (float)at[cell * count + column];
            slot++;
        }
        var treeLines = new float[4];
        var snowLines = new float[4];
        for (var corner = 0; corner < 4; corner++)
        {
            // Bit 0 of corner picks the far X edge and bit 1 picks the far Z edge, so corners 0 to
            // 3 are min/min, max X, max Z, and both. The 64 equals 8 grid steps of GridSpacing.
            var cornerX = coord.MinWorldX + (corner & 1) * RegionCoord.SizeInMetres;
            var cornerZ = coord.MinWorldZ + (corner >> 1) * RegionCoord.SizeInMetres;
            var seaTemperature = SeaLevelTemperature(cornerX, cornerZ);
            treeLines[corner] = (float)_set.Table.Altitude.TreeLineAt(seaTemperature);
            snowLines[corner] = (float)_set.Table.Altitude.SnowLineAt(seaTemperature);
        }
        return new RegionBiomes(biomes, weights, treeLines, snowLines);
    }

    /// <summary>
    /// One point's ground inputs, from its already-sampled climate. The wetness pair is passed
    /// through; the ground slope becomes the wetness table's flatness.
    /// </summary>
    internal static GroundSample GroundAt(WorldFields fields, BiomeTableDefinition table, double lapsePerMetre,
        double fieldX, double fieldZ, in ClimateSample sample, (double Wetness, double WetnessSlope) wetness,
        double groundSlope)
    {
        var cell = fields.CellAt(fieldX, fieldZ);
        var coarse = cell.Evaluate(fieldX, fieldZ);
        var seaLevel = SeaLevel(in sample, coarse.Height, lapsePerMetre);
        // The height lapse's slope is added to the climate's own temperature slope, because the
        // sea-level temperature rises with coarse height.
        var temperatureSlope = sample.TemperatureSlope + lapsePerMetre * coarse.Slope;
        var altitude = table.Altitude;
        // The coarse slope is floored at 1e-9 so the ground sample always gets a positive slope.
        return new GroundSample(coarse.Height, Math.Max(coarse.Slope, 1e-9),
            altitude.TreeLineAt(seaLevel), altitude.MetresPerDegree * temperatureSlope,
            wetness.Wetness, wetness.WetnessSlope, table.Wetness.Flatness(groundSlope));
    }

    /// <summary>
    /// A location's ground inputs with the climate's own moisture in place of the wet-ground
    /// reading.
    /// </summary>
    public GroundSample DryGroundAt(double worldX, double worldZ, in ClimateSample sample)
        => GroundAt(Fields, _set.Table, _lapse, worldX + Fields.OriginX, worldZ + Fields.OriginZ, in sample,
            (sample.Moisture, sample.MoistureSlope), Wet.GroundSlope(worldX + Fields.OriginX, worldZ + Fields.OriginZ));

    /// <summary>Lapse per metre — the climate definition gives it per kilometre.</summary>
    internal static double LapsePerMetre(ClimateDefinition climate)
        => climate.Temperature.LapsePerKilometre / 1000.0;

    // Sea-level temperature: the sample's temperature plus the lapse over the height above sea level.
    private static double SeaLevel(in ClimateSample sample, double coarseHeight, double lapsePerMetre)
        => sample.Temperature + lapsePerMetre * Math.Max(0.0, coarseHeight);

    /// <summary>
    /// Fractal value noise on the seed and the table's border wobble settings, scaled by
    /// BorderWobbleDistance. The static form takes the seed and table explicitly, so it gives the
    /// same value without a BiomeMap.
    /// </summary>
    private double Wobble(double worldX, double worldZ) => WobbleAt(_seed, _set.Table, worldX, worldZ);

    /// <summary>The border wobble at a global point: fractal noise scaled by the table's wobble
    /// distance.</summary>
    internal static double WobbleAt(ulong seed, BiomeTableDefinition table, double worldX, double worldZ)
        => table.BorderWobbleDistance
            * ValueNoise.Fractal(seed, HashChannels.BiomeEdge, table.BorderWobble, worldX, worldZ);
}

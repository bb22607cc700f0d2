/*
 * Evaluates the world's macro fields from the seed on a coarse lattice. Each node first gets
 * continentalness, elevation, continent layer and coarse height (Raw), then temperature and
 * moisture on top (Full). Both are memoised in concurrent dictionaries keyed by node index. Public
 * queries add the Home origin to turn world positions into field positions. They then read the
 * nearest node or blend a 4x4 node patch with Catmull-Rom weights, which also gives per-metre
 * slopes. Sea bodies are keyed by their continent-layer cell or by a steepest-descent walk across
 * node heights.
 */
using ObroLor.Core.Determinism;
using ObroLor.Core.Generation.Definitions;
using ObroLor.Core.Generation.Noise;
using ObroLor.Core.Generation.Water;

namespace ObroLor.Core.Generation.Climate;

/// <summary>
/// The world's macro fields — continentalness C, land elevation E, temperature T, moisture M —
/// sampled <b>anywhere</b>, bicubically interpolated across a coarse lattice.
///
/// <para>Interpolation is C1 with Keys tangents (cubic Hermite, applied separably), so the
/// reported slopes are continuous across lattice cells. Lattice nodes are memoised per
/// instance.</para>
/// </summary>
public sealed class WorldFields
{
    private readonly ulong _seed;
    private readonly ClimateDefinition _climate;
    private readonly ReliefDefinition _relief;
    private readonly double _spacing;
    /// <summary>
    /// Raw nodes carry only the continentalness-to-height chain. Full nodes add temperature and
    /// moisture and are built from a Raw node, so a Full lookup always fills the Raw cache first.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<(long I, long J), Raw> _raw = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<(long I, long J), Full> _full = new();

    public ObroLor.Core.Generation.Water.Hydrology Hydrology { get; }
    public HomePlacement Home { get; }
    public double OriginX => Home.OriginX;
    public double OriginZ => Home.OriginZ;

    public ClimateDefinition Definition => _climate;

    public WorldFields(GenerationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // The seed, definitions and spacing must be assigned before Hydrology and HomePlacement
        // are built, because both receive this instance and may sample it.
        _seed = context.Seed;
        _climate = context.Definitions.Climate;
        _relief = context.Definitions.Relief;
        _spacing = _climate.LatticeSpacing;
        Hydrology = new ObroLor.Core.Generation.Water.Hydrology(context, this);
        Home = HomePlacement.Place(this, context);
    }

    // Coarse points are memoised per instance by integer lattice coordinate. Neighbouring sample
    // points reuse most of their 4x4 footprint. A cache that reaches this size is cleared.
    private const int MaxCachedPoints = 131072;

    /// <summary>
    /// Floor applied by Slope, so a perfectly flat patch still reports a small positive slope
    /// rather than zero.
    /// </summary>
    private const double MinimumSlope = 1e-09;

    /// <summary>
    /// Scales the gap between the nearest non-continent centre and the nearest continent centre
    /// before it becomes the signed sea distance.
    /// </summary>
    private const double CoastShare = 0.8;

    /// <summary>
    /// K stores the unbiased continent layer and H the coarse height in blocks, negative below sea
    /// level.
    /// </summary>
    private readonly record struct Raw(double C, double E, double K, double H);

    private readonly record struct Full(double C, double E, double T, double M);

    /// <summary>Bicubic interpolation of the four macro fields at a world position.</summary>
    public ClimateSample Sample(double worldX, double worldZ) => SampleField(worldX + OriginX, worldZ + OriginZ);

    // A world position is field position - origin (see Sample); all noise is evaluated in field space.

    public ElevationClass ClassOf(double elevation)
    {
        // Thresholds are tested from the highest down, so an elevation exactly equal to
        // MountainFrom is Mountain, not Upland.
        if (elevation >= _climate.Elevation.MountainFrom) return ElevationClass.Mountain;
        if (elevation >= _climate.Elevation.UplandFrom) return ElevationClass.Upland;
        return ElevationClass.Lowland;
    }

    /// <summary>
    /// Strictly below SeaLevel, so continentalness equal to SeaLevel counts as land.
    /// </summary>
    public bool IsSea(double continentalness) => continentalness < _climate.Continentalness.SeaLevel;

    /// <summary>
    /// The fields at the lattice node nearest a world position, with zero slopes. The node's world
    /// position is returned alongside, so every caller near that node derives the same answer.
    /// </summary>
    public ClimateSample SampleNearestLattice(double worldX, double worldZ, out double latticeWorldX, out double latticeWorldZ)
    {
        // Adding 0.5 before flooring rounds to the nearest node, with halves going up. With
        // spacing 100, a field x of 250 gives floor(3.0) = 3.
        long i = (long)Math.Floor((worldX + OriginX) / _spacing + 0.5);
        long j = (long)Math.Floor((worldZ + OriginZ) / _spacing + 0.5);

        latticeWorldX = i * _spacing - OriginX;
        latticeWorldZ = j * _spacing - OriginZ;

        var f = FullAt(i, j);
        // Node values are returned as stored, without interpolation, so every position that rounds
        // to the same node gets identical fields.
        return new ClimateSample(f.C, f.E, f.T, f.M, 0.0, 0.0, 0.0, 0.0);
    }

    // Bicubic interpolation across the surrounding 4x4 lattice nodes. The slope of each field is
    // taken from the derivative weights along each axis.
    internal ClimateSample SampleField(double fieldX, double fieldZ)
    {
        // Example with spacing 100 and fieldX -30: gx = -0.3, fx = -1, i = -1 and tx = 0.7. The
        // patch then spans nodes -2 to 1, and the fraction stays in [0, 1) for negative positions
        // too.
        double gx = fieldX / _spacing;
        double gz = fieldZ / _spacing;

        double fx = Math.Floor(gx);
        double fz = Math.Floor(gz);

        long i = (long)fx;
        long j = (long)fz;

        double tx = gx - fx;
        double tz = gz - fz;

        // Hermite weights for x. pN multiplies node i-1+N; the 1/spacing chain-rule factor is
        // applied in Slope so the slopes are per metre.
        Weights(tx, out double x0, out double x1, out double x2, out double x3, out double dx0, out double dx1, out double dx2, out double dx3);
        Weights(tz, out double z0, out double z1, out double z2, out double z3, out double dz0, out double dz1, out double dz2, out double dz3);

        // p and r weight values along x and z, while q and s are their derivatives. A node's value
        // weight is p*r, its x-slope weight q*r and its z-slope weight p*s.
        ReadOnlySpan<double> p = [x0, x1, x2, x3], q = [dx0, dx1, dx2, dx3];
        ReadOnlySpan<double> r = [z0, z1, z2, z3], s = [dz0, dz1, dz2, dz3];

        double c = 0, e = 0, t = 0, m = 0, uC = 0, uE = 0, uT = 0, uM = 0, vC = 0, vE = 0, vT = 0, vM = 0;

        for (int row = 0; row < 4; row++)
        {
            for (int col = 0; col < 4; col++)
            {
                // Rows walk j-1 to j+2 and columns i-1 to i+2. Column index col pairs with weight
                // p[col], matching the node order in Weights.
                var n = FullAt(i - 1 + col, j - 1 + row);

                double weight = p[col] * r[row];
                double duz = q[col] * r[row];
                double dvz = p[col] * s[row];

                c += weight * n.C;
                e += weight * n.E;
                t += weight * n.T;
                m += weight * n.M;

                uC += duz * n.C;
                uE += duz * n.E;
                uT += duz * n.T;
                uM += duz * n.M;

                vC += dvz * n.C;
                vE += dvz * n.E;
                vT += dvz * n.T;
                vM += dvz * n.M;
            }
        }

        double inv = 1.0 / _spacing;
        return new ClimateSample(
            c,
            e,
            t,
            GenMath.Clamp01(m),
            Slope(uC, vC, inv),
            Slope(uE, vE, inv),
            Slope(uT, vT, inv),
            Slope(uM, vM, inv));
    }

    /// <summary>
    /// Reads only Raw nodes, so it never triggers temperature or moisture. It also skips slopes and
    /// any clamping, so it can be used while those fields are not yet wanted.
    /// </summary>
    internal (double C, double E) SampleLand(double fieldX, double fieldZ)
    {
        double gx = fieldX / _spacing;
        double gz = fieldZ / _spacing;

        double fx = Math.Floor(gx), fz = Math.Floor(gz);
        long i = (long)fx, j = (long)fz;

        Weights(gx - fx, out double x0, out double x1, out double x2, out double x3, out _, out _, out _, out _);
        Weights(gz - fz, out double z0, out double z1, out double z2, out double z3, out _, out _, out _, out _);

        ReadOnlySpan<double> p = [x0, x1, x2, x3], r = [z0, z1, z2, z3];

        double c = 0, e = 0;

        for (int row = 0; row < 4; row++)
        {
            for (int col = 0; col < 4; col++)
            {
                var n = RawAt(i - 1 + col, j - 1 + row);
                double weight = p[col] * r[row];
                c += weight * n.C;
                e += weight * n.E;
            }
        }

        return (c, e);
    }

    public double LatticeSpacing => _spacing;

    /// <summary>
    /// The continent layer at a world position, before the bias, the detail noise and the inland
    /// seas are applied. See <see cref="ContinentLayerPoint"/>.
    /// </summary>
    public ContinentLayerPoint ContinentAt(double worldX, double worldZ) => ContinentLayerAt(worldX + OriginX, worldZ + OriginZ);

    /// <summary>
    /// Coarse terrain height (blocks, above sea level) at a world position, evaluated on the
    /// 4x4 node patch of the lattice cell containing it. Smoother than
    /// <see cref="CoarseHeightNearestLattice"/>.
    /// </summary>
    public double CoarseHeight(double worldX, double worldZ)
    {
        // A new 4x4 CoarseCell is built on every call, costing sixteen RawAt lookups, which are
        // usually cache hits for nearby positions.
        double fx = worldX + OriginX, fz = worldZ + OriginZ;
        return CellAt(fx, fz).Evaluate(fx, fz).Height;
    }

    /// <summary>
    /// Coarse terrain height (blocks) at the lattice node nearest the position — piecewise
    /// constant, and cheaper than <see cref="CoarseHeight"/>.
    /// </summary>
    public double CoarseHeightNearestLattice(double worldX, double worldZ)
    {
        double fx = worldX + OriginX, fz = worldZ + OriginZ;

        // Nearest node, not the cell's lower corner.
        long i = (long)Math.Floor(fx / _spacing + 0.5);
        long j = (long)Math.Floor(fz / _spacing + 0.5);
        return RawAt(i, j).H;
    }

    /// <summary>
    /// Identifies the sea body at a position, or null on land. Open sea is keyed by its
    /// continent-layer cell; water inside a continent is keyed by the lattice node reached by
    /// walking the steepest Moore-neighbourhood descent from the nearest node until no neighbour
    /// is lower.
    /// </summary>
    public SeaId? SeaIdAt(double worldX, double worldZ)
    {
        // Rounded to the nearest node, so the land and sea decision is made per node, not per
        // exact position.
        long i = (long)Math.Floor((worldX + OriginX) / _spacing + 0.5);
        long j = (long)Math.Floor((worldZ + OriginZ) / _spacing + 0.5);

        // Land is any node whose coarse height is zero or above, so a node at exactly sea height
        // is land.
        if (RawAt(i, j).H >= 0.0)
            return null; // land

        // The node's field position is passed directly, so the open-sea key is the same for every
        // position rounding to this node.
        var point = ContinentLayerAt(i * _spacing, j * _spacing);

        // Open sea is where the nearest centre is not a continent, or where the layer is negative.
        // All such nodes near one centre share that centre's cell as the key.
        if (!point.IsContinentCell || point.Layer < 0.0)
            return new SeaId(true, point.CellX, point.CellZ);

        // The descent is bounded so it always ends.
        const int MaxSeaDescent = 512;

        // Each step moves to the lowest of the eight neighbours only if it is strictly lower than
        // the current node. Among equal lower heights, the first in row-major scan order wins, so
        // the walk is deterministic.
        for (int step = 0; step < MaxSeaDescent; step++)
        {
            double here = RawAt(i, j).H;
            long bi = i, bj = j;
            double best = here;

            for (long nj = -1; nj <= 1; nj++)
            for (long ni = -1; ni <= 1; ni++)
            {
                double h = RawAt(i + ni, j + nj).H;

                if (h < best)
                {
                    best = h;
                    bi = i + ni;
                    bj = j + nj;
                }
            }

            // A node with no strictly lower neighbour is a local minimum, and its index becomes
            // the inland-sea key.
            if (bi == i && bj == j)
                break;

            i = bi;
            j = bj;
        }

        return new SeaId(false, i, j);
    }

    // Direct node accessors. NodeFresh reads a cached node if present but never writes the cache.
    internal double NodeHeight(long i, long j) => RawAt(i, j).H;

    internal (double C, double E, double K, double H) NodeFresh(long i, long j)
    {
        // A miss is computed but not stored, so callers can probe many nodes without growing or
        // clearing the cache.
        var r = _raw.TryGetValue((i, j), out var hit) ? hit : ComputeRaw(i, j);
        return (r.C, r.E, r.K, r.H);
    }

    internal double NodeMoisture(long i, long j) => FullAt(i, j).M;

    internal double NodeTemperature(long i, long j) => FullAt(i, j).T;

    /// <summary>
    /// The 4x4 node patch around the lattice cell containing this field position (see
    /// <see cref="CoarseCell"/>), built fresh on each call.
    /// </summary>
    internal CoarseCell CellAt(double fieldX, double fieldZ)
    {
        // Floors rather than rounds: i, j is the cell's lower corner, and the patch covers nodes
        // i-1 to i+2 as in SampleField.
        long i = (long)Math.Floor(fieldX / _spacing);
        long j = (long)Math.Floor(fieldZ / _spacing);

        var cell = new CoarseCell(i, j, _spacing);

        for (int row = 0; row < 4; row++)
        {
            for (int col = 0; col < 4; col++)
            {
                var n = RawAt(i - 1 + col, j - 1 + row);
                cell.Set(col, row, n.H, n.E, n.C);
            }
        }

        return cell;
    }

    // Gradient magnitude per metre, floored so it is never zero.
    private static double Slope(double gx, double gz, double perMetre)
        => Math.Max(GenMath.Length(gx, gz) * perMetre, MinimumSlope);

    // Keys (Catmull-Rom) weights of nodes i-1..i+2 at fraction t, and their derivatives in t.
    private static void Weights(double t, out double w0, out double w1, out double w2, out double w3, out double d0, out double d1, out double d2, out double d3)
    {
        // At t = 0 the weights are 0, 1, 0, 0 and the derivatives are -0.5, 0, 0.5, 0. So the
        // value equals node i, and the slope is half the difference of nodes i+1 and i-1, matching
        // the neighbouring cell at t = 1. The four weights always sum to 1.
        double t2 = t * t;
        double t3 = t2 * t;

        w0 = 0.5 * (-t3 + 2.0 * t2 - t);
        w1 = 0.5 * (3.0 * t3 - 5.0 * t2 + 2.0);
        w2 = 0.5 * (-3.0 * t3 + 4.0 * t2 + t);
        w3 = 0.5 * (t3 - t2);

        d0 = 0.5 * (-3.0 * t2 + 4.0 * t - 1.0);
        d1 = 0.5 * (9.0 * t2 - 10.0 * t);
        d2 = 0.5 * (-9.0 * t2 + 8.0 * t + 1.0);
        d3 = 0.5 * (3.0 * t2 - 2.0 * t);
    }

    // ---- continentalness -> coarse height chain -------------------------------------------
    // The chain below is a pure function of the seed, the definitions and the lattice index, so
    // memoising its output cannot change a result — it only stops neighbouring sample positions
    // recomputing the same node.

    private Raw RawAt(long i, long j)
    {
        // Concurrent callers may compute the same node twice. TryAdd keeps whichever value arrived
        // first, which is harmless because ComputeRaw is a pure function of the index.
        if (_raw.TryGetValue((i, j), out var hit)) return hit;

        // Clearing drops the whole cache at once rather than evicting entries, so the next lookups
        // all recompute.
        if (_raw.Count >= MaxCachedPoints) _raw.Clear();

        var value = ComputeRaw(i, j);
        _raw.TryAdd((i, j), value);
        return value;
    }

    private Raw ComputeRaw(long i, long j)
    {
        // Nodes sit at integer multiples of the spacing in field space, so node (i, j) is at
        // (i*spacing, j*spacing).
        double fx = i * _spacing, fz = j * _spacing;

        // Continentalness must come first: elevation is scaled by it, and coarse height needs
        // continentalness, elevation and the raw layer.
        var (c, layer) = ContinentalnessAt(fx, fz);
        double e = ElevationAt(fx, fz, c);
        double h = CoarseHeightOf(c, e, layer, fx, fz);

        return new Raw(c, e, layer, h);
    }

    private Full FullAt(long i, long j)
    {
        if (_full.TryGetValue((i, j), out var hit)) return hit;

        if (_full.Count >= MaxCachedPoints) _full.Clear();

        var r = RawAt(i, j);
        double fx = i * _spacing, fz = j * _spacing;
        // Temperature uses the node's coarse height for the lapse term. Moisture reads only Raw
        // nodes upwind, so building a Full node never recurses into FullAt.
        var value = new Full(r.C, r.E, TemperatureAt(fx, fz, r.C, r.H), MoistureAt(i, j, fx, fz));
        _full.TryAdd((i, j), value);
        return value;
    }

    private (double C, double Layer) ContinentalnessAt(double fx, double fz)
    {
        var def = _climate.Continentalness;

        // Domain warp for the detail noise.
        double wx = fx + def.WarpDistance * ValueNoise.Fractal(_seed, HashChannels.ContinentWarpX, def.Warp, fx, fz);
        // Both warp offsets are sampled at the unwarped point, and the warped point is used only
        // for the detail noise. The layer and the seas stay unwarped.
        double wz = fz + def.WarpDistance * ValueNoise.Fractal(_seed, HashChannels.ContinentWarpZ, def.Warp, fx, fz);

        // The signed continent layer: positive on continents, negative in open sea.
        double layer = ContinentLayerAt(fx, fz).Layer;

        // Inland seas depress the continentalness where their noise crosses the threshold, eased
        // in over `Width` rather than switched on.
        double seas = def.Seas.Strength * GenMath.SmoothStep(
            (ValueNoise.Fractal(_seed, HashChannels.InlandSeas, def.Seas.Noise, fx, fz) - def.Seas.Threshold) / def.Seas.Width);

        double detail = def.NoiseAmplitude * ValueNoise.Fractal(_seed, HashChannels.Continentalness, def.Noise, wx, wz);

        // Bias, layer and detail add, and seas subtract. The raw layer is also returned so coarse
        // height can judge ocean depth from it alone.
        return (def.Bias + layer + detail - seas, layer);
    }

    /// <summary>
    /// The continent layer at a field position. One jittered centre per cell of a coarse grid is
    /// either a continent or not; the signed distance compares the nearest continent centre with
    /// the nearest non-continent centre and with the nearest continent centre of another landmass,
    /// and is softened by <c>Falloff</c> into the layer. The point also reports the nearest
    /// centre's cell and the landmass it belongs to.
    /// </summary>
    internal ContinentLayerPoint ContinentLayerAt(double fx, double fz)
    {
        var def = _climate.Continentalness.Continents;

        double wx = fx + def.WarpDistance * ValueNoise.Fractal(_seed, HashChannels.ContinentCellWarpX, def.Warp, fx, fz);
        // The row shift moves the whole cell grid in z by RowShift cells. ContinentCentre
        // subtracts the same amount again.
        double wz = fz + def.RowShift * def.CellSize + def.WarpDistance * ValueNoise.Fractal(_seed, HashChannels.ContinentCellWarpZ, def.Warp, fx, fz);

        double cs = def.CellSize;
        long ci = (long)Math.Floor(wx / cs), cj = (long)Math.Floor(wz / cs);

        // A 5x5 neighbourhood of centres around the cell; distances beyond the bound are capped.
        const int nLo = -2, nHi = 2;

        // With Jitter up to 0.5 cell, no centre outside the 5x5 block can be nearer than this, so
        // distances past it are capped rather than trusted. Example: Jitter 0.4 and CellSize 1000
        // give a bound of 2100.
        double bound = (2.5 - def.Jitter) * cs;
        const int N = (nHi - nLo + 1) * (nHi - nLo + 1);

        Span<ContinentSite> site = stackalloc ContinentSite[N];
        Span<double> d = stackalloc double[N];
        int best = 0, nearestContinent = -1;
        double dNc = bound;

        for (int k = 0; k < N; k++)
        {
            // a is the row and b the column, so entry k is cell (ci-2+b, cj-2+a). The same
            // decoding is repeated below with best and nearestContinent.
            int a = k / (nHi - nLo + 1), b = k % (nHi - nLo + 1);
            site[k] = SiteOf(ci + nLo + b, cj + nLo + a);

            d[k] = Math.Sqrt(Squared(site[k].X - wx, site[k].Z - wz));

            if (d[k] < d[best]) best = k;

            if (!site[k].IsContinent) dNc = Math.Min(dNc, d[k]);
            else if (nearestContinent < 0 || d[k] < d[nearestContinent]) nearestContinent = k;
        }

        // With no continent centre in the block, dC stays at the bound, so the sea term is at most
        // zero and the point is sea.
        double dC = nearestContinent < 0 ? bound : Math.Min(d[nearestContinent], bound);

        // The nearest continent centre of another landmass: the far side of a strait.
        double strait = bound;
        (long I, long J) landmass = (ci + nLo + best % (nHi - nLo + 1), cj + nLo + best / (nHi - nLo + 1));

        if (nearestContinent >= 0)
        {
            landmass = LandmassOf(ci + nLo + nearestContinent % (nHi - nLo + 1), cj + nLo + nearestContinent / (nHi - nLo + 1));

            for (int k = 0; k < N; k++)
            {
                if (k == nearestContinent || !site[k].IsContinent) continue;

                var other = LandmassOf(ci + nLo + k % (nHi - nLo + 1), cj + nLo + k / (nHi - nLo + 1));

                if (other != landmass) strait = Math.Min(strait, d[k]);
            }
        }

        // Example: dC 100, dNc 300 and no strait give 0.8 * 200 = 160. A nearer centre of another
        // landmass can pull the value down to carve a strait of StraitHalfWidth between
        // landmasses.
        double sea = Math.Min(CoastShare * (dNc - dC), 0.5 * (strait - dC) - def.StraitHalfWidth);

        long cellX = ci + nLo + best % (nHi - nLo + 1), cellZ = cj + nLo + best / (nHi - nLo + 1);
        if (!site[best].IsContinent) landmass = (cellX, cellZ);

        return new ContinentLayerPoint(
            cellX,
            cellZ,
            site[best].IsContinent,
            sea,
            sea / (Math.Abs(sea) + def.Falloff),
            landmass.I,
            landmass.J);
    }

    /// <summary>
    /// The landmass a continent cell belongs to: with probability <c>JoinChance</c> the 2x2 block
    /// of cells containing it is one landmass, keyed by its lower corner; otherwise the cell is
    /// its own landmass.
    /// </summary>
    private (long I, long J) LandmassOf(long cellX, long cellZ)
    {
        // Floor division keeps negative cells grouped in pairs: cell -3 maps to block -2, whose
        // lower corner is -4, covering cells -4 and -3.
        long i = (long)Math.Floor(cellX / (double)2), j = (long)Math.Floor(cellZ / (double)2);

        bool joined = SeededHash.ToUnitDouble(SeededHash.Hash(_seed, i, j, 2830))
                      < _climate.Continentalness.Continents.JoinChance;

        // The join draw is made per 2x2 block, so all four cells of a joined block return the same
        // key.
        return joined ? (i * 2, j * 2) : (cellX, cellZ);
    }

    /// <summary>
    /// The continent centre of a cell in world coordinates, with the row shift and the origin
    /// removed.
    /// </summary>
    public (double X, double Z) ContinentCentre(long cellX, long cellZ)
    {
        var s = SiteOf(cellX, cellZ);
        return (s.X - OriginX, s.Z - _climate.Continentalness.Continents.RowShift * _climate.Continentalness.Continents.CellSize - OriginZ);
    }

    /// <summary>The jittered continent centre of a cell, and whether it is a continent. Pure in
    /// the coordinate, so cells may be visited in any order.</summary>
    private ContinentSite SiteOf(long cellX, long cellZ)
    {
        var def = _climate.Continentalness.Continents;

        // One hash pass: 21 bits per axis of jitter, 22 bits for the continent draw.
        ulong h = SeededHash.Hash(_seed, cellX, cellZ, 2824);
        // Disjoint bit ranges of one hash feed the two jitter fractions and the continent draw.
        // Each is divided by its range size so it lies in [0, 1).
        double j1 = (h >> 43 & 0x1FFFFF) / 2097152.0, j2 = (h >> 22 & 0x1FFFFF) / 2097152.0;
        double u = (h & 0x3FFFFF) / 4194304.0;
        // The centre lies within Jitter cells of the cell middle in each axis, in the shifted
        // field space that ContinentLayerAt searches.
        double cx = (cellX + 0.5 + def.Jitter * (2 * j1 - 1)) * def.CellSize;
        double cz = (cellZ + 0.5 + def.Jitter * (2 * j2 - 1)) * def.CellSize;

        bool isContinent = u < def.ContinentChance;

        return new ContinentSite(cx, cz, isContinent);
    }

    private static double Squared(double dx, double dz) => dx * dx + dz * dz;

    private readonly record struct ContinentSite(double X, double Z, bool IsContinent);

    private double CoarseHeightOf(double continentalness, double elevation, double layer, double fx, double fz)
    {
        var def = _relief.Coarse;
        double seaLevel = _climate.Continentalness.SeaLevel;

        if (continentalness >= seaLevel)
        {
            // The inland rise eases in at the coast rim, so the terms sum to zero at the boundary.
            double rise = GenMath.SmoothStep((continentalness - seaLevel) / _climate.Elevation.InlandRise);

            // Land height adds a coast rise, a term linear in how far continentalness exceeds sea
            // level, scaled elevation, and a squared mountain share. The squaring keeps peaks flat
            // where they begin past MountainFrom.
            double height = def.CoastRise * rise
                          + def.InteriorRise * (continentalness - seaLevel)
                          + def.UplandHeight * elevation
                          + def.MountainHeight * Peak(GenMath.Clamp01((elevation - def.MountainFrom) / def.MountainSpan));

            // Sea cliffs add height where their mask is on, eased in over `Reach` from the coast.
            var s = _relief.SeaCliffs;
            return height + s.Height * SeaCliffShare(fx, fz)
                   * GenMath.SmoothStep((continentalness - seaLevel) / s.Reach);
        }

        // Below sea level, depth eases in from zero at the coast over ShelfRamp. It is blended
        // from ShelfDepth toward OceanDepth once the negated layer passes OceanFrom, then returned
        // as negative height.
        double shelf = GenMath.SmoothStep((seaLevel - continentalness) / def.ShelfRamp);
        double deep = GenMath.SmoothStep((-layer - def.OceanFrom) / def.OceanRamp);

        return -shelf * (def.ShelfDepth + (def.OceanDepth - def.ShelfDepth) * deep);
    }

    private static double Peak(double share) => share * share;

    /// <summary>The sea cliffs' noise mask, from 0 to 1.</summary>
    public double SeaCliffShare(double fx, double fz)
    {
        var def = _relief.SeaCliffs;
        return GenMath.SmoothStep((ValueNoise.Fractal(_seed, HashChannels.SeaCliffs, def.Noise, fx, fz) - def.Threshold) / def.Width);
    }

    private double ElevationAt(double fx, double fz, double continentalness)
    {
        var def = _climate.Elevation;

        // Zero at the coast, full past the coast rim: no land spike lands on the boundary.
        double rise = GenMath.SmoothStep((continentalness - _climate.Continentalness.SeaLevel) / def.InlandRise);

        // Sea and coast points have no elevation, so the noise below is never sampled for them.
        if (rise <= 0.0) return 0.0;

        double ridged = 1.0 - Math.Abs(ValueNoise.Fractal(_seed, HashChannels.ElevationRidges, def.Ridges, fx, fz));

        // Sharpen the ridges by raising them to the power RidgeSharpness.
        double ridge = 1.0;

        // An integer power by repeated multiplication. A RidgeSharpness of 0 leaves ridge at 1,
        // and 2 squares ridged, narrowing crests.
        for (int s = 0; s < def.RidgeSharpness; s++) ridge *= ridged;

        double hills = ValueNoise.Fractal(_seed, HashChannels.ElevationUplands, def.Uplands, fx, fz);

        // The ranges mask confines ridges to some regions, eased in rather than switched on.
        double mask = GenMath.SmoothStep(def.RidgeMaskBias + def.RidgeMaskGain * ValueNoise.Fractal(_seed, HashChannels.ElevationRanges, def.Ranges, fx, fz));

        // The saddle share cuts ridge height by up to Saddles.Depth, making passes. Uplands go
        // through SoftRamp, so negative hill noise adds nothing.
        return rise * (def.UplandWeight * SoftRamp(hills) +
                       def.RidgeWeight * ridge * mask * (1.0 - def.Saddles.Depth * SaddleShare(fx, fz)));
    }

    // A C1 ramp: zero below -0.08, identity above 0.08, quadratic between.
    private static double SoftRamp(double u) => u <= -0.08 ? 0.0 : u >= 0.08 ? u : (u + 0.08) * (u + 0.08) / (4.0 * 0.08);

    internal double SaddleShare(double fx, double fz)
    {
        var def = _climate.Elevation.Saddles;
        return GenMath.SmoothStep((ValueNoise.Fractal(_seed, HashChannels.Saddles, def.Noise, fx, fz) - def.Threshold) / def.Width);
    }

    private double TemperatureAt(double fx, double fz, double continentalness, double coarseHeight)
    {
        var def = _climate.Temperature;

        // Temperature changes by PerKilometreSouth per 1000 of field z from AtOrigin. It depends
        // only on z, not on the origin shift.
        double latitude = def.AtOrigin + def.PerKilometreSouth * fz / 1000.0;
        // Below-sea heights are floored to zero, so only land cools with height. Example:
        // LapsePerKilometre 6.5 and height 200 subtract 1.3.
        double lapse = def.LapsePerKilometre * Math.Max(0.0, coarseHeight) / 1000.0;
        double noise = def.NoiseAmplitude * ValueNoise.Fractal(_seed, HashChannels.Temperature, def.Noise, fx, fz) - lapse;

        // Near the coast the noise and lapse terms are damped by CoastSoftening; the damping
        // fades out over CoastReach inland.
        double soft = 1.0 - GenMath.SmoothStep((continentalness - _climate.Continentalness.SeaLevel) / def.CoastReach);

        // At sea level, soft is 1 and the noise-minus-lapse term is scaled by 1 - CoastSoftening.
        // Far inland, soft falls to 0 and the term applies in full.
        return latitude + noise * (1.0 - def.CoastSoftening * soft);
    }

    private double MoistureAt(long i, long j, double fx, double fz)
    {
        var def = _climate.Moisture;

        // March the prevailing wind from Steps coarse cells upwind to this cell: vapour is picked
        // up over sea, lost over land and wrung out where the path climbs.
        double vapour = def.Start, previous = RawAt(i - (long)def.Steps * def.StepCells, j).E;
        double climb = 0.0;

        // Visits nodes from farthest upwind to the cell itself. Example: Steps 3 and StepCells 2
        // visit i-6, i-4, i-2 and i, so the wind blows toward increasing i.
        for (int k = def.Steps; k >= 0; k--)
        {
            var node = RawAt(i - (long)k * def.StepCells, j);

            // Sea pickup moves vapour a share of the way toward 1, and land loss removes a share.
            // Neither step alone drives vapour below 0 or above 1 for shares in [0, 1].
            vapour = node.C < _climate.Continentalness.SeaLevel ? vapour + def.SeaPickup * (1.0 - vapour) : vapour - def.LandLoss * vapour;

            climb = Math.Max(0.0, node.E - previous);
            vapour = Math.Max(0.0, vapour - def.ClimbLoss * climb * vapour);
            previous = node.E;
        }

        // The final climb into this cell adds orographic rain.
        double n = def.NoiseAmplitude * ValueNoise.Fractal(_seed, HashChannels.Moisture, def.Noise, fx, fz);

        // climb here is only the last step's rise into this cell, so only the final ascent adds
        // ClimbRain.
        return GenMath.Clamp01(vapour + def.ClimbRain * climb + n);
    }
}

/*
 * Gathers, for each 64-column region, the water that can reach it: river courses from the
 * hydrology tile under the region's corner, the home creek's pieces, and the four lakes at the
 * corners of the lattice cell holding that corner. The result is a RegionWaterContext. It sorts
 * the pieces into 8-column buckets and answers per-column questions about nearby pieces, lake
 * cover and freezing sea. Region coordinates are local; the fields' origin is added whenever the
 * hydrology or the climate is asked.
 */
using System;
using System.Collections.Generic;
using ObroLor.Core.Generation.Climate;
using ObroLor.Core.Generation.Definitions;
using ObroLor.Core.Generation.Noise;
using ObroLor.Core.World;

namespace ObroLor.Core.Generation.Water;

/// <summary>
/// All of a world's water, looked up by where it is rather than owned region by region.
///
/// <para>A river that turns through a corner does not stop at a region border, and a mesh that meets its neighbour on the
/// way past produces an edge that can be walked along, which is how grid runs used to show. The waterscape answers "at this
/// point" out of whatever is nearby, so the same answer comes out in every region that needs it.</para>
///
/// <para>Building it is the expensive part and it is done once: every river is traced on its full length, the lakes and
/// the home creek are laid, and what is left is a table of which pieces of water lie over each region.</para>
/// </summary>
public sealed class Waterscape
{
    private const double BankRelief = 120.0;   // the vertical scale both banks are graded by

    private readonly WorldFields _fields;
    private readonly Hydrology _hydrology;
    private readonly HomeStream _home;
    private readonly WaterDefinition _water;
    private readonly double _bankReach; // the widest a cut bank and its marsh can reach out from the water

    public Waterscape(GenerationContext context, WorldFields fields, Hydrology hydrology, HomeStream home)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(fields);
        ArgumentNullException.ThrowIfNull(hydrology);

        _fields = fields;
        _hydrology = hydrology;
        _home = home;
        // Kept for LakeCover's shore noise, so the same seed moves the same shore in every region.
        Seed = context.Seed;
        _water = context.Definitions.Water;
        // Taking the larger of the river bank and the stream bank at the same relief means one
        // padding covers both kinds of water when regions gather and bucket pieces.
        _bankReach = Math.Max(_water.Rivers.Bank.ReachFor(BankRelief), context.Definitions.Slice.Stream.Bank.ReachFor(BankRelief));
    }

    public Hydrology Hydrology => _hydrology;
    public WorldFields Fields => _fields;
    internal ulong Seed { get; }
    public HomeStream Home => _home;
    public WaterDefinition Definition => _water;

    /// <summary>How far out from the water its bank and its wetting are felt.</summary>
    public double BankReach => _bankReach;

    /// <summary>
    /// The water that starts in a region's columns - the same pieces whichever corner the hydrology wrote them under,
    /// which is what keeps a river threaded across a region boundary instead of meeting an edge there.
    /// </summary>
    public RiverTile TileFor(RegionCoord coord)
    {
        (long i, long j) = _hydrology.TileAt(coord.MinWorldX + _fields.OriginX, coord.MinWorldZ + _fields.OriginZ);
        // The tile is chosen only by the region's minimum corner, in hydrology coordinates, so
        // each region reads exactly one tile.
        return _hydrology.Tile(i, j);
    }

    /// <summary>
    /// Everything water a region's columns are near, gathered once - after it the region asks about water in its own lattice.
    ///
    /// <para><b>The home's creek is here as well as the hydrology's river traces</b>: the home's pieces are laid into every
    /// region the creek runs near, rather than the creek being cut in the region loop where it is met one region at a
    /// time - cut into a region's columns, the sharp end of a canyon is no longer sharp, because the neighbouring region's
    /// columns do not know it is there.</para>
    /// </summary>
    public RegionWaterContext For(RegionCoord coord)
    {
        // A region spans 64 columns on each side; x1 and z1 are its far edges in the same local
        // coordinates.
        double x0 = coord.MinWorldX, z0 = coord.MinWorldZ, x1 = x0 + RegionCoord.SizeInMetres, z1 = z0 + RegionCoord.SizeInMetres;
        double ox = _fields.OriginX, oz = _fields.OriginZ;
        RiverTile tile = TileFor(coord);

        var pieces = new List<WaterCourse>();
        // Advanced only for courses actually kept, so the indices stay dense from 0. If a tile has
        // three courses and the middle one is far away, the kept two are 0 and 1, which
        // CourseCount relies on.
        int course = 0;
        foreach (RiverCourse c in tile.Courses)
        {
            // The test box is widened by the bank reach plus the course's widest half width, so a
            // course running just outside the region still counts when its water or bank reaches
            // in.
            if (c.Near(x0 + ox, z0 + oz, x1 + ox, z1 + oz, _bankReach + c.WidestHalfWidth))
            {
                WaterCourse.AddPieces(pieces, course, c, ox, oz);
                course++;
            }
        }

        HomeStream home = _home;
        // The home may be null. Otherwise its bounding box, widened by the bank reach, must
        // overlap the region before any of its pieces are added.
        if (home is not null && home.MaxX + _bankReach >= x0 && home.MinX - _bankReach <= x1
                             && home.MaxZ + _bankReach >= z0 && home.MinZ - _bankReach <= z1)
        {
            foreach (WaterCourse piece in home.Pieces)
            {
                // Every creek piece takes the next index after the kept rivers, so the whole creek
                // counts as one course; the rest of each piece is kept as laid.
                WaterCourse whole = piece with { Course = course };
                pieces.Add(whole);
            }
        }

        // The four corner lakes of the lattice cell this region's corner lies in: the corners dither between the four nearest,
        // and a region's lakes are the ones it actually draws, not the one nearest it.
        double spacing = _hydrology.Spacing;
        // Floor rather than truncation, so negative coordinates fall into the lower cell. (i, j)
        // is the lattice cell holding the region's minimum corner.
        long i = (long)Math.Floor((x0 + ox) / spacing), j = (long)Math.Floor((z0 + oz) / spacing);
        var corners = new Lake?[4];
        // Bit 0 of k steps i and bit 1 steps j, giving (i,j), (i+1,j), (i,j+1), (i+1,j+1);
        // LakeCover and SeaFrozenAt read the corners in this order.
        for (int k = 0; k < 4; k++) corners[k] = tile.LakeAt(new LatticeNode(i + (k & 1), j + (k >> 1)));

        return new RegionWaterContext(this, coord, pieces, i, j, corners);
    }

    internal double NodeTemperature(long i, long j) => _fields.NodeTemperature(i, j);
}

/// <summary>
/// The water touching one region, for building its columns - bucketed both by piece and by distance, so asking about a
/// column is a cell's worth of list rather than every piece in the world, once per column, ten thousand times a region.
/// </summary>
public sealed class RegionWaterContext
{
    /// <summary>
    /// The 64-column region is split into 8 buckets per side, 64 cells in all, held row by row in
    /// z.
    /// </summary>
    private const int BucketSize = 8;
    private const int Buckets = WorldGrid.CellsPerRegion / BucketSize;
    private static readonly NoiseDefinition ShoreNoise = new(110, 2, 0.5);
    private const double ShoreWobble = 0.18; // how much of a lake's width the shore's own line moves, either way

    private readonly Waterscape _scape;
    private readonly List<WaterCourse> _pieces;
    private readonly Lake?[] _corners;                  // the four lakes this region's corners can see
    private readonly List<int>[] _buckets;
    /// <summary>
    /// Filled on the first SeaFrozenAt call and reused for every later column in the region.
    /// </summary>
    private double[]? _cornerTemperatures;              // the four climate nodes' temperatures, when the world is seasonal

    internal RegionWaterContext(Waterscape scape, RegionCoord coord, List<WaterCourse> pieces,
        long cellI, long cellJ, Lake?[] corners)
    {
        _scape = scape;
        Coord = coord;
        _pieces = pieces;
        CellI = cellI;
        CellJ = cellJ;
        _corners = corners;
        int courses = 0;
        // One more than the largest course index; a region with no pieces has a CourseCount of 0.
        foreach (WaterCourse piece in pieces) courses = Math.Max(courses, piece.Course + 1);
        CourseCount = courses;

        // A bucket stays null until some piece is added to it.
        _buckets = new List<int>[Buckets * Buckets];
        double reach = scape.BankReach;
        for (int p = 0; p < pieces.Count; p++)
        {
            WaterCourse piece = pieces[p];
            // Each piece is entered in every bucket its bounding box overlaps, after widening the
            // box by the bank reach plus its own widest half width. Bucket clamps to the region,
            // so pieces lying outside land in the edge buckets. For example, with AX -20, BX 10
            // and r 30, the span -50..40 maps to buckets 0..5.
            double r = reach + piece.MaxHalfWidth;
            int minX = Bucket(Math.Min(piece.AX, piece.BX) - r - coord.MinWorldX);
            int maxX = Bucket(Math.Max(piece.AX, piece.BX) + r - coord.MinWorldX);
            int minZ = Bucket(Math.Min(piece.AZ, piece.BZ) - r - coord.MinWorldZ);
            int maxZ = Bucket(Math.Max(piece.AZ, piece.BZ) + r - coord.MinWorldZ);
            for (int bz = minZ; bz <= maxZ; bz++)
                for (int bx = minX; bx <= maxX; bx++)
                    (_buckets[bz * Buckets + bx] ??= new()).Add(p);
        }

        // The shore is wherever a lake's pool meets the ground, so a region with no lake corner near it pays nothing for lakes.
        HasLake = corners[0] is not null || corners[1] is not null || corners[2] is not null || corners[3] is not null;
    }

    public RegionCoord Coord { get; }
    public long CellI { get; }
    public long CellJ { get; }
    public IReadOnlyList<WaterCourse> Pieces => _pieces;
    /// <summary>How many courses this region carries, for a table of them - one more than the largest course index.</summary>
    public int CourseCount { get; }
    public bool HasLake { get; }
    public WaterDefinition Definition => _scape.Definition;

    /// <summary>The pieces a point lies near, at most a cell's worth of them - never more than the whole region's list.</summary>
    public IReadOnlyList<int> PiecesNear(double x, double z)
    {
        double lx = x - Coord.MinWorldX, lz = z - Coord.MinWorldZ;
        // A point outside the region uses the nearest edge bucket. A bucket that no piece reached
        // returns null, not an empty list.
        return _buckets[Bucket(lz) * Buckets + Bucket(lx)];
    }

    /// <summary>
    /// How much lake a point sits under, and which lake if any - the four corner lakes blended across the lattice cell,
    /// with the shore line moved by noise where the cover is partial.
    /// </summary>
    public double LakeCover(double x, double z, out Lake? lake)
    {
        lake = null;
        if (!HasLake) return 0;

        double spacing = _scape.Hydrology.Spacing;
        // The point's position within the lattice cell, eased by SmoothStep, is used for both
        // directions of the blend.
        double u = GenMath.SmoothStep((x + _scape.Fields.OriginX) / spacing - CellI);
        double v = GenMath.SmoothStep((z + _scape.Fields.OriginZ) / spacing - CellJ);

        double cover = 0;
        for (int k = 0; k < 4; k++)
        {
            Lake? l = _corners[k];
            // A corner is skipped if it has no lake, or if its lake is already the one chosen,
            // since that lake's weight counted all of its corners.
            if (l is null || ReferenceEquals(l, lake)) continue;
            double wu = 0;
            for (int m = 0; m < 4; m++)
                if (ReferenceEquals(_corners[m], l)) wu += ((m & 1) == 1 ? u : 1 - u) * (m >> 1 == 1 ? v : 1 - v);
            // Only a strictly heavier lake replaces the current one, so on a tie the lake met at
            // the lower corner index wins.
            if (wu <= cover) continue;
            cover = wu;
            lake = l;
        }

        if (cover > 0 && cover < 1)
        {
            double wobble = ShoreWobble * ValueNoise.Fractal(_scape.Seed, HashChannels.LakeShore, ShoreNoise, x + _scape.Fields.OriginX, z + _scape.Fields.OriginZ);
            // The factor 4c(1-c) is 0 at full and at no cover, and 1 at half cover. The shore
            // therefore moves only where the cover is partial, and most at the halfway line. The
            // result is clamped back into 0..1.
            cover = GenMath.Clamp01(cover + wobble * 4.0 * cover * (1 - cover));
        }

        return cover;
    }

    /// <summary>
    /// Whether a point sits over a sea that is close to freezing - the climate's temperature there, interpolated the same
    /// way the water is, against the threshold the seasons are broken at. Only ever asked of a column that is water at all,
    /// because the temperature at the bottom of the world is the hottest there is and would freeze nothing.
    /// </summary>
    public bool SeaFrozenAt(double x, double z, double frozenBelow)
    {
        // Computed once per region from the same four nodes, in the same corner order, as the
        // lakes.
        _cornerTemperatures ??= new[]
        {
            _scape.NodeTemperature(CellI, CellJ), _scape.NodeTemperature(CellI + 1, CellJ),
            _scape.NodeTemperature(CellI, CellJ + 1), _scape.NodeTemperature(CellI + 1, CellJ + 1),
        };
        double spacing = _scape.Hydrology.Spacing;
        // Clamped and linear, not eased as in LakeCover, so a point outside the cell takes the
        // temperature of the nearest edge.
        double u = GenMath.Clamp01((x + _scape.Fields.OriginX) / spacing - CellI);
        double v = GenMath.Clamp01((z + _scape.Fields.OriginZ) / spacing - CellJ);
        double temperature = GenMath.Lerp(GenMath.Lerp(_cornerTemperatures[0], _cornerTemperatures[1], u),
                                          GenMath.Lerp(_cornerTemperatures[2], _cornerTemperatures[3], u), v);
        // The test is strict: a temperature exactly at the threshold does not freeze.
        return temperature < frozenBelow;
    }

    /// <summary>
    /// Floor sends negative offsets to -1 before the clamp, so they land in bucket 0. An offset of
    /// 63.9 gives 7, and 64 gives 8, which clamps to 7.
    /// </summary>
    private static int Bucket(double local) => Math.Clamp((int)Math.Floor(local / BucketSize), 0, Buckets - 1);
}

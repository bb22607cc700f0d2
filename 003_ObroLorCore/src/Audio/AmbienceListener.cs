/*
 * Judges what a listener at a world point hears: which biomes surround it and how strongly, how
 * far it stands between tree line and snow line, and how loud river, lake and sea water are. Judge
 * samples the listener's own region for land and altitude, then calls River and StandingWater.
 * Each of those walks nearby regions through RegionsNear and passes its chosen water point to
 * Softening. Softening muffles a source when a tall edge crosses the straight line from the
 * listener to it. No state is kept between calls, and every region comes from the regionAt
 * callback, which may return null.
 */
using System;
using System.Collections.Generic;
using ObroLor.Core.Generation;
using ObroLor.Core.Generation.Biomes;
using ObroLor.Core.Generation.Regions;
using ObroLor.Core.World;

namespace ObroLor.Core.Audio;

/// <summary>
/// Where the place is, heard rather than read off a coordinate.
/// <para>
/// Three kinds of thing carry a place: the land (what surrounds you, weighted by how much of it there
/// is), water (a river skirting your ear, a lake nearby, the sea ahead), and altitude, which is not a
/// landscape at all but air.
/// </para>
/// </summary>
public static class AmbienceListener
{
    /// <summary>How often the water scan looks, in metres.</summary>
    private const int ScanStep = 8;
    /// <summary>
    /// Below this a &quot;line of water&quot; is one texel of flat ground that happens to be slightly
    /// beneath a river.
    /// </summary>
    private const double MinimumDepth = 0.05;
    /// <summary>Dry ground higher than this may count as a cliff face.</summary>
    private const double CliffHeight = 6.0;
    /// <summary>Rock value from which high dry ground counts as a cliff.</summary>
    private const int CliffRock = 128;
    /// <summary>The softening drop arrives over this much height.</summary>
    private const double SofteningRise = 2.0;
    /// <summary>Most edges looked at per region.</summary>
    private const int MaxEdges = 64;
    /// <summary>Flow at which a river is heard at full loudness.</summary>
    private const double MaxFlow = 0.9;

    /// <summary>
    /// Reads the place around the listener. Pure: the emitter holds state, this computes a fact.
    /// </summary>
    public static AmbiencePlace Judge(BiomeMap map, Func<RegionCoord, RegionData> regionAt,
        AmbienceFeatureRules rules, double x, double z, double forest, double village)
    {
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(regionAt);
        ArgumentNullException.ThrowIfNull(rules);

        // Only biomes with positive weight are kept, so a null home region leaves this list empty
        // and altitude at zero.
        var land = new List<(string Biome, double Weight)>();
        var here = WorldPosition.FromWorldMetres(x, 0.0, z);
        var home = here.Region;
        var region = regionAt(home);
        var altitude = 0.0;
        if (region != null)
        {
            var localX = x - home.MinWorldX;
            var localZ = z - home.MinWorldZ;
            var biomes = region.Biomes;
            // One weight slot per biome index in the region; Sample fills them, and the loop maps
            // each index to its set entry id.
            Span<double> weight = stackalloc double[biomes.Count];
            biomes.Sample(localX, localZ, weight);
            for (var i = 0; i < biomes.Count; i++)
            {
                if (weight[i] > 0.0) land.Add((map.Set.Entry(biomes.Biome(i)).Id, weight[i]));
            }

            var surface = region.SampleHeight(localX, localZ);
            var treeLine = region.Biomes.TreeLineAt(localX, localZ);
            var snowLine = region.Biomes.SnowLineAt(localX, localZ);
            altitude = Math.Clamp((surface - treeLine) / Math.Max(snowLine - treeLine, 1.0), 0.0, 1.5);
        }

        var river = River(regionAt, rules, x, z);
        var (lake, sea) = StandingWater(regionAt, rules, x, z);
        return new AmbiencePlace(forest, village, land, river, lake, sea, altitude);
    }

    /// <summary>
    /// A river skirting the listener: the nearest reach, faded over its own width. Beyond its bank
    /// there is no bed to find, and a nearest-anything distance would read a road, a wall or a hedge
    /// as a river crossing the garden.
    /// </summary>
    private static double River(Func<RegionCoord, RegionData> regionAt, AmbienceFeatureRules rules, double x, double z)
    {
        var reach = rules.RiverReach;
        var best = 0.0;
        // Only regions whose cells touch the square of RiverReach metres around the listener are
        // read.
        foreach (var (coord, data) in RegionsNear(regionAt, x, z, reach))
        {
            var reaches = data.Water.Reaches;
            for (var i = 0; i < reaches.Count; i++)
            {
                var (ax, az, bx, bz) = (coord.MinWorldX + reaches[i].AX, coord.MinWorldZ + reaches[i].AZ,
                    coord.MinWorldX + reaches[i].BX, coord.MinWorldZ + reaches[i].BZ);
                var (qx, qz) = NearestOnSegment(x, z, ax, az, bx, bz);
                var bank = GenMath.Length(qx - x, qz - z);
                // Distance is measured from the bank, not the centreline: with HalfWidth 3 and the
                // listener 5 m from the reach, the fade sees 2 m, and anywhere inside the channel
                // it sees zero.
                var fade = Fade(Math.Max(0.0, bank - reaches[i].HalfWidth), reach);
                if (fade <= 0.0) continue;
                // Loudness runs from QuietestRiver at zero flow up to one at MaxFlow; e.g.
                // QuietestRiver 0.3 and Flow 0.45 give 0.3 + 0.7 × 0.5 = 0.65.
                var loud = rules.QuietestRiver + (1.0 - rules.QuietestRiver) * GenMath.Clamp01(reaches[i].Flow / MaxFlow);
                // The single loudest reach wins rather than a sum, and its softening is tested
                // along the line to its nearest point.
                best = Math.Max(best, loud * fade * Softening(regionAt, rules, x, z, qx, qz));
            }
        }
        return best;
    }

    /// <summary>
    /// Standing water, as two facts rather than &quot;any water&quot;: the nearest lake bed and the
    /// nearest water at sea level. High dry rock near the listener counts as a cliff and lifts the sea.
    /// </summary>
    private static (double Lake, double Sea) StandingWater(Func<RegionCoord, RegionData> regionAt,
        AmbienceFeatureRules rules, double x, double z)
    {
        // One scan serves both lake and sea, so it covers the larger reach; each result still
        // fades over its own reach below.
        var reach = Math.Max(rules.LakeReach, rules.SeaReach);
        var best = double.MaxValue;
        var (lakeX, lakeZ) = (x, z);
        var seaBest = double.MaxValue;
        var (seaX, seaZ) = (x, z);
        var cliff = false;

        foreach (var (coord, data) in RegionsNear(regionAt, x, z, reach))
        {
            var heights = data.Heights;
            var waterLevels = data.WaterLevels;
            // Samples region-local metres 0, 8, …, 64 inclusive on both axes, a 9 × 9 grid per
            // region.
            for (var sz = 0; sz <= MaxEdges; sz += ScanStep)
            {
                for (var sx = 0; sx <= MaxEdges; sx += ScanStep)
                {
                    var wx = coord.MinWorldX + sx;
                    var wz = coord.MinWorldZ + sz;
                    var d = GenMath.Length(wx - x, wz - z);
                    if (d > reach) continue;
                    var index = RegionData.SampleIndex(sx, sz);
                    var surface = data.Surfaces[index];
                    // Ground counts as wet only where the water level stands more than
                    // MinimumDepth above it.
                    var water = waterLevels[index] - heights[index] > MinimumDepth;
                    // The tests run in order, so a point is taken as lake bed first, then as
                    // sea-level water over river bed or sea bed, and only if dry as possible
                    // cliff.
                    if (water && surface == SurfaceType.LakeBed && d < best)
                    {
                        (best, lakeX, lakeZ) = (d, wx, wz);
                    }
                    else if (water && (surface == SurfaceType.RiverBed || surface == SurfaceType.SeaBed) && waterLevels[index] <= 0.01f && d < seaBest)
                    {
                        (seaBest, seaX, seaZ) = (d, wx, wz);
                    }
                    else if (!water && heights[index] > CliffHeight && data.Water.Rock[index] >= CliffRock && d <= rules.SeaReach)
                    {
                        // One high rocky dry point within SeaReach in any region sets the flag; it
                        // matters only if sea water is also found.
                        cliff = true;
                    }
                }
            }
        }

        // e.g. the nearest lake 20 m away with LakeReach 40 gives (1 − 0.5)² = 0.25, then
        // softening applies.
        var lake = best < double.MaxValue ? Fade(best, rules.LakeReach) * Softening(regionAt, rules, x, z, lakeX, lakeZ) : 0.0;
        var sea = 0.0;
        if (seaBest < double.MaxValue)
        {
            // A cliff multiplies by 1 + CliffBoost, so sea loudness can exceed the plain fade.
            sea = Fade(seaBest, rules.SeaReach) * (1.0 + (cliff ? rules.CliffBoost : 0.0))
                * Softening(regionAt, rules, x, z, seaX, seaZ);
        }
        return (lake, sea);
    }

    /// <summary>
    /// How much of the water at <paramref name="sourceX"/>,<paramref name="sourceZ"/> is heard at the
    /// listener: one, unless a tall edge crosses the line between them.
    /// </summary>
    private static double Softening(Func<RegionCoord, RegionData> regionAt, AmbienceFeatureRules rules,
        double x, double z, double sourceX, double sourceZ)
    {
        var midX = (x + sourceX) * 0.5;
        var midZ = (z + sourceZ) * 0.5;
        // A circle on the midpoint with half the distance as radius encloses the whole
        // listener-to-source line.
        var radius = GenMath.Length(sourceX - x, sourceZ - z) * 0.5;
        // EdgesNear writes up to MaxEdges edge indices here and returns how many it wrote.
        Span<int> edges = stackalloc int[MaxEdges];

        foreach (var (coord, data) in RegionsNear(regionAt, midX, midZ, radius))
        {
            var water = data.Water;
            // A region whose tallest edge is below SofteningRise cannot muffle anything, so its
            // edges are not fetched.
            if (water.TallestEdge < SofteningRise) continue;
            var count = water.EdgesNear(midX - coord.MinWorldX, midZ - coord.MinWorldZ, radius, edges);
            for (var i = 0; i < count; i++)
            {
                var edge = water.Edges[edges[i]];
                if (edge.Rise < SofteningRise) continue;
                if (Crosses(x, z, sourceX, sourceZ,
                    coord.MinWorldX + edge.X0, coord.MinWorldZ + edge.Z0,
                    coord.MinWorldX + edge.X1, coord.MinWorldZ + edge.Z1))
                {
                    // The first crossing tall edge decides; several ridges in the way do not
                    // muffle more than one.
                    return 1.0 - rules.CliffSoftening;
                }
            }
        }
        return 1.0;
    }

    private static IEnumerable<(RegionCoord Coord, RegionData Data)> RegionsNear(
        Func<RegionCoord, RegionData> regionAt, double x, double z, double reach)
    {
        // Regions are 64 m cells; Floor keeps negative coordinates in the right cell, e.g. x = −10
        // with reach 0 gives cell −1.
        const double regionSize = 64.0;
        var minCellX = (long)Math.Floor((x - reach) / regionSize);
        var maxCellX = (long)Math.Floor((x + reach) / regionSize);
        var minCellZ = (long)Math.Floor((z - reach) / regionSize);
        var maxCellZ = (long)Math.Floor((z + reach) / regionSize);
        for (var rz = minCellZ; rz <= maxCellZ; rz++)
        {
            for (var rx = minCellX; rx <= maxCellX; rx++)
            {
                var coord = new RegionCoord(rx, rz);
                var data = regionAt(coord);
                // Regions the callback returns null for are skipped without notice.
                if (data != null) yield return (coord, data);
            }
        }
    }

    /// <summary>Full at zero, silent at the reach, squared so nothing is heard until near.</summary>
    private static double Fade(double distance, double reach)
    {
        // e.g. 10 m with reach 40 gives raw 0.75 and a result of 0.5625; at or beyond the reach it
        // is zero.
        var raw = GenMath.Clamp01(1.0 - distance / reach);
        return raw * raw;
    }

    private static (double X, double Z) NearestOnSegment(double x, double z,
        double ax, double az, double bx, double bz)
    {
        var (vx, vz) = (bx - ax, bz - az);
        var length = vx * vx + vz * vz;
        // t is the projection of the point onto the segment, clamped to [0, 1] so the result stays
        // between the ends; a zero-length segment returns its start.
        var t = length > 0.0 ? GenMath.Clamp01(((x - ax) * vx + (z - az) * vz) / length) : 0.0;
        return (ax + vx * t, az + vz * t);
    }

    /// <summary>True when two segments cross (proper crossing; collinear overlap ignored).</summary>
    private static bool Crosses(double ax, double az, double bx, double bz,
        double cx, double cz, double dx, double dz)
    {
        // Each segment's ends must lie strictly on opposite sides of the other; a zero result,
        // where an end touches or lies on the line, never counts.
        var d1 = Side(cx, cz, dx, dz, ax, az);
        var d2 = Side(cx, cz, dx, dz, bx, bz);
        var d3 = Side(ax, az, bx, bz, cx, cz);
        var d4 = Side(ax, az, bx, bz, dx, dz);
        return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
    }

    /// <summary>
    /// The sign of the cross product of b − a and p − a tells which side of the line a→b the point
    /// p lies on; zero means collinear.
    /// </summary>
    private static double Side(double ax, double az, double bx, double bz, double px, double pz) =>
        (bx - ax) * (pz - az) - (bz - az) * (px - ax);
}

/*
 * Exercises the seed-7 world from the shared fixture. One region generated twice, and on two
 * threads at once, must give the same digest every time. The whole slice must hold trees, forage
 * and water, and the planned sites must sit at their planned heights. A river taken from the
 * hydrology tile under spawn must cut a river-bed surface into its region. At turns a world point
 * into its slice region and the point's offset inside it.
 */
using ObroLor.Core.Generation;
using ObroLor.Core.Generation.Outcrops;
using ObroLor.Core.Generation.Planning;
using ObroLor.Core.Generation.Regions;
using ObroLor.Core.World;

namespace ObroLor.Core.Tests;

/// <summary>World and region generation from the project's data: deterministic, and the layouts in the ground.</summary>
public class GenerationTests
{
    static readonly Lazy<WorldGenerator> World = WorldFixture.Seed7;

    [Fact]
    public void A_region_generates_the_same_twice_and_on_two_threads_at_once()
    {
        var world = World.Value;
        var coord = WorldPosition.FromWorldMetres(world.Plan.Spawn.X, 0, world.Plan.Spawn.Z).Region;
        var first = GenerationDigest.Of(world.Generate(coord));
        Assert.Equal(first, GenerationDigest.Of(world.Generate(coord)));

        // The barrier releases both threads together, so the two Generate calls overlap and run
        // concurrently on the same generator.
        using var start = new Barrier(2);
        var digests = new ulong[2];
        var threads = Enumerable.Range(0, 2).Select(i => new Thread(() =>
        {
            start.SignalAndWait();
            digests[i] = GenerationDigest.Of(world.Generate(coord));
        })).ToList();
        threads.ForEach(t => t.Start());
        threads.ForEach(t => t.Join());
        Assert.All(digests, digest => Assert.Equal(first, digest));
    }

    [Fact]
    public void The_slice_holds_trees_forage_water_and_the_layouts_where_the_plan_put_them()
    {
        var world = World.Value;
        var slice = SliceGenerator.Generate(world);
        // The slice is a square tile of regions, so a tile four regions on a side would hold 16.
        Assert.Equal(world.TileSizeInRegions * world.TileSizeInRegions, slice.Regions.Count);
        Assert.True(slice.TreeCount > 0 && slice.PickupCount > 0);

        foreach (var kind in new[] { SiteKind.Village, SiteKind.Ruin })
        {
            var site = world.Plan.GetSite(kind);
            // The ground at each site's centre must equal the site's planned pad height to three
            // decimal places.
            Assert.Equal(site.PadHeight!.Value, slice.SampleHeight(site.Centre.X, site.Centre.Z)!.Value, 3);
        }

        var (pond, px, pz) = At(slice, world.Pond.Centre.X, world.Pond.Centre.Z);
        Assert.Equal(world.Pond.WaterLevel, pond.SampleWaterLevel(px, pz), 3);
        Assert.True(pond.SampleWaterDepth(px, pz) > world.Pond.WadingDepth);

        var stream = world.Plan.Stream.Points[world.Plan.Stream.Points.Count / 2];
        var (creek, cx, cz) = At(slice, stream.X, stream.Z);
        Assert.True(creek.SampleWaterDepth(cx, cz) > 0.0);

        Assert.Contains(world.Den.Obstacles[0], world.Obstacles);
        // Outcrops on ground below both floors only top the steep and hilltop ones up to count_min.
        int strong = world.Outcrops.Count(outcrop => outcrop.Ground is OutcropGround.Steep or OutcropGround.Hilltop);
        // Ground outside steep and hilltop may only make up the shortfall: with count_min 5 and 3
        // strong outcrops, at most 2 others are allowed, and with 6 strong outcrops none are.
        Assert.InRange(world.Outcrops.Count - strong, 0, Math.Max(0, world.Context.Definitions.Outcrops.CountMin - strong));
        var road = world.Context.Definitions.Slice.Road.HalfWidth;
        foreach (var region in slice.GeneratedRegions)
        {
            foreach (var tree in region.Data.Trees)
            {
                double x = region.Coord.MinWorldX + tree.LocalX, z = region.Coord.MinWorldZ + tree.LocalZ;
                Assert.False(world.Den.KeepsTreesOut(x, z), $"{tree} stands in the den clearing");
                Assert.True(world.Plan.Road.Nearest(x, z).Distance > road, $"{tree} stands on the road");
            }

            // Each region's forage must already come out sorted by id.
            Assert.Equal(region.Forage.OrderBy(p => p.Id), region.Forage);
        }
    }

    [Fact]
    public void A_river_of_the_shipped_data_cuts_its_bed_into_the_region_it_runs_through()
    {
        var world = World.Value;
        var fields = world.Biomes.Fields;
        // The hydrology fields have their own origin, so spawn is shifted by OriginX and OriginZ
        // into field space, and the river point is shifted back before its region is generated.
        var (i, j) = fields.Hydrology.TileAt(fields.OriginX + world.Plan.Spawn.X, fields.OriginZ + world.Plan.Spawn.Z);
        // Lake-routed courses are skipped so the test lands on an open river.
        var river = fields.Hydrology.Tile(i, j).Courses.First(course => !course.ThroughLake);
        double x = river.X(river.Count / 2) - fields.OriginX, z = river.Z(river.Count / 2) - fields.OriginZ;
        var region = world.Generate(WorldPosition.FromWorldMetres(x, 0, z).Region);
        Assert.Contains(SurfaceType.RiverBed, region.Data.Surfaces.ToArray());
    }

    /// <summary>
    /// Returns the slice region that holds (x, z), together with the point's offset from that
    /// region's minimum corner.
    /// </summary>
    static (RegionData Data, double LocalX, double LocalZ) At(GeneratedSlice slice, double x, double z)
    {
        var coord = WorldPosition.FromWorldMetres(x, 0, z).Region;
        return (slice.GetRegion(coord), x - coord.MinWorldX, z - coord.MinWorldZ);
    }
}

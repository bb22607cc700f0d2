/*
 * Builds the world plan for seed 1 from the shared data and checks the village's placement rules
 * against the stream. It then builds the plan a second time to show that the same seed gives the
 * same digest.
 */
using ObroLor.Core.Generation;
using ObroLor.Core.Generation.Planning;

namespace ObroLor.Core.Tests;

/// <summary>The world plan from the project's data: the village sits by its rules, and a seed gives one plan.</summary>
public class GenerationPlanTests
{
    [Fact]
    public void The_village_pad_stands_within_reach_of_the_stream_and_above_its_water_and_the_seed_repeats_the_plan()
    {
        var definitions = WorldFixture.Data.Value.Generation;
        var plan = new WorldGenerator(new GenerationContext(1, definitions)).Plan;
        var rules = definitions.Slice.Sites.Village;
        var stream = definitions.Slice.Stream;

        var village = plan.GetSite(SiteKind.Village);
        var water = plan.Stream.Nearest(village.Centre.X, village.Centre.Z);
        Assert.DoesNotContain(plan.Notes, note => note.Feature == "village");
        // The gap from the water's edge to the pad's rim is the distance to the stream line, less
        // its half width and the pad radius; it must lie between the clearance and the reach.
        Assert.InRange(water.Distance - stream.HalfWidth - village.Radius, rules.StreamClearance, rules.StreamReach);
        // The pad's height is measured against the water surface, which is the bed height plus the
        // water depth.
        Assert.InRange(village.PadHeight!.Value - (water.Height + stream.WaterDepth), rules.PadAboveWaterMin, rules.PadAboveWaterMax);

        Assert.Equal(GenerationDigest.Of(plan), GenerationDigest.Of(new WorldGenerator(new GenerationContext(1, definitions)).Plan));
    }
}

/*
 * Names the regions of the starter slice and generates all of them into a GeneratedSlice. The
 * slice is the square of Slice.SizeInRegions regions from (0, 0), listed row by row with Z as the
 * row, which is the order GeneratedSlice indexes. Regions are generated in parallel; each one
 * depends only on the seed and its coordinate, so the order they finish in changes nothing.
 */
using ObroLor.Core.World;

namespace ObroLor.Core.Generation;

/// <summary>The starter slice: its regions and the whole of it generated.</summary>
public static class SliceGenerator
{
    /// <summary>Every region of the slice, row-major: index Z * SizeInRegions + X.</summary>
    public static IReadOnlyList<RegionCoord> AllRegions(GenerationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        int size = context.Definitions.Slice.SizeInRegions;
        var regions = new RegionCoord[size * size];
        for (int z = 0; z < size; z++)
        {
            for (int x = 0; x < size; x++)
            {
                regions[z * size + x] = new RegionCoord(x, z);
            }
        }

        return regions;
    }

    /// <summary>Builds the world's generator and generates every region of its slice.</summary>
    public static GeneratedSlice Generate(GenerationContext context) => Generate(new WorldGenerator(context));

    /// <summary>Generates every region of a generator's slice.</summary>
    public static GeneratedSlice Generate(WorldGenerator generator)
    {
        ArgumentNullException.ThrowIfNull(generator);
        var coords = AllRegions(generator.Context);
        var regions = new GeneratedRegion[coords.Count];
        Parallel.For(0, coords.Count, i => regions[i] = generator.Generate(coords[i]));
        return new GeneratedSlice(generator, regions);
    }
}

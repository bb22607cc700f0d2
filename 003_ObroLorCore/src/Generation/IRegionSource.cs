/*
 * Abstracts building the generated region that lies at a given coordinate.
 */
using ObroLor.Core.World;

namespace ObroLor.Core.Generation;

/// <summary>Something that makes the region at a coordinate.</summary>
public interface IRegionSource
{
    GeneratedRegion Generate(RegionCoord coord);
}

namespace ObroLor.Core.Generation.Settlements;

using System.Collections.Generic;

using ObroLor.Core.Generation.Planning;

/// <summary>
/// One path leading from a structure.
/// </summary>
/// <param name="Kind">
/// What the path leads to.
/// </param>
/// <param name="From">
/// The structure the path leads from.
/// </param>
/// <param name="Points">
/// The centreline points.
/// </param>
public sealed record VillagePath(
    VillagePathKind Kind,
    StructureId From,
    IReadOnlyList<PlanPoint> Points
)
{
}

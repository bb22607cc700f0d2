/*
 * Immutable positional record for one planned resident; all eight values are set together through
 * its constructor.
 */
using System.Collections.Generic;
using ObroLor.Core.Characters;
using ObroLor.Core.Generation.Planning;

namespace ObroLor.Core.Generation.Settlements;

/// <summary>
/// Work facing is kept as separate X and Z components, with no normalization or checks here.
/// </summary>
public sealed record PlannedNpc(
    NpcId Id,
    StructureId Home,
    PlanPoint HomeInterior,
    StructureId Work,
    PlanPoint WorkStand,
    double WorkFacingX,
    double WorkFacingZ,
    IReadOnlyList<PlanPoint> Route);

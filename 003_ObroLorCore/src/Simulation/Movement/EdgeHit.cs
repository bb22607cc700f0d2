using ObroLor.Core.Generation.Regions;

namespace ObroLor.Core.Simulation.Movement;

/// <summary>
/// What the ray met: a climbable face, at a distance along it, and what the body would find
/// there.
/// </summary>
public readonly record struct EdgeHit(
    double Distance,
    double Top,
    double Bottom,
    EdgeClass Class,
    bool Climbing,
    EdgeSegment Segment);

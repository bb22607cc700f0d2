/*
 * Holds the plain values a plan is built from: a map point compared exactly, a placed site with an
 * optional levelled pad and a blend ring around it, and a note recording a fallback taken while
 * planning.
 */
namespace ObroLor.Core.Generation.Planning;

// Equality is deliberately exact. Plans are exact-match data: only the same inputs reproduce the
// same coordinates, and an epsilon comparison would hide an unintended change instead of reporting it.
public readonly record struct PlanPoint(double X, double Z)
{
    public double DistanceTo(PlanPoint other) => GenMath.Length(other.X - X, other.Z - Z);

    public override string ToString() => $"({X:0.##}, {Z:0.##})";
}

public sealed record PlannedSite(
    SiteKind Kind,
    PlanPoint Centre,
    double Radius,
    double? PadHeight,
    double BlendWidth)
{
    public bool HasPad => PadHeight is not null;

    public double OuterRadius => Radius + BlendWidth;

    /// <summary>
    /// Only Radius counts here, so a point lying in the blend ring beyond it is outside the site.
    /// </summary>
    public bool Contains(PlanPoint point) => Centre.DistanceTo(point) <= Radius;
}

public sealed record PlanNote(string Feature, string Message);

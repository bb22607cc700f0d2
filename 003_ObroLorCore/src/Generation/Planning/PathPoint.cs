/*
 * Pairs a plane position with a height; Position drops the height.
 */
namespace ObroLor.Core.Generation.Planning;

/// <summary>
/// A point on a path, with its height.
/// </summary>
public readonly record struct PathPoint(double X, double Z, double Height)
{
    public PlanPoint Position => new(X, Z);
}

namespace ObroLor.Core.Generation.Planning;

/// <summary>
/// The result of looking for a path: how far away it is, its height there and
/// whether one was found at all.
/// </summary>
public readonly record struct PathHit(double Distance, double Height, bool Found)
{
    /// <summary>
    /// No path found.
    /// </summary>
    public static PathHit None { get; } = new(double.MaxValue, 0, false);
}

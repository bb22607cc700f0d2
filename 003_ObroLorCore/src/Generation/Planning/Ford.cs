namespace ObroLor.Core.Generation.Planning;

/// <summary>
/// A place where a path crosses water, and the height of the bed there.
/// </summary>
public sealed record Ford(PlanPoint Position, double BedHeight);

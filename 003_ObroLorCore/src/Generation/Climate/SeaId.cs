namespace ObroLor.Core.Generation.Climate;

/// <summary>
/// What a sampled point lies in: one of the continent's islands, or the sea around it.
/// </summary>
public readonly record struct SeaId(bool IsOcean, long X, long Z);

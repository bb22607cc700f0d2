namespace ObroLor.Core.Persistence;

/// <summary>
/// What a save says about the game that wrote it, short of its tables.
/// </summary>
/// <param name="GameBuild">The game version: what must match for a save to be read back.</param>
/// <param name="DataDigest">The fingerprint of the game's authored data.</param>
/// <param name="SavedAtUtc">The time the save was taken at, in UTC.</param>
public sealed record SaveStamp(string GameBuild, string DataDigest, DateTimeOffset SavedAtUtc);

using System.Collections.Immutable;

namespace ObroLor.Core.Networking;

/// <summary>
/// One fixed frame of the authoritative world. In-game time travels as a number of seconds; the
/// client renders a day cycle from it and does not tell the server. A frame can be lost and the
/// next one supersedes it entirely.
/// </summary>
public sealed record WorldSnapshot(
    long Tick,
    double InGameSeconds,
    uint LastAppliedIntent,
    ImmutableArray<CharacterSnapshot> Characters) : ServerMessage;

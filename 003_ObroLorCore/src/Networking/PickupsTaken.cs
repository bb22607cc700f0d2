using System.Collections.Immutable;
using ObroLor.Core.Generation.Forage;

namespace ObroLor.Core.Networking;

/// <summary>
/// The pickups a character has taken since the last tick.
/// </summary>
public sealed record PickupsTaken(
    ImmutableArray<GeneratedPickupId> Pickups) : ServerMessage;

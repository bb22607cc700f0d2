using System.Collections.Immutable;
using ObroLor.Core.Items;
using ObroLor.Core.Networking;
using ObroLor.Core.Players;

namespace ObroLor.Core.Simulation;

/// <summary>
/// The diagnostics view of a container's state. ByPlayer holds each player's personal
/// contents.
/// </summary>
public sealed record LootDiagnostics(
    ContainerRef Container,
    double X,
    double Z,
    bool Shared,
    ImmutableArray<(PlayerId Player, ImmutableArray<ItemStack> Contents)> ByPlayer);

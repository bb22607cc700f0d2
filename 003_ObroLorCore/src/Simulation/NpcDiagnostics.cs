using System.Collections.Immutable;
using ObroLor.Core.Characters;
using ObroLor.Core.Npcs;
using ObroLor.Core.Trade;

namespace ObroLor.Core.Simulation;

/// <summary>
/// Where an NPC is and what it is doing, along with its trading state.
/// </summary>
public sealed record NpcDiagnostics(
    NpcId Id,
    CharacterId Character,
    NpcActivity Activity,
    int Waypoint,
    int RouteLength,
    bool Indoors,
    double X,
    double Z,
    int TraderCoins,
    long LastRestockDay,
    ImmutableArray<TraderQuote> Prices);

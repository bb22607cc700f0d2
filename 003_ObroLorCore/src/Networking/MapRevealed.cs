using System.Collections.Immutable;
using ObroLor.Core.Characters;
using ObroLor.Core.Exploration;

namespace ObroLor.Core.Networking;

/// <summary>
/// The cells a character has revealed — their own map, as sent by the server.
/// </summary>
/// <param name="Character">Whose map this is.</param>
/// <param name="Regions">That character's regions and, within each, its revealed cells.</param>
/// <param name="Complete">Whether this completes the revelation of
/// <paramref name="Character"/>'s map.</param>
public sealed record MapRevealed(
    CharacterId Character,
    ImmutableArray<RegionCells> Regions,
    bool Complete) : ServerMessage;

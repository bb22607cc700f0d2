using ObroLor.Core.Characters;
using ObroLor.Core.Players;
using ObroLor.Core.World;

namespace ObroLor.Core.Combat;

/// <summary>One kill record.</summary>
public readonly record struct DeathRecord(
    CharacterId Character,
    PlayerId Player,
    CharacterDefinitionId Definition,
    long Tick,
    double InGameSeconds,
    WorldPosition Position,
    DeathCause Cause,
    CharacterId? Killer);

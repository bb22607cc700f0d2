using ObroLor.Core.Characters;
using ObroLor.Core.Combat;

namespace ObroLor.Core.Networking;

/// <summary>Server → client: a corpse has been removed.</summary>
public sealed record CorpseRemoved(CharacterId Character) : ServerMessage;

/// <summary>
/// Server → client: a survivor's life has ended. Carries the record of the
/// death.
/// </summary>
public sealed record SurvivorDied(DeathRecord Death) : ServerMessage;

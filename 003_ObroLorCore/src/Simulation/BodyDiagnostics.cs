using System.Collections.Immutable;
using ObroLor.Core.Characters;
using ObroLor.Core.Networking;

namespace ObroLor.Core.Simulation;

/// <summary>
/// The diagnostics view for one survivor's body.
/// </summary>
public sealed record BodyDiagnostics(
    CharacterId Character,
    CharacterDefinitionId Definition,
    float Health,
    double MaxHealth,
    ImmutableArray<BodyPartReport> Parts);

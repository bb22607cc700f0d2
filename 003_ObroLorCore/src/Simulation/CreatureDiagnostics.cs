using ObroLor.Core.Characters;
using ObroLor.Core.Creatures;

namespace ObroLor.Core.Simulation;

/// <summary>A creature's minded internals for diagnostics: mind, suspicion and the character it has singled
/// out, plus where it is, how light the ground it stands on is, and its phase.</summary>
public sealed record CreatureDiagnostics(
    CharacterId Character,
    WolfMind Mind,
    float Suspicion,
    CharacterId? Target,
    double X,
    double Z,
    double Light,
    WolfPhase Phase = WolfPhase.None);

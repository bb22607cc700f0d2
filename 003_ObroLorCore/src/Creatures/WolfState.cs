using ObroLor.Core.Characters;

namespace ObroLor.Core.Creatures;

/// <summary>
/// A wolf pack's mind between ticks: which mind it thinks with, how
/// suspicious it is, what it is after and where, how long it has been in the
/// current state, and how long the thing it is after has been out of sense.
/// </summary>
public record struct WolfState(
    CharacterId Character,
    WolfMind Mind,
    float Suspicion,
    CharacterId? Target,
    double FocusX,
    double FocusZ,
    int StateTicks,
    int UnsensedTicks,
    int Walks,
    WolfPhase Phase = WolfPhase.None,
    int PhaseTicks = 0);

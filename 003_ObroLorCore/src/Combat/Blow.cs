/*
 * Records single strikes and the per-part hurt they leave. A Blow names the attacker, target,
 * outcome and part hit, a PartCondition holds one part's cut, bruise and bandage, and a BodyState
 * folds its parts into whole-body bleeding.
 */
using ObroLor.Core.Characters;

namespace ObroLor.Core.Combat;

/// <summary>ONE strike as the world records it: who struck whom, how it went, and the body part it landed on. Empty is the
/// blow that has no part to speak of.</summary>
public readonly record struct Blow(
    CharacterId Attacker,
    CharacterId Target,
    BlowOutcome Outcome,
    string Part = "");

/// <summary>One body part's hurt as sim data: a cut and a bruise, and whether the cut has been bandaged since.</summary>
public record struct PartCondition(float Cut, float Bruise, bool Bandaged)
{
    /// <summary>Still losing blood: there is a cut and it is not bandaged.</summary>
    public bool IsBleeding => Cut > 0f && !Bandaged;

    /// <summary>How hurt it is by its worst number.</summary>
    public float Worst => Cut > Bruise ? Cut : Bruise;
}

/// <summary>A body's state: the health of the whole and the hurt each of its parts stands with.</summary>
public sealed record BodyState(float Health, System.Collections.Immutable.ImmutableArray<PartCondition> Parts)
{
    /// <summary>Still losing blood, from any part.</summary>
    public bool IsBleeding
    {
        get
        {
            // Returns true as soon as one part has an unbandaged cut above zero, so a single
            // bleeding leg is enough.
            foreach (var part in Parts)
                if (part.IsBleeding)
                    return true;

            // A body with no parts, or with only bandaged or uncut parts, is not bleeding.
            return false;
        }
    }
}

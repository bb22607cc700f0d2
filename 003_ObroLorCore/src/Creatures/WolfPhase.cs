/*
 * Lists the steps of a wolf's attack; None is the default zero value.
 */
namespace ObroLor.Core.Creatures;

/// <summary>Where a wolf is within an attack.</summary>
public enum WolfPhase : byte
{
    None,
    Close,
    WindUp,
    Lunge,
    Recover,
    Yield,
    Feint,
    Rest,
}

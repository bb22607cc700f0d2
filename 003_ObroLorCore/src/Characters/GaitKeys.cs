/*
 * Turns the two held modifier keys into the gait the player asks for, and sprint outranks walk.
 */
namespace ObroLor.Core.Characters;

/// <summary>How the held movement keys map to a requested <see cref="Gait"/>: sprint held is
/// sprint whatever else is held, walk alone is walk, and neither is run.</summary>
public static class GaitKeys
{
    public static Gait Requested(bool walkHeld, bool sprintHeld)
    {
        if (sprintHeld) return Gait.Sprint;
        return walkHeld ? Gait.Walk : Gait.Run;
    }
}

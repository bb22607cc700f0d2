/*
 * Turns a traversal refusal into the short phrase shown to the player, one fixed phrase per
 * refusal kind. The mapping is a plain switch with no state, and any value without an arm yields
 * an empty string.
 */
namespace ObroLor.Core.Simulation.Movement;

/// <summary>The one wording the presenter, not the simulation, speaks in.</summary>
public static class TraversalRefusalText
{
    public static string Of(TraversalRefusal refusal)
    {
        return refusal switch
        {
            TraversalRefusal.NothingInReach => "Nothing to climb",
            TraversalRefusal.TooHigh => "Too high to climb",
            TraversalRefusal.TooWide => "Too wide to climb over",
            TraversalRefusal.NoRoom => "No room on the other side",
            TraversalRefusal.CannotClimb => "Can't climb",
            TraversalRefusal.TooHeavy => "Too heavy to climb",
            TraversalRefusal.TooTired => "Too tired",
            TraversalRefusal.Busy => "Busy",
            _ => string.Empty,
        };
    }
}

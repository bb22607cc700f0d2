/*
 * Pairs a ComponentId with the component string to be stamped in place of the cut building part,
 * exposing the id's level directly.
 */
namespace ObroLor.Core.Generation.Settlements;

/// <summary>
/// A piece of a building that was cut out of it - the eighths or quarters of its height the shoulder hangs on, or the eave a
/// roof overhangs into - held as the component that will be stamped in its place.
///
/// <para><b>Identified by the shoulder level it carries, not by the height it covers, because the roof's eave sits at the
/// same height the standing one does</b> - a roof is hung off the same frame, and that frame is each part's, so its eave is
/// one more member of the shoulder's family rather than a different kind of thing.</para>
/// </summary>
public sealed record BuildingPiece(ComponentId Id, string Component)
{
    /// <summary>
    /// Passed straight through from the id, so two pieces with equal id levels report the same
    /// Level.
    /// </summary>
    public int Level => Id.Level;
}

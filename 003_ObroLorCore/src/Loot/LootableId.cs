/*
 * Identifies a loot container by its kind and a per-kind key, with an ordering of kind first and
 * then key, so sorted collections keyed by it enumerate the same way every run.
 */
namespace ObroLor.Core.Loot;

/// <summary>
/// The identity of a small container in the world: what kind of thing it is and which one of that
/// kind it is.
///
/// Deliberately not a position. A dug-up chest has to stay the same chest after it has been
/// dropped, picked up, and carried to another place, so what identifies it cannot be somewhere it
/// can move to. The key is assigned where the thing is placed, and from then on it travels with
/// it.
///
/// Distinct kinds of things carry their own sequence, which keeps the keys small, keeps the server
/// from having to know every consumer of this type, and means a new kind is a new member here
/// rather than an edit to the one that exists.
///
/// Comparable because map state is serialized from iteration order and replayed through recorded
/// inputs, both of which must land on the same order every time.
/// </summary>
public readonly record struct LootableId(LootableKind Kind, ulong Key) : IComparable<LootableId>
{
    public int CompareTo(LootableId other)
    {
        // Compares the enum, which means comparing its underlying byte values.
        int byKind = Kind.CompareTo(other.Kind);

        // Kind decides first and the key only breaks ties within one kind: (Dig, 7) against (Dig,
        // 3) gives an equal kind, so the keys decide and 7 sorts after 3.
        return byKind != 0 ? byKind : Key.CompareTo(other.Key);
    }

    /// <summary>
    /// Formats the enum name and the key separated by a space, such as "Dig 42".
    /// </summary>
    public override string ToString() => $"{Kind} {Key}";
}

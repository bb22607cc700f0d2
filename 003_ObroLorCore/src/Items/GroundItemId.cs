/*
 * Identifies a stack on the ground and is ordered by its raw number, the order GroundItemTable's
 * sorted list and binary search depend on.
 */
namespace ObroLor.Core.Items;

/// <summary>
/// The identity of a stack on the ground.
/// </summary>
public readonly record struct GroundItemId(ulong Value) : System.IComparable<GroundItemId>
{
    public int CompareTo(GroundItemId other) => Value.CompareTo(other.Value);

    public override string ToString() => $"ground item {Value}";
}

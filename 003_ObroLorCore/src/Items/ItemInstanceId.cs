/*
 * Wraps a ulong as the identity of one crafted piece, where zero means no instance and ids compare
 * by their raw number.
 */
namespace ObroLor.Core.Items;

/// <summary>
/// Identifies one specific crafted item in the world — the `n` in `item:n` — so a stack whose members differ in
/// quality or condition can still be told apart (<see cref="ItemStack.Instance"/>, doc/design/items.md §5.2).
/// </summary>
/// <remarks>
/// Zero is the reserved "none" value (<see cref="None"/>), so a default `ulong` member can never pass for — or be
/// mistaken about — an already-assigned instance (doc/design/values.md §2.3).
/// </remarks>
public readonly record struct ItemInstanceId(ulong Value) : IComparable<ItemInstanceId>
{
    /// <summary>The absent instance — what <see cref="ItemStack.Empty"/> and a plainly stackable item carry.</summary>
    public static ItemInstanceId None => default;

    public bool IsNone => Value == 0;

    /// <summary>
    /// Orders ids numerically, so None (zero) sorts before every assigned id.
    /// </summary>
    public int CompareTo(ItemInstanceId other) => Value.CompareTo(other.Value);

    /// <summary>
    /// Prints "item 42" for an assigned id and "no instance" for None.
    /// </summary>
    public override string ToString() => IsNone ? "no instance" : $"item {Value}";
}

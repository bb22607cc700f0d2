/*
 * Names an item definition by a string compared ordinally, so the ordering does not depend on
 * culture.
 */
namespace ObroLor.Core.Items;

/// <summary>
/// The identity of an item definition.
/// </summary>
public readonly record struct ItemDefinitionId(string Value) : System.IComparable<ItemDefinitionId>
{
    public static ItemDefinitionId None => default;

    /// <summary>
    /// The default value holds null, so None counts as none along with an empty string.
    /// </summary>
    public bool IsNone => string.IsNullOrEmpty(Value);

    public int CompareTo(ItemDefinitionId other) => string.CompareOrdinal(Value, other.Value);

    public override string ToString() => IsNone ? "none" : Value;
}

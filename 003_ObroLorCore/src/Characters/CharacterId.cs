/*
 * Id structs that compare by value. CharacterId sorts by its number; CharacterDefinitionId sorts
 * by ordinal string order and offers two static type keys.
 */
namespace ObroLor.Core.Characters;

public readonly record struct CharacterId(ulong Value) : IComparable<CharacterId>
{
    public int CompareTo(CharacterId other) => Value.CompareTo(other.Value);
    public override string ToString() => $"character {Value}";
}

public readonly record struct CharacterDefinitionId(string Value) : IComparable<CharacterDefinitionId>
{
    public static CharacterDefinitionId Survivor { get; } = new("survivor");

    public static CharacterDefinitionId Wolf { get; } = new("wolf");

    public int CompareTo(CharacterDefinitionId other) => string.CompareOrdinal(Value, other.Value);
    /// <summary>
    /// A default instance holds a null Value, so it prints as none.
    /// </summary>
    public override string ToString() => Value ?? "none";
}

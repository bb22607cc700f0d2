namespace ObroLor.Core.Knowledge;

/// <summary>
/// Identity of a single piece of knowledge: a stable definition string authored by content
/// (<c>arcane.spellcraft/concentration-roll-formula</c>, <c>spell.knowledge/ley-furrows-magnitude</c>).
/// The engine treats the string as opaque so the knowledge taxonomy can grow without engine changes.
/// </summary>
public readonly record struct KnowledgeId(string Value) : IComparable<KnowledgeId>
{
    /// <summary>True for the default constant <c>new KnowledgeId()</c> with no decl set.</summary>
    public bool IsNone => string.IsNullOrEmpty(Value);

    /// <summary>Ordinal comparison for deterministic sorted iteration in the persisted shape.</summary>
    public int CompareTo(KnowledgeId other) => string.CompareOrdinal(Value, other.Value);

    /// <summary>Prints the decl string, or <c>none</c> when unset.</summary>
    public override string ToString() => IsNone ? "none" : Value;
}

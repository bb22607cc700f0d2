namespace ObroLor.Core.Knowledge;

/// <summary>
/// One surfaced piece of knowledge held by a character: which decl, in what state, and how much practice
/// has been poured into it. <see cref="Practice"/> is a free integer the engine does not interpret.
/// </summary>
public readonly record struct KnowledgeEntry(
    KnowledgeId Id,
    KnowledgeState State,
    int Practice)
{
    /// <summary>An entry that has never been asked about: <see cref="KnowledgeState.Unknown"/>, zero practice.</summary>
    public static KnowledgeEntry UnknownOf(KnowledgeId id) =>
        new(id, KnowledgeState.Unknown, 0);

    /// <summary>True once the state has ascended past Unknown.</summary>
    public bool IsKnown => State > KnowledgeState.Unknown;
}

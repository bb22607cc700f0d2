using System.Collections.Immutable;

using ObroLor.Core.Characters;
using ObroLor.Core.Knowledge;

namespace ObroLor.Core.Networking;

/// <summary>
/// A character's full knowledge list. Carries the whole list (not a diff): a
/// diff protocol would be where a missed delivery becomes a desync. Any
/// connection could be a character's own; the client ignores a list addressed to
/// someone else.
/// </summary>
public sealed record KnowledgeUpdated(
    CharacterId Character,
    ImmutableArray<KnowledgeEntry> Entries) : ServerMessage;

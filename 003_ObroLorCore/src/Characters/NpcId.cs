/*
 * Identifies a generated NPC by site kind, role text and index, and orders NPCs by those three in
 * turn, so a sorted collection keeps each NPC next to others with the same site and role.
 */
using ObroLor.Core.Generation.Planning;

namespace ObroLor.Core.Characters;

/// <summary>Names an NPC by where it was generated and what role it fills there. Deliberately
/// not a <see cref="CharacterId"/>, which names a spawned character's body.</summary>
public readonly record struct NpcId(SiteKind Site, string Role, int Index) : IComparable<NpcId>
{
    public int CompareTo(NpcId other)
    {
        var kind = Site.CompareTo(other.Site);
        if (kind != 0) return kind;
        // Ordinal, so the order does not depend on the current culture.
        var role = string.CompareOrdinal(Role, other.Role);
        return role != 0 ? role : Index.CompareTo(other.Index);
    }

    public override string ToString() => $"{Site}/{Role} {Index}";
}

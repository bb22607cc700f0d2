/*
 * Defines the intents a client sends, each a ClientMessage record, together with ContainerRef, the
 * key that every open, take and close intent carries so that all three name the same container. A
 * chest's ContainerRef is built by packing its StructureId into a single ulong Id.
 */
using System.Collections.Immutable;
using ObroLor.Core.Characters;
using ObroLor.Core.Generation.Settlements;

namespace ObroLor.Core.Networking;

// The vocabulary of what a player can ask of the authoritative simulation. An intent never
// states an outcome: it says what was attempted, and the simulation alone decides.
public abstract record ClientMessage;

public sealed record CombineIntent(ImmutableArray<int> Slots)
    : ClientMessage;

public sealed record CloseTradeIntent(CharacterId Trader)
    : ClientMessage;

public sealed record ChargeAttackIntent(bool Held)
    : ClientMessage;

/// <summary>
/// Something a player can open, named by its kind and an id within that kind.
/// </summary>
public readonly record struct ContainerRef(ContainerKind Kind, ulong Id) : System.IComparable<ContainerRef>
{
    // Kind before Id.
    public int CompareTo(ContainerRef other)
    {
        int kind = Kind.CompareTo(other.Kind);
        // Id only breaks ties within one Kind, so Chest 5 sorts before Chest 9, and the Kind order
        // decides between different kinds whatever their ids.
        return kind != 0 ? kind : Id.CompareTo(other.Id);
    }

    /// <summary>
    /// A chest, addressed by the structure it is.
    /// </summary>
    public static ContainerRef Chest(StructureId chest)
        => new(ContainerKind.Chest, Pack(chest));

    /// <summary>
    /// Site fills the high 32 bits and Index the low 32, each narrowed through uint so neither
    /// spills into the other's half; Site 3 with Index 7 gives 12884901895.
    /// </summary>
    public static ulong Pack(StructureId id)
        => ((ulong)(uint)id.Site << 32) | ((uint)id.Index);

    public override string ToString() => $"{Kind} {Id}";
}

public sealed record OpenContainerIntent(ContainerRef Container)
    : ClientMessage;

public sealed record TakeFromContainerIntent(ContainerRef Container, int Line)
    : ClientMessage
{
    /// <summary>
    /// The sentinel requesting the whole line.
    /// </summary>
    public const int All = -1;
}

public sealed record CloseContainerIntent(ContainerRef Container)
    : ClientMessage;

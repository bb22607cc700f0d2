/*
 * Defines the server's replies as ServerMessage records, namely crafting outcomes, newly appeared
 * corpses and container contents, where ContainerContents defaults Refusal to None so a successful
 * reply can leave it out.
 */
using System.Collections.Immutable;
using ObroLor.Core.Combat;
using ObroLor.Core.Crafting;
using ObroLor.Core.Items;

namespace ObroLor.Core.Networking;

// The authoritative state handed down, and the confirmation or refusal of what the client
// asked for.
public sealed record CraftResult(
    CraftRefusal Refusal,
    string       Technique,
    ItemStack    Made,
    bool         Discovered)
    : ServerMessage;

public sealed record CorpseAppeared(CorpseState Corpse)
    : ServerMessage;

/// <summary>
/// What is in a container, whether it is open, and why an opening was refused if it was.
/// </summary>
public sealed record ContainerContents(
    ContainerRef         Container,
    ImmutableArray<ItemStack> Items,
    bool                 IsOpen,
    ContainerRefusal     Refusal = ContainerRefusal.None)
    : ServerMessage;

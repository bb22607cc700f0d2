using System.Collections.Immutable;
using ObroLor.Core.Items;

namespace ObroLor.Core.Networking;

/// <summary>
/// Client → server: drop the currently held item to the ground of the
/// survivor's region (DESIGN.md §16.2 action vocabulary).
/// </summary>
public sealed record DropHeldItemIntent : ClientMessage;

/// <summary>
/// Server → client (DESIGN.md §16.3): full upserts for the named ground
/// stacks.
/// </summary>
public sealed record GroundItemsChanged(ImmutableArray<GroundItem> Items) : ServerMessage;

/// <summary>
/// Server → client (DESIGN.md §16.3): removals for the named ground stacks.
/// </summary>
public sealed record GroundItemsRemoved(ImmutableArray<GroundItemId> Items) : ServerMessage;

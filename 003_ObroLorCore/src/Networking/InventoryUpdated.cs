using System.Collections.Immutable;

using ObroLor.Core.Characters;
using ObroLor.Core.Items;

namespace ObroLor.Core.Networking;

/// <summary>
/// A character's inventory changed: the full slot list plus the hotbar layout,
/// the selection and the carry weights. Full-slot rather than a diff — a carried
/// pack is a handful of stacks, and a diff protocol is where desync bugs come
/// from. <paramref name="HotbarSlots"/>/<paramref name="SelectedSlot"/> mirror the
/// inventory's selection integers.
/// </summary>
public sealed record InventoryUpdated(
    CharacterId Character,
    ImmutableArray<ItemStack> Slots,
    int HotbarSlots,
    int SelectedSlot,
    double Weight,
    double CarryThreshold,
    double CarryLimit,
    int OffHandSlot = -1) : ServerMessage;

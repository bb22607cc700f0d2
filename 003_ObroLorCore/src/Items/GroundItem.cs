namespace ObroLor.Core.Items;

using ObroLor.Core.World;

/// <summary>
/// A stack lying on the ground.
/// </summary>
public readonly record struct GroundItem(
    GroundItemId Id,
    ItemStack Item,
    WorldPosition Position);

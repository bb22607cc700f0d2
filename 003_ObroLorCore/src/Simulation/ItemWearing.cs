/*
 * Applies one wear step to a character's item. ItemWearRules computes the outcome, and only a
 * changed outcome is stored and flagged as an inventory change. A break is also messaged to the
 * character's owning player.
 */
using ObroLor.Core.Characters;
using ObroLor.Core.Items;
using ObroLor.Core.Items.Definitions;
using ObroLor.Core.Networking;

namespace ObroLor.Core.Simulation;

/// <summary>
/// Wears owned gear, storing the changed inventory and telling the owner when an item breaks.
/// </summary>
internal static class ItemWearing
{
    /// <summary>Wears one owned item, storing and reporting the change.</summary>
    public static void Apply(WorldState world, CharacterId character, ItemInstanceId instance, WearKind kind)
    {
        // A none instance or a character without an inventory is ignored silently.
        if (instance.IsNone || !world.Inventories.TryGet(character, out var inventory))
        {
            return;
        }

        var outcome = ItemWearRules.Wear(inventory, instance, kind, world.Definitions.Items);
        if (!outcome.Changed)
        {
            return;
        }

        world.Inventories.Set(character, outcome.Inventory);
        world.Events.InventoriesChanged.Add(character);
        // The break message needs a known character with a non-none owner. An unowned character
        // still gets the stored inventory and change event, but no message.
        if (outcome.Broke && world.Characters.TryGet(character, out var owned))
        {
            if (!owned.Owner.IsNone)
            {
                world.Events.PlayerMessages.Add((owned.Owner, new ItemBroke(character, outcome.Item)));
            }
        }
    }
}

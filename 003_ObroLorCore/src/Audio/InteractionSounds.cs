/*
 * Holds the seven sound ids played for interactions and builds them from one data object; All
 * hands every id to a loader for checking against the sound bank.
 */
using ObroLor.Core.Data;

namespace ObroLor.Core.Audio;

/// <summary>The sounds played for interactions: picking up, dropping, opening a chest, searching, crafting, trading
/// and bandaging.</summary>
public sealed record InteractionSounds(
    string Pickup,
    string Drop,
    string OpenChest,
    string Search,
    string Craft,
    string Trade,
    string Bandage
)
{
    /// <summary>Every sound named.</summary>
    public IEnumerable<string> All =>
        [Pickup, Drop, OpenChest, Search, Craft, Trade, Bandage];

    /// <summary>
    /// Each key feeds the constructor parameter at the same position, so a new sound needs both a
    /// parameter and a key here in matching order.
    /// </summary>
    public static InteractionSounds Read(DataObject data)
    {
        ArgumentNullException.ThrowIfNull(data);

        return new InteractionSounds(
            data.GetString("pickup"),
            data.GetString("drop"),
            data.GetString("open_chest"),
            data.GetString("search"),
            data.GetString("craft"),
            data.GetString("trade"),
            data.GetString("bandage")
        );
    }
}

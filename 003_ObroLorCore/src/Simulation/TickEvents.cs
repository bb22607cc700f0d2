/*
 * Collects everything a tick produced in lists, sorted sets and one sorted dictionary, which the
 * simulation fills while the tick runs and reads afterwards to tell players. The lists keep the
 * order things happened and keep repeats, while the sets and the dictionary are keyed by
 * CharacterId. Every property is get-only, so the same collection objects live for the whole
 * object's life and are emptied in place: by Clear, and the noises by CreatureSystem.
 */
using ObroLor.Core.Actions;
using ObroLor.Core.Characters;
using ObroLor.Core.Combat;
using ObroLor.Core.Exploration;
using ObroLor.Core.Generation.Forage;
using ObroLor.Core.Items;
using ObroLor.Core.Networking;
using ObroLor.Core.Players;
using ObroLor.Core.Trees;

namespace ObroLor.Core.Simulation;

/// <summary>
/// What has just happened, gathered as the tick ran and then reported to everyone
/// who can see it.
///
/// It is kept for exactly one tick and then cleared.
/// </summary>
internal sealed class TickEvents
{
    public List<ActionHit> Hits { get; } = new();
    public List<TreeChange> TreeChanges { get; } = new();
    public List<GroundItem> GroundItemsChanged { get; } = new();
    public List<GroundItem> GroundItemsRemoved { get; } = new();
    /// <summary>
    /// These sets hold each character once however often it is marked during the tick, and give
    /// them back in CharacterId order, not in the order they were added.
    /// </summary>
    public SortedSet<CharacterId> InventoriesChanged { get; } = new();
    public SortedSet<CharacterId> BodiesChanged { get; } = new();
    public SortedSet<CharacterId> KnowledgeChanged { get; } = new();
    public SortedSet<CharacterId> MapsToSend { get; } = new();
    /// <summary>
    /// Entries are meant to be made through RevealedFor, which creates a character's list on first
    /// use.
    /// </summary>
    public SortedDictionary<CharacterId, List<RegionCells>> MapReveals { get; } = new();
    public List<GeneratedPickupId> PickupsTaken { get; } = new();

    /// <summary>
    /// Messages addressed to a single player. These go out after the tick with the
    /// events, in the order they happened.
    /// </summary>
    public List<(PlayerId, ServerMessage)> PlayerMessages { get; } = new();

    public List<Blow> Blows { get; } = new();
    public List<Noise> Noises { get; } = new();
    public List<CharacterId> CharactersAppeared { get; } = new();
    public List<CharacterId> CharactersRemoved { get; } = new();

    /// <summary>The bodies that appeared this tick.</summary>
    public List<CorpseState> CorpsesAppeared { get; } = new();
    public List<CharacterId> CorpsesRemoved { get; } = new();

    /// <summary>
    /// Empties every collection but <see cref="Noises"/> in place, so references taken earlier stay
    /// valid but see nothing; CreatureSystem clears the noises once the wolves have heard them.
    /// It has to run between ticks, or the next report would repeat this tick's events.
    /// </summary>
    public void Clear()
    {
        Hits.Clear();
        TreeChanges.Clear();
        GroundItemsChanged.Clear();
        GroundItemsRemoved.Clear();
        InventoriesChanged.Clear();
        KnowledgeChanged.Clear();
        MapsToSend.Clear();
        MapReveals.Clear();
        BodiesChanged.Clear();
        PickupsTaken.Clear();
        PlayerMessages.Clear();
        Blows.Clear();
        // Noises are made by traversal, after the creatures have listened: CreatureSystem
        // clears them once the wolves have heard them, on the next tick.
        CharactersAppeared.Clear();
        CharactersRemoved.Clear();
        CorpsesAppeared.Clear();
        CorpsesRemoved.Clear();
    }

    /// <summary>
    /// Gives back the character's list, storing a new empty one on the first call so callers can
    /// append to it. A call made only to read still leaves an empty entry in MapReveals.
    /// </summary>
    public List<RegionCells> RevealedFor(CharacterId character)
    {
        if (!MapReveals.TryGetValue(character, out var cells))
        {
            cells = new List<RegionCells>();
            MapReveals[character] = cells;
        }
        return cells;
    }
}

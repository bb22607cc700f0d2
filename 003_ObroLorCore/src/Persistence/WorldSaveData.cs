/*
 * Holds the simulated world in save-form shapes that a codec fills when writing and reads back
 * when restoring. SavedInventory copies an inventory's slots and queue values, and
 * SavedAwayCharacter bundles an away character with its saved inventory, body and knowledge.
 * WorldSaveData gathers the seed, clock, id counters and one list per kind of state. Per-character
 * parts such as inventories, bodies, knowledge and explored maps sit in separate lists keyed by
 * CharacterId rather than inside each character. That lets each kind be written and read as its
 * own list.
 */
using System.Collections.Immutable;
using ObroLor.Core.Characters;
using ObroLor.Core.Combat;
using ObroLor.Core.Creatures;
using ObroLor.Core.Exploration;
using ObroLor.Core.Generation.Forage;
using ObroLor.Core.Items;
using ObroLor.Core.Knowledge;
using ObroLor.Core.Loot;
using ObroLor.Core.Npcs;
using ObroLor.Core.Players;
using ObroLor.Core.Simulation;
using ObroLor.Core.Trade;
using ObroLor.Core.Trees;

namespace ObroLor.Core.Persistence;

/// <summary>
/// One inventory in save form: the slots plus the queue state.
///
/// <para>
/// Why this exists alongside <c>InventorySnapshot</c> (which carries the same four fields + slot
/// count): mirrors <c>SavedAwayCharacter</c> — that snapshot encodes for the wire (it has
/// <c>GetSize</c>), so reusing it for the privileged save would smuggle a packet-codec concern
/// into the persistence schema. A save shape belongs to the save format; keep it independent.
/// </para>
/// </summary>
internal sealed record SavedInventory(
    ImmutableArray<ItemStack> Slots,
    int HotbarSlots,
    int SelectedSlot,
    int OffHandSlot)
{
    /// <summary>
    /// Reads the four values at the moment of the call, and nothing links the record back to the
    /// inventory afterwards. A save taken before the inventory changes keeps the old slots and
    /// selection, so take it again after any change that should be saved.
    /// </summary>
    public static SavedInventory Of(Inventory inventory) =>
        new(inventory.Slots, inventory.HotbarSlots, inventory.SelectedSlot, inventory.OffHandSlot);
}

/// <summary>
/// An away character in save form — everything the live <c>AwayCharacter</c> row holds.
/// Why this exists instead of reusing <c>AwayCharacter</c> itself: see <see cref="SavedInventory"/>.
/// </summary>
internal sealed record SavedAwayCharacter(
    PlayerId Player,
    CharacterState Character,
    SavedInventory Inventory,
    BodyState Body,
    ImmutableArray<KnowledgeEntry> Knowledge);

/// <summary>
/// The whole SIMULATED world (players, characters, inventories, bodies, away rows, knowledge,
/// ground items) in save form — see <c>WorldSaveCodec</c> for what rides elsewhere and why.
/// Every field default-constructs: the codec guarantees presence by writing each one (<c>""</c>
/// when empty) and reads strictly (<see cref="WorldSaveException"/> when one is missing), so a
/// <see langword="default"/> value exists only before decoding or inside a save that failed.
/// </summary>
internal sealed class WorldSaveData
{
    /// <summary>
    /// These scalars start at zero until the codec reads them. Because a read fails on any missing
    /// field, a zero that survives a successful read is a stored zero and not an absent one.
    /// </summary>
    public ulong Seed { get; set; }
    public int GenerationVersion { get; set; }
    public WorldClock Clock { get; set; }
    /// <summary>
    /// The id counters are stored outright rather than recomputed from the lists below. A restored
    /// world therefore continues from exactly these values, whatever ids happen to remain in use.
    /// </summary>
    public ulong NextCharacterId { get; set; }
    public ulong NextGroundItemId { get; set; }
    public ulong NextItemInstanceId { get; set; }
    public uint NextPlayerId { get; set; }
    /// <summary>
    /// Every collection is get-only with an initialiser, so a WorldSaveData never holds a null
    /// list. The codec fills them with Add and never replaces them; code that builds a save must
    /// append rather than assign.
    /// </summary>
    public List<RosterEntry> Roster { get; } = [];
    public List<CharacterState> Characters { get; } = [];
    /// <summary>
    /// Inventories, bodies and knowledge are tuples keyed by CharacterId instead of being nested in
    /// CharacterState. On rebuild each row has to find its character by id, and a row whose id
    /// matches no character is the kind of anomaly that goes to Warnings.
    /// </summary>
    public List<(CharacterId Id, SavedInventory Inventory)> Inventories { get; } = [];
    public List<(CharacterId Id, BodyState Body)> Bodies { get; } = [];
    public List<(CharacterId Id, ImmutableArray<KnowledgeEntry> Entries)> Knowledge { get; } = [];
    /// <summary>
    /// Unlike the characters above, each away row carries its own inventory, body and knowledge
    /// inside one SavedAwayCharacter. Its inventory uses the same SavedInventory shape as the
    /// id-keyed list.
    /// </summary>
    public List<SavedAwayCharacter> AwayCharacters { get; } = [];
    public List<GroundItem> GroundItems { get; } = [];

    /// <summary>
    /// Serialised tree damage, sorted by map position (<c>TreeTable.Changes</c> order), so the
    /// save bytes don't depend on the order trees happen to be felled in.
    /// </summary>
    public List<TreeChange> TreeChanges { get; } = [];

    /// <summary>
    /// The pickup identities the world has actually opened (<c>ForageLedger.Taken</c>) — NOT
    /// the whole instance universe, which is mostly permanent by construction.
    /// </summary>
    public List<GeneratedPickupId> TakenPickups { get; } = [];

    /// <summary>
    /// Serialised NPCs: wandering settlers now, pinned post holders later (Pillar 12 for why
    /// not spawns). The codec writes this as its own <c>"npcs"</c> record even while it's empty,
    /// so a save always carries the key. A save <c>Write</c>n before NPCs were saved has no such record —
    /// the end-of-record invariant is gone deliberately (see <c>WorldSaveCodec.Read</c>), so such
    /// a save reads cleanly as a world with no NPCs and every settlement simply refills.
    /// </summary>
    public List<NpcState> Npcs { get; } = [];

    /// <summary>
    /// Serialised trader stocks, sorted by pin (<c>TraderTable.All</c> order) so the save
    /// bytes don't depend on the order tables are filled in. The codec writes this as its own
    /// <c>"traders"</c> record even while it's empty (same pattern as npcs/ownerships). A save
    /// <c>Write</c>n before trader stocks were saved has no such record — the end-of-record invariant is gone
    /// deliberately (see <c>WorldSaveCodec.Read</c>), so it reads cleanly as a world with no trader
    /// stocks and every trader simply mints fresh on its next visit.
    /// </summary>
    public List<TraderState> Traders { get; } = [];

    /// <summary>
    /// Serialised wolves, sorted by character id the way <c>WolfTable.All</c> lists
    /// them, so the save bytes don't depend on spawn order. As with
    /// <see cref="Npcs"/>, the codec always writes a <c>"wolves"</c> record at least as long as
    /// the value; a save written before wolves were saved has no such record and reads as no wolves — the
    /// per-point layers just respawn.
    /// </summary>
    public List<WolfState> Wolves { get; } = [];

    /// <summary>
    /// Queued wolf bites, recipients only (the wolf half isn't restorable — see
    /// <c>WorldSaveCodec.Write</c>), in queue order. As with the other lists, the codec
    /// always writes a <c>"bites"</c> record at least as long as this, and a save written
    /// before bites were saved reads as none queued (the hit simply landed in no discarded frame).
    /// </summary>
    public List<CharacterId> PendingBites { get; } = [];

    /// <summary>
    /// No ordering is stated for corpses or death records, unlike the sorted lists around them.
    /// Their order is simply the order in which entries were appended.
    /// </summary>
    public List<CorpseState> Corpses { get; } = [];
    public List<DeathRecord> DeathRecords { get; } = [];

    /// <summary>
    /// The open fixed stores now: a container with nothing taken out has NO row — the
    /// item universe is fully derivable (<c>ContainerContents.At</c>) — so only taken positions
    /// serialise. Each entry is (store key, removed indices ascending), sorted by key so the
    /// bytes don't depend on visit order. An empty list (or a save without the record, like any
    /// pre-"loot" save) reads as "nothing out yet"; a stale save's rows are exactly as harmless
    /// as its graves — their keys simply aren't queried.
    /// </summary>
    public List<(LootKey Key, ImmutableArray<int> Removed)> LootStates { get; } = [];

    /// <summary>
    /// Explored map cells per character, sorted by character id the way
    /// <c>ExploredMapTable.All</c> yields them, so the save bytes don't depend on who looked
    /// first. Only NON-EMPTY cell sets serialise: an absent row is "nothing known yet", so a
    /// save simply has no entry for a character who never opened a map. New kind only:
    /// the codec writes a <c>"maps"</c> record whenever this is non-empty and a save without
    /// one reads as no explored maps — nobody had looked.
    /// </summary>
    public List<(CharacterId Id, ImmutableArray<RegionCells> Regions)> ExploredMaps { get; } = [];

    /// <summary>
    /// Non-fatal input anomalies noticed while REBUILDING (never faked over): e.g. an inventory
    /// entry whose character id no longer exists. The caller surfaces these and counts them in
    /// <c>HabitatSnapshot.SkippedSaveRows</c> instead of pretending nothing happened.
    /// </summary>
    public List<string> Warnings { get; } = [];
}

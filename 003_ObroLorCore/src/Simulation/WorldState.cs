/*
 * Holds the whole live world: the generated world and its regions, the definitions, and one table
 * per kind of state, such as characters, bodies, inventories, trees, NPCs and trade. The systems
 * read and change these tables directly, one after another each tick. Player and creature commands
 * wait in two lists until the action system handles them. Each system adds what it did to Events,
 * such as hits, tree changes and changed bodies, and later systems in the same tick read from
 * there. The constructor wires the streamed terrain to the tree-change table, so chopped and
 * felled trees show up in the terrain the systems move through.
 */
using ObroLor.Core.Characters;
using ObroLor.Core.Combat;
using ObroLor.Core.Creatures;
using ObroLor.Core.Exploration;
using ObroLor.Core.Foraging;
using ObroLor.Core.Networking;
using ObroLor.Core.Generation;
using ObroLor.Core.Generation.Regions;
using ObroLor.Core.Generation.Settlements;
using ObroLor.Core.Items;
using ObroLor.Core.Knowledge;
using ObroLor.Core.Loot;
using ObroLor.Core.Npcs;
using ObroLor.Core.Players;
using ObroLor.Core.Simulation.Definitions;
using ObroLor.Core.Simulation.Movement;
using ObroLor.Core.Streaming;
using ObroLor.Core.Trade;
using ObroLor.Core.Trees;

namespace ObroLor.Core.Simulation;

/// <summary>
/// The authoritative world: sparse entity tables, the simulation tick, and a single-writer
/// command queue. Systems mutate it directly; callers drive it via <see cref="World"/>.
/// </summary>
internal sealed class WorldState
{
    public WorldState(
        WorldGenerator generated,
        RegionStore regions,
        SimulationDefinitions definitions)
    {
        ArgumentNullException.ThrowIfNull(generated);
        ArgumentNullException.ThrowIfNull(regions);
        ArgumentNullException.ThrowIfNull(definitions);

        Generated = generated;
        Regions = regions;
        Definitions = definitions;
        // Property initializers run before the constructor body, so TreeChanges already exists
        // here. The terrain shares that same table, so any change written to it later is seen by
        // the terrain.
        Terrain = StreamedTerrain.Of(regions, generated, TreeChanges);
        Traversables = TraversalCatalog.Of(generated);
        // The clock starts at the start hour from the definitions, not at midnight.
        Clock = WorldClock.StartingAt(definitions.Clock.StartHour);
        // Planned NPCs are keyed by id, so a repeated id overwrites the earlier plan and the last
        // one wins.
        foreach (var planned in generated.Village.Npcs)
        {
            NpcPlans[planned.Id] = planned;
        }
    }

    public WorldGenerator Generated { get; }
    public RegionStore Regions { get; }
    public SimulationDefinitions Definitions { get; }
    public StreamedTerrain Terrain { get; }

    /// <summary>
    /// Savable traversables keyed by region, each with its authored state, sorted by id.
    /// </summary>
    public TraversalCatalog Traversables { get; }

    /// <summary>Long-lived dormant characters, shedding off-camera presentation.</summary>
    public DormantCharacterTable DormantCharacters { get; } = new();

    /// <summary>Regions that stay resident regardless of streaming window.</summary>
    public StreamingState Streaming { get; } = new();
    public PlayerRegistry Players { get; } = new();

    /// <summary>Offline players whose home region is live: the character stands while they're away.</summary>
    public AwayCharacterTable AwayCharacters { get; } = new();
    /// <summary>
    /// This property is settable because the clock system replaces the whole clock value every
    /// tick.
    /// </summary>
    public WorldClock Clock { get; set; }

    public CharacterTable Characters { get; } = new();
    public InventoryTable Inventories { get; } = new();
    public BodyTable Bodies { get; } = new();
    public CreatureTable Creatures { get; } = new();
    public CorpseTable Corpses { get; } = new();

    /// <summary>The death log, in the order deaths happened.</summary>
    public List<DeathRecord> DeathRecords { get; } = new();
    public GroundItemTable GroundItems { get; } = new();

    /// <summary>Stamping instance ids onto freshly created items.</summary>
    public ItemInstanceAllocator ItemInstances { get; } = new();
    public TreeChangeTable TreeChanges { get; } = new();
    public TakenPickupTable TakenPickups { get; } = new();
    public KnowledgeTable Knowledge { get; } = new();
    public ExploredMapTable ExploredMaps { get; } = new();

    /// <summary>The settlement roster as spawned: plans applied on top of generation.</summary>
    public NpcTable Npcs { get; } = new();
    /// <summary>Settlement roster plans by NPC: the dormant-shed respawn data.</summary>
    public SortedDictionary<NpcId, PlannedNpc> NpcPlans { get; } = new();
    public TraderTable Traders { get; } = new();
    /// <summary>Open trade panels: player to the trader they're dealing with.</summary>
    public SortedDictionary<PlayerId, CharacterId> TradeSessions { get; } = new();
    public LootStateTable LootStates { get; } = new();

    /// <summary>At most one open container per player.</summary>
    public SortedDictionary<PlayerId, ContainerRef> OpenContainers { get; } = new();

    /// <summary>Commands accepted from clients, drained in order at the top of the next tick.</summary>
    public List<PlayerCommand> Commands { get; } = new();

    /// <summary>Creature-brain commands, drained alongside player commands each tick.</summary>
    public List<(CharacterId Character, ClientMessage Message)> CreatureCommands { get; } = new();

    /// <summary>
    /// Per-tick results shared between systems: the action system adds hits, and the body and
    /// chopping systems read them and add their own changes.
    /// </summary>
    public TickEvents Events { get; } = new();

    /// <summary>World seed: the root of all procedural content.</summary>
    public ulong Seed => Generated.Context.Seed;

    /// <summary>The character currently controlled by the player, if the player is in a world.</summary>
    public bool TryGetControlledCharacter(PlayerId player, out CharacterState character)
    {
        // This assignment gives the out value a default, so it is set even when the checks below
        // fail.
        character = default;
        // Each check runs only if the one before it passed: the player must be registered, must
        // hold a character id, and that character must exist. The owner check then refuses a
        // character that now belongs to another player, even if the registry still points at it.
        return Players.TryGet(player, out var state)
            && state.Character is { } id
            && Characters.TryGet(id, out character)
            && character.Owner == player;
    }
}

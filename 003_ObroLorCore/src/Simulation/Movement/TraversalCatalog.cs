/*
 * Records how each built obstacle and boulder may be got over, and answers that per obstacle. Two
 * lookups are kept: building pieces by their component id, and every other obstacle by its
 * structure id and part number; Classify picks the lookup by whether the obstacle carries a piece.
 * Both lookups are filled once by a factory and never change afterwards, and any obstacle missing
 * from them is treated as Traversable.Blocking.
 */
using ObroLor.Core.Generation;
using ObroLor.Core.Generation.Definitions;
using ObroLor.Core.Generation.Outcrops;
using ObroLor.Core.Generation.Settlements;

namespace ObroLor.Core.Simulation.Movement;

/// <summary>
/// How each authored obstacle may be got over. Joined to the terrain's obstacle set on read, keyed
/// by the identity the obstacle already carries, so neither the generator nor the terrain grows a
/// movement vocabulary.
/// </summary>
public readonly record struct Traversable(TraversalClass Class, double Height, StructureMaterial Material)
{
    /// <summary>
    /// Fallback for any obstacle without an entry: block, zero height, stone.
    /// </summary>
    public static Traversable Blocking => new(TraversalClass.Block, 0.0, StructureMaterial.Stone);
}

/// <summary>Piece and part to traversal, built once from a slice's generated layouts.</summary>
public sealed class TraversalCatalog
{
    /// <summary>
    /// Entries for obstacles that carry a Piece, keyed by that piece.
    /// </summary>
    private readonly Dictionary<ComponentId, Traversable> _pieces;
    /// <summary>
    /// Entries for obstacles without a Piece, keyed by owning structure and part number; objects
    /// and boulders land here.
    /// </summary>
    private readonly Dictionary<(StructureId Structure, int Part), Traversable> _parts;

    private TraversalCatalog(Dictionary<ComponentId, Traversable> pieces, Dictionary<(StructureId, int), Traversable> parts)
    {
        _pieces = pieces;
        _parts = parts;
    }

    public static TraversalCatalog Empty { get; } = new(new(), new());

    /// <summary>Build from explicit pairs of obstacle and traversal.</summary>
    public static TraversalCatalog Of(IEnumerable<(StructureObstacle Obstacle, Traversable Traversal)> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var pieces = new Dictionary<ComponentId, Traversable>();
        var parts = new Dictionary<(StructureId, int), Traversable>();
        foreach (var (obstacle, traversal) in entries)
        {
            if (obstacle.Piece is { } piece)
            {
                // A later entry with the same key overwrites the earlier one.
                pieces[piece] = traversal;
            }
            else
            {
                parts[(obstacle.Structure, obstacle.Part)] = traversal;
            }
        }
        return new TraversalCatalog(pieces, parts);
    }

    /// <summary>Build from a world: its buildings, its ruin, their objects, and its boulders.</summary>
    public static TraversalCatalog Of(WorldGenerator world)
    {
        ArgumentNullException.ThrowIfNull(world);
        var structures = world.Context.Definitions.Structures;
        var pieces = new Dictionary<ComponentId, Traversable>();
        var parts = new Dictionary<(StructureId Structure, int Part), Traversable>();

        foreach (var building in world.Village.Buildings)
        {
            AddPieces(pieces, building.Pieces, structures);
        }
        AddPieces(pieces, world.Ruin.Pieces, structures);

        foreach (var placed in world.Village.Objects)
        {
            AddObject(parts, placed, structures);
        }
        AddObject(parts, world.Ruin.Chest, structures);

        // Boulders are written last, so on a key shared with an object the boulder entry wins;
        // each takes its height from the boulder, its class from the outcrop definitions, and is
        // always stone.
        var boulderTraversal = world.Context.Definitions.Outcrops.BoulderTraversal;
        foreach (var outcrop in world.Outcrops)
        {
            foreach (var boulder in outcrop.Boulders)
            {
                parts[(outcrop.Id, boulder.Part)] = new Traversable(boulderTraversal, boulder.Height, StructureMaterial.Stone);
            }
        }

        return new TraversalCatalog(pieces, parts);
    }

    /// <summary>How the player may get over one piece of authored obstacle.</summary>
    public Traversable Classify(in StructureObstacle obstacle)
    {
        if (obstacle.Piece is { } piece)
        {
            return _pieces.TryGetValue(piece, out var traversal) ? traversal : Traversable.Blocking;
        }
        return _parts.TryGetValue((obstacle.Structure, obstacle.Part), out var part) ? part : Traversable.Blocking;
    }

    /// <summary>How many authored entries carry some traversal to reason with rather than block on.</summary>
    public int PassableCount
    {
        get
        {
            // Counted on every read by walking both lookups, so the cost grows with the number of
            // entries.
            var count = 0;
            foreach (var traversal in _pieces.Values)
            {
                count += traversal.Class != TraversalClass.Block ? 1 : 0;
            }
            foreach (var traversal in _parts.Values)
            {
                count += traversal.Class != TraversalClass.Block ? 1 : 0;
            }
            return count;
        }
    }

    private static void AddPieces(Dictionary<ComponentId, Traversable> pieces, IReadOnlyList<BuildingPiece> source,
        StructureDefinitions structures)
    {
        foreach (var piece in source)
        {
            var definition = structures.FindComponent(piece.Component);
            // Pieces with no definition or outside the wall slot get no entry, so Classify blocks
            // them.
            if (definition is null || definition.Slot != ComponentSlot.Wall)
            {
                continue;
            }
            pieces[piece.Id] = new Traversable(definition.Traversal, definition.Height, definition.Material);
        }
    }

    private static void AddObject(Dictionary<(StructureId, int), Traversable> parts, PlacedObject placed,
        StructureDefinitions structures)
    {
        var definition = structures.FindObject(placed.Object);
        if (definition is null)
        {
            // An object whose definition is not found gets no entry and so blocks.
            return;
        }
        parts[(placed.Id, placed.Part)] = new Traversable(definition.Traversal, definition.Height, definition.Material);
    }
}

/*
 * Builds a small walled ruin as a deterministic function of the context's seed and the ruin and
 * structure definitions. Generate places it around the planned ruin site. It first draws the
 * entrance side and the gap in it, then the floors, then one wall roll per edge cell. It turns
 * blocking walls into box obstacles and places the chest by way of PlaceChest. All the results go
 * into a RuinLayout record, whose helpers later derive world edges, approach points and per-cell
 * wall queries from the same origin and cell counts.
 */
using ObroLor.Core.Determinism;
using ObroLor.Core.Generation.Definitions;
using ObroLor.Core.Generation.Planning;
using ObroLor.Core.Generation.Settlements;
using ObroLor.Core.World;

namespace ObroLor.Core.Generation.Ruins;

/// <summary>
/// Lays a little walled ruin, a roofless shell of random walls around a loot chest.
/// </summary>
/// <remarks>
/// The ruin is a grid of cells on the construction grid, centred on the planned site, in the same
/// vocabulary of pieces as a village building.  Each cell rolls for its floor, and each cell along the
/// outer edge rolls once for its wall: below the missing chance it leaves a gap, below the missing and
/// broken chances together it stands as a broken wall, and otherwise it stands whole.  One cell on the
/// entrance side is always left open as the way in.
///
/// The chest stands at the middle of the side across from the entrance, set in from that wall by the
/// wall's thickness, a gap, and half its own depth, and faces toward the entrance.  Blocking walls and
/// the chest's footprint are registered as obstacles.  The whole ruin sits at the site's pad height.
/// </remarks>
public static class RuinGenerator
{
    public const int WallsIndex = 0;
    public const int ChestIndex = 1;

    // What a draw is for, so the walls and the floor never read the same dice.
    private const long DrawEntrance = 0;
    private const long DrawFloor = 1;
    /// <summary>
    /// Each side adds its own CellSide value to this kind, so the four sides read separate dice
    /// even at the same index along them.
    /// </summary>
    private const long DrawWall = 2;

    /// <summary>Generates a ruin's walls, floors, and chest, deterministic in the seed and the rules.</summary>
    /// <param name="context">The current generation context.</param>
    /// <param name="plan">The plan, for where the ruin is.</param>
    /// <returns>The ruin's layout.</returns>
    public static RuinLayout Generate(GenerationContext context, WorldPlan plan)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(plan);

        RuinDefinition rules = context.Definitions.Ruin;
        StructureDefinitions parts = context.Definitions.Structures;
        PlannedSite site = plan.GetSite(SiteKind.Ruin);
        // A site without a pad height puts the ruin at height zero.
        double baseHeight = site.PadHeight ?? 0.0;
        double cell = ConstructionGrid.CellSize;
        var id = new StructureId(SiteKind.Ruin, WallsIndex);

        // The grid cell of the ruin's low corner, with the footprint centred on the site.
        long originX = ConstructionGrid.CellOf(site.Centre.X - (rules.CellsX * cell * 0.5) + (cell * 0.5));
        // Subtracting half the footprint from the centre gives the low edge, and adding half a
        // cell moves the sample onto the middle of the lowest cell, so CellOf resolves to that
        // cell rather than to a boundary; the same is done on X.
        long originZ = ConstructionGrid.CellOf(site.Centre.Z - (rules.CellsZ * cell * 0.5) + (cell * 0.5));

        ulong seed = context.Seed;

        // The side with the way in, and the cell along it that way is in, which nothing here closes.
        var entrance = (CellSide)SeededHash.ToRange(Hash(seed, DrawEntrance, 0, 0), 0, 4);
        // The MinZ and MaxZ sides run along X, so their length is CellsX; the MinX and MaxX sides
        // run along Z and use CellsZ, matching LengthOf on the layout.
        int sideLength = entrance is CellSide.MinZ or CellSide.MaxZ ? rules.CellsX : rules.CellsZ;
        // The lower bound of 1 keeps the mouth off cell 0 of its side.
        int mouthAt = SeededHash.ToRange(Hash(seed, DrawEntrance, 1, 0), 1, sideLength - 1);

        var pieces = new List<BuildingPiece>();

        // The floors, rolled cell by cell: a gap in the floor reads as one fallen in.
        for (int cz = 0; cz < rules.CellsZ; cz++)
        {
            for (int cx = 0; cx < rules.CellsX; cx++)
            {
                // A floor is laid only when the draw is below FloorChance, so a FloorChance of 0.8
                // leaves about one cell in five without a floor.
                if (Draw(seed, DrawFloor, cx, cz) >= rules.FloorChance) { continue; }

                pieces.Add(new BuildingPiece(
                    new ComponentId(id, cx, cz, ComponentSlot.Floor, CellSide.MinX, Level: 0), rules.Floor));
            }
        }

        // The walls, one roll each except where the entrance wants its opening: the same roll decides
        // whether the wall is missing, broken, or whole.
        foreach (CellSide side in new[] { CellSide.MinZ, CellSide.MaxX, CellSide.MaxZ, CellSide.MinX })
        {
            bool alongX = side is CellSide.MinZ or CellSide.MaxZ;
            int length = alongX ? rules.CellsX : rules.CellsZ;
            for (int along = 0; along < length; along++)
            {
                // Only the mouth skips the roll entirely, so it can never receive a wall, broken
                // or whole.
                if (side == entrance && along == mouthAt) { continue; }

                double roll = Draw(seed, DrawWall + (int)side, along, 0);
                // The single roll is checked against stacked thresholds. With MissingWallChance
                // 0.2 and BrokenWallChance 0.3, a roll of 0.1 leaves a gap, 0.35 gives a broken
                // wall, and 0.6 gives a whole one.
                if (roll < rules.MissingWallChance) { continue; }

                int cellX = alongX ? along : (side == CellSide.MinX ? 0 : rules.CellsX - 1);
                // Walls sit on the edge cells, so a corner cell such as (0, 0) can carry two
                // walls: one for MinZ and one for MinX.
                int cellZ = alongX ? (side == CellSide.MinZ ? 0 : rules.CellsZ - 1) : along;
                string part = roll < rules.MissingWallChance + rules.BrokenWallChance
                    ? rules.BrokenWall : rules.Wall;

                pieces.Add(new BuildingPiece(
                    new ComponentId(id, cellX, cellZ, ComponentSlot.Wall, side, Level: 0), part));
            }
        }

        // Every standing wall whose component blocks movement becomes a box along its cell's edge.
        double minX = ConstructionGrid.MinOf(originX);
        double minZ = ConstructionGrid.MinOf(originZ);
        // The far edges are the low edge of the first cell past the footprint, so they line up
        // exactly with the cell grid.
        double maxX = ConstructionGrid.MinOf(originX + rules.CellsX);
        double maxZ = ConstructionGrid.MinOf(originZ + rules.CellsZ);
        var obstacles = new List<StructureObstacle>();
        foreach (BuildingPiece piece in pieces)
        {
            ComponentDefinition component = parts.GetComponent(piece.Component);
            // Floors never block, and a wall is skipped when its own component does not block, so
            // a broken wall piece may or may not become an obstacle depending on its definition.
            if (piece.Id.Slot != ComponentSlot.Wall || !component.BlocksMovement) { continue; }

            // The box is centred half the piece's own thickness inside the outer edge and at the
            // middle of its cell. It is half a cell long, lies along the edge's direction, and is
            // half a thickness deep.
            double half = component.Thickness * 0.5;
            double cellMinX = minX + (piece.Id.CellX * cell);
            double cellMinZ = minZ + (piece.Id.CellZ * cell);
            StructureShape shape = piece.Id.Side switch
            {
                CellSide.MinX => StructureShape.Box(minX + half, cellMinZ + (cell * 0.5), 0, 1, cell * 0.5, half),
                CellSide.MaxX => StructureShape.Box(maxX - half, cellMinZ + (cell * 0.5), 0, 1, cell * 0.5, half),
                CellSide.MinZ => StructureShape.Box(cellMinX + (cell * 0.5), minZ + half, 1, 0, cell * 0.5, half),
                _ => StructureShape.Box(cellMinX + (cell * 0.5), maxZ - half, 1, 0, cell * 0.5, half),
            };

            obstacles.Add(new StructureObstacle(shape, id, piece.Id, 0));
        }

        // The chest, set against the wall across from the entrance and facing the mouth, with each part
        // of its footprint placed at its position and facing as an obstacle.
        PlacedObject chest = PlaceChest(rules, parts, entrance, minX, minZ, maxX, maxZ, baseHeight);
        // This matches the id PlaceChest gives the chest itself, keeping the chest's obstacles
        // tied to it rather than to the walls.
        var chestId = new StructureId(SiteKind.Ruin, ChestIndex);
        foreach (FootprintDefinition footprint in parts.GetObject(rules.Chest).Footprint)
        {
            obstacles.Add(new StructureObstacle(
                footprint.Place(chest.Position.X, chest.Position.Z, chest.FacingX, chest.FacingZ, 0), chestId, null, chest.Part));
        }

        return new RuinLayout(id, originX, originZ, rules.CellsX, rules.CellsZ, baseHeight, entrance,
            pieces, chest, obstacles);
    }

    // The chest set in from the wall across from the entrance, centred along it, facing the entrance.
    private static PlacedObject PlaceChest(RuinDefinition rules, StructureDefinitions parts, CellSide entrance,
        double minX, double minZ, double maxX, double maxZ, double baseHeight)
    {
        // The side across from the mouth, and the outward way through the mouth the chest faces.
        CellSide opposite = RuinLayout.Opposite(entrance);
        (double facingX, double facingZ) = BuildingLayout.Outward(entrance);

        // The chest's depth is a box footprint's depth or a round footprint's diameter, and half of it,
        // with the wall's thickness and the gap, is the inset from the back wall.
        FootprintDefinition core = parts.GetObject(rules.Chest).Footprint[0];
        // A box footprint contributes its depth and a round one its diameter. Only the first
        // footprint entry is used for the inset.
        double depth = core.Kind == FootprintKind.Box ? core.Depth : core.Radius * 2.0;
        // The inset uses the whole-wall thickness whatever stands at the back. For example,
        // thickness 0.3, gap 0.2 and depth 1.0 give 0.3 + 0.2 + 0.5 = 1.0 from the back edge.
        double inset = parts.GetComponent(rules.Wall).Thickness + rules.ChestWallGap + (depth * 0.5);

        // The step along the back wall to the middle cell's centre.
        double cell = ConstructionGrid.CellSize;
        // Integer division picks the middle cell, or the lower of two middles. With 5 cells, (5 −
        // 1) / 2 = 2, plus 0.5 gives 2.5 cells, which is the exact centre. With 4 cells it gives
        // 1.5 cells, half a cell short of the true centre at 2.
        double centre = ((((opposite is CellSide.MinX or CellSide.MaxX)
            ? rules.CellsZ : rules.CellsX) - 1) / 2 + 0.5) * cell;

        PlanPoint point = opposite switch
        {
            CellSide.MinX => new PlanPoint(minX + inset, minZ + centre),
            CellSide.MaxX => new PlanPoint(maxX - inset, minZ + centre),
            CellSide.MinZ => new PlanPoint(minX + centre, minZ + inset),
            _ => new PlanPoint(minX + centre, maxZ - inset),
        };

        // The facing is the outward direction of the entrance side, which points the chest across
        // the ruin toward the mouth.
        return new PlacedObject(new StructureId(SiteKind.Ruin, ChestIndex), 0, rules.Chest, point,
            facingX, facingZ, 0, baseHeight);
    }

    // ---- Dice ------------------------------------------------------------------------------------------
    // Every ruin draw hashes with the same salt of its own.
    private static ulong Hash(ulong seed, long kind, long a, long b)
        => SeededHash.Hash(seed, kind, a, b, HashChannels.RuinLayout);

    /// <summary>
    /// Draw turns the salted hash into a unit double, which the floor and wall code compares
    /// against chance values with a strict less-than.
    /// </summary>
    private static double Draw(ulong seed, long kind, long a, long b)
        => SeededHash.ToUnitDouble(Hash(seed, kind, a, b));
}

/// <summary>
/// A laid-out ruin: its footprint, entrance, walls and floors, chest, and obstacles.
/// </summary>
public sealed record RuinLayout(
    StructureId Id,
    long OriginCellX,
    long OriginCellZ,
    int CellsX,
    int CellsZ,
    double BaseHeight,
    CellSide Entrance,
    IReadOnlyList<BuildingPiece> Pieces,
    PlacedObject Chest,
    IReadOnlyList<StructureObstacle> Obstacles)
{
    /// <summary>How far in front of the chest's face its approach point lies.</summary>
    private const double ChestApproach = 0.75;

    /// <summary>The low X edge of the ruin's footprint, in world coordinates.</summary>
    public double MinX => ConstructionGrid.MinOf(OriginCellX);

    /// <summary>The low Z edge of the ruin's footprint, in world coordinates.</summary>
    public double MinZ => ConstructionGrid.MinOf(OriginCellZ);

    /// <summary>The high X edge of the ruin's footprint, in world coordinates.</summary>
    public double MaxX => ConstructionGrid.MinOf(OriginCellX + CellsX);

    /// <summary>The high Z edge of the ruin's footprint, in world coordinates.</summary>
    public double MaxZ => ConstructionGrid.MinOf(OriginCellZ + CellsZ);

    /// <summary>The point in front of the chest's face, from which it is approached.</summary>
    public PlanPoint ChestFront => new(
        Chest.Position.X + (Chest.FacingX * ChestApproach),
        Chest.Position.Z + (Chest.FacingZ * ChestApproach));

    /// <summary>The mid-point of the ruin's entrance side.</summary>
    public PlanPoint EntranceCentre
    {
        // The point is the footprint's middle pushed half the span along the entrance's outward
        // direction. With an outward of (1, 0) it lands at (MaxX, the Z middle), the centre of the
        // MaxX edge, whatever cell the mouth actually occupies.
        get
        {
            (double outwardX, double outwardZ) = BuildingLayout.Outward(Entrance);
            double midX = (MinX + MaxX) * 0.5;
            double midZ = (MinZ + MaxZ) * 0.5;
            return new PlanPoint(
                midX + (outwardX * (MaxX - MinX) * 0.5),
                midZ + (outwardZ * (MaxZ - MinZ) * 0.5));
        }
    }

    /// <summary>Whether the ruin has its wall on <paramref name="side"/> of <paramref name="cellX"/>, <paramref name="cellZ"/>.</summary>
    public bool HasWall(int cellX, int cellZ, CellSide side)
    {
        // This is a linear scan over every piece, so each query costs the full piece count. Cell
        // coordinates are local to the ruin, counted from the origin cell.
        foreach (BuildingPiece piece in Pieces)
        {
            if (piece.Id.Slot != ComponentSlot.Wall) { continue; }
            if (piece.Id.CellX != cellX || piece.Id.CellZ != cellZ) { continue; }
            // Broken walls count as walls here. Missing walls and the mouth have no piece, so they
            // fall through.
            if (piece.Id.Side != side) { continue; }

            return true;
        }

        // This is also the result for cells outside the footprint and for sides that are not on
        // the outer edge.
        return false;
    }

    /// <inheritdoc/>
    public override string ToString()
        => $"ruin {Id} ({CellsX} x {CellsZ} cells, entrance {Entrance}, {Pieces.Count} pieces)";

    // ---- Sides -----------------------------------------------------------------------------------------

    /// <summary>How many cells a side of the ruin has along it.</summary>
    public int LengthOf(CellSide side) => side is CellSide.MinX or CellSide.MaxX ? CellsZ : CellsX;

    /// <summary>The cell of <paramref name="side"/>, <paramref name="along"/> along it.</summary>
    public (int CellX, int CellZ) CellOnSide(CellSide side, int along) => side switch
    {
        CellSide.MinX => (0, along),
        CellSide.MaxX => (CellsX - 1, along),
        CellSide.MinZ => (along, 0),
        _ => (along, CellsZ - 1),
    };

    // The side across the footprint from a side.
    internal static CellSide Opposite(CellSide side) => side switch
    {
        CellSide.MinX => CellSide.MaxX,
        CellSide.MaxX => CellSide.MinX,
        CellSide.MinZ => CellSide.MaxZ,
        CellSide.MaxZ => CellSide.MinZ,
        _ => throw new ArgumentOutOfRangeException(nameof(side), side, null),
    };
}

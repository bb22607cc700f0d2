/*
 * Folds generated structures into one 64-bit value by chaining each field through SeededHash, so
 * two runs, or a saved world and its replay, compare by a single number. Each static overload
 * starts a fresh digest and walks one kind of data (plan, region, river tile, pool patch, forage,
 * settlement, ruin, den, pond, outcrops) field by field, usually writing a list's count ahead of
 * its items. All primitive Add overloads end in the long one: ints widen, floats and doubles go in
 * by bit pattern, and strings go in by length and then characters. Of(GeneratedRegion) reuses
 * Of(RegionData) and the shared forage helper.
 */
namespace ObroLor.Core.Generation;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Numerics;
using ObroLor.Core.Determinism;
using ObroLor.Core.Generation.Biomes;
using ObroLor.Core.Generation.Forage;
using ObroLor.Core.Generation.Dens;
using ObroLor.Core.Generation.Planning;
using ObroLor.Core.Generation.Ponds;
using ObroLor.Core.Generation.Regions;
using ObroLor.Core.Generation.Ruins;
using ObroLor.Core.Generation.Outcrops;
using ObroLor.Core.Generation.Settlements;
using ObroLor.Core.Generation.Water;
using ObroLor.Core.World;

/// A hash over generated structures, in a fixed field order and no iteration order,
/// so comparing two of them compares the worlds and nothing incidental.
/// SeededHash, not string.GetHashCode, which is randomized for the process.
public sealed class GenerationDigest
{
    /// <summary>
    /// Passed unchanged to every SeededHash.Hash call, so a digest depends only on its starting
    /// seed and the sequence of values added.
    /// </summary>
    private const ulong Channel = 0x0D16_E570UL;

    /// <summary>
    /// Running state that each Add replaces; Value read at any point covers every value added so
    /// far.
    /// </summary>
    private ulong _state;

    /// <summary>
    /// Every static overload uses the default, so their results only compare with digests started
    /// the same way.
    /// </summary>
    public GenerationDigest(ulong seed = 0)
    {
        _state = seed;
    }

    public ulong Value => _state;

    /// A plan, in both planning layers' fields in a fixed order; the tests compare
    /// this across world sizes for the same seed.
    public static ulong Of(WorldPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var digest = new GenerationDigest();
        digest.Add(plan.SizeInMetres).Add(plan.Stream).Add(plan.Road);
        // The count precedes the fords so list boundaries stay fixed. Without it, values could
        // shift from the end of the fords into the start of the sites and still produce the same
        // sequence.
        digest.Add(plan.Fords.Count);
        foreach (var ford in plan.Fords)
        {
            digest.Add(ford.Position.X).Add(ford.Position.Z).Add(ford.BedHeight);
        }

        digest.Add(plan.Sites.Count);
        foreach (var site in plan.Sites)
        {
            digest.Add((int)site.Kind).Add(site.Centre.X).Add(site.Centre.Z).Add(site.Radius).Add(site.BlendWidth);
            // The flag separates a missing pad height from a pad height of exactly 0, which would
            // otherwise both add 0.
            digest.Add(site.PadHeight.HasValue ? 1 : 0).Add(site.PadHeight ?? 0);
        }

        digest.Add(plan.Spawn.X).Add(plan.Spawn.Z);
        return digest.Value;
    }

    public static ulong Of(RegionData region)
    {
        ArgumentNullException.ThrowIfNull(region);

        var digest = new GenerationDigest();
        // The coordinate goes in first, so two regions with identical contents still digest
        // differently.
        digest.Add(region.Coord.X).Add(region.Coord.Z);

        foreach (float height in region.Heights)
        {
            digest.Add(height);
        }

        foreach (var surface in region.Surfaces)
        {
            digest.Add((int)surface);
        }

        // Each tree adds its full id (region, slot), species and every placement and shape field,
        // thirteen values in all.
        digest.Add(region.Trees.Count);
        foreach (var tree in region.Trees)
        {
            digest.Add(tree.Id.Region.X).Add(tree.Id.Region.Z).Add(tree.Id.Slot).Add(tree.Species.Value);
            digest.Add(tree.LocalX).Add(tree.LocalZ).Add(tree.BaseHeight).Add(tree.Height);
            digest.Add(tree.TrunkRadius).Add(tree.CanopyRadius).Add(tree.CanopyBase).Add(tree.Rotation).Add(tree.Tint);
        }

        // The morsel's biome data: its lines at the four corners and its weights
        // over every column, so a saved world keeps its flora if a biome table
        // changes later.  Count actually used rather than the max of four.
        var biomes = region.Biomes;
        // Four corners add two lines each, then the count, then for each biome present its id and
        // a 9 by 9 weight grid, z outer and x inner. A region with 2 biomes adds 8 + 1 + 2 * (1 +
        // 81) = 173 values here.
        for (var c = 0; c < 4; c++)
        {
            digest.Add(biomes.TreeLineAtCorner(c)).Add(biomes.SnowLineAtCorner(c));
        }

        digest.Add(biomes.Count);
        for (var b = 0; b < biomes.Count; b++)
        {
            digest.Add(biomes.Biome(b));
            for (var cz = 0; cz < 9; cz++)
            {
                for (var cx = 0; cx < 9; cx++)
                {
                    digest.Add(biomes.WeightAt(cx, cz, b));
                }
            }
        }

        // Low plants add slot, kind, position, base height, size, rotation and tint, nine values
        // each after the count.
        digest.Add(region.LowPlants.Count);
        foreach (var plant in region.LowPlants)
        {
            digest.Add(plant.Slot).Add(plant.Plant).Add(plant.LocalX).Add(plant.LocalZ).Add(plant.BaseHeight);
            digest.Add(plant.Radius).Add(plant.Height).Add(plant.Rotation).Add(plant.Tint);
        }

        // Levels and rock bits go in one by one without a count; edges and reaches follow with
        // their counts first.
        var water = region.Water;
        foreach (var level in water.Levels)
        {
            digest.Add(level);
        }

        foreach (var bit in water.Rock)
        {
            digest.Add(bit);
        }

        digest.Add(water.Edges.Count);
        foreach (var segment in water.Edges)
        {
            digest.Add(segment.X0).Add(segment.Z0).Add(segment.X1).Add(segment.Z1).Add(segment.UphillX).Add(segment.UphillZ);
            // The segment class enum enters as its int value, after both heights.
            digest.Add(segment.Top).Add(segment.Bottom).Add((int)segment.Class);
        }

        digest.Add(water.Reaches.Count);
        foreach (var reach in water.Reaches)
        {
            digest.Add(reach.AX).Add(reach.AZ).Add(reach.BX).Add(reach.BZ).Add(reach.HalfWidth).Add(reach.Flow);
        }

        return digest.Value;
    }

    /// A tile's tracks and lakes, in the order the water step records them; the
    /// coarse-grid tests compare this across edits and across seeds.
    public static ulong Of(RiverTile tile)
    {
        ArgumentNullException.ThrowIfNull(tile);
        var digest = new GenerationDigest();
        // Tile indices and source count come before the course count, so the same courses in
        // another tile still digest differently.
        digest.Add(tile.TileI).Add(tile.TileJ).Add(tile.Sources).Add(tile.Courses.Count);
        foreach (var course in tile.Courses)
        {
            digest.Add(course.From.I).Add(course.From.J).Add(course.To.I).Add(course.To.J);
            digest.Add(course.Sources).Add(course.Flow).Add(course.ThroughLake ? 1 : 0);
            // Every point along a course adds six values, with the ford flag as 1 or 0.
            for (var i = 0; i < course.Count; i++)
            {
                digest.Add(course.X(i)).Add(course.Z(i)).Add(course.Surface(i)).Add(course.Depth(i));
                digest.Add(course.HalfWidth(i)).Add(course.IsFord(i) ? 1 : 0);
            }
        }

        digest.Add(tile.Lakes.Count);
        foreach (var lake in tile.Lakes)
        {
            digest.Add(lake.Pit.I).Add(lake.Pit.J).Add(lake.Level).Add(lake.HoldsWater ? 1 : 0).Add(lake.Members.Count);
            // A lake with no outlet adds long.MinValue for both coordinates, so each lake always
            // adds the same number of values whether or not it has an outlet.
            digest.Add(lake.Outlet?.I ?? long.MinValue).Add(lake.Outlet?.J ?? long.MinValue);
        }

        return digest.Value;
    }

    /// The fields a biome pass reads at points, wet ones and high ones, so a per-point
    /// answer the exactness tests compare between points singly and points together
    /// folds into one digest the determinism tests compare across edits and aliases.
    public static ulong WetAndHighOf(BiomeMap map, IReadOnlyList<(double WorldX, double WorldZ)> points)
    {
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(points);
        var digest = new GenerationDigest();
        foreach (var (wx, wz) in points)
        {
            // Only the wet field is sampled in its own space, offset by the field origin;
            // temperature and both lines take the world position as given. The point's own
            // coordinates go in first, so equal answers at different points still differ.
            var (wet, source) = map.Wet.SampleField(wx + map.Fields.OriginX, wz + map.Fields.OriginZ);
            digest.Add(wx).Add(wz).Add(wet).Add(source)
                .Add(map.SeaLevelTemperature(wx, wz)).Add(map.TreeLineAt(wx, wz)).Add(map.SnowLineAt(wx, wz));
        }

        return digest.Value;
    }

    /// Every candidate pool a patch of cells pools to, ordered by cell and then by
    /// member so live and stored agree.
    public static ulong Of(PoolField pools, long minCellX, long minCellZ, int cells)
    {
        ArgumentNullException.ThrowIfNull(pools);
        var digest = new GenerationDigest();
        // Visits cells by cells cells, rows from minCellZ and columns from minCellX (with cells 3,
        // nine cells). An empty cell adds nothing, and each pool's own cell coordinates go in, so
        // where a pool sits still counts.
        for (var cz = minCellZ; cz < minCellZ + cells; cz++)
        {
            for (var cx = minCellX; cx < minCellX + cells; cx++)
            {
                var pool = pools.InCell(cx, cz);
                if (pool is null)
                {
                    continue;
                }

                digest.Add(pool.CellX).Add(pool.CellZ).Add(pool.X).Add(pool.Z);
                digest.Add(pool.Radius).Add(pool.Level).Add(pool.Depth).Add(pool.DeepRadius).Add(pool.DeepDepth);
            }
        }

        return digest.Value;
    }

    /// Every morsel's forage in order: region, item, count, place.
    public static ulong ForageOf(GeneratedSlice slice)
    {
        ArgumentNullException.ThrowIfNull(slice);

        var digest = new GenerationDigest();
        // Follows slice.Regions, the slice's row-major order; each region's own coordinate is
        // always inside the slice, so GetForage cannot throw here.
        foreach (var region in slice.Regions)
        {
            digest.AddForage(region.Coord, slice.GetForage(region.Coord));
        }

        return digest.Value;
    }

    /// A whole region at its coordinates: its height, surfaces, canopy set, and the
    /// forage the slice realises there too, in that order.
    public static ulong Of(GeneratedRegion region)
    {
        ArgumentNullException.ThrowIfNull(region);
        var digest = new GenerationDigest();
        // The whole region-data digest enters as one value, reinterpreted from ulong as long,
        // before the forage. The forage helper then repeats the coordinate ahead of its pickups.
        digest.Add((long)Of(region.Data));
        digest.AddForage(region.Coord, region.Forage);
        return digest.Value;
    }

    private void AddForage(World.RegionCoord coord, IReadOnlyList<ForagePickup> pickups)
    {
        Add(coord.X).Add(coord.Z).Add(pickups.Count);
        foreach (var p in pickups)
        {
            // A null item value is added as an empty string, so Add(string) never receives null
            // here.
            Add((int)p.Id.Source).Add(p.Id.Slot).Add(p.Item.Value ?? string.Empty).Add(p.Count);
            Add(p.LocalX);
            Add(p.LocalZ);
            Add(p.BaseHeight);
            Add(p.Rotation);
        }
    }

    /// The village's placement, its layout, and its obstacles -- every field the
    /// generators produce -- so two generations (or a saved world against a replay)
    /// are compared over all of it, not just the obstacles the trees go around.
    public static ulong Of(SettlementLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        var digest = new GenerationDigest();
        // Site and enum fields enter as ints; placement and fence radius come before any list.
        digest.Add((int)layout.Site).Add(layout.Centre.X).Add(layout.Centre.Z).Add(layout.BaseHeight)
            .Add(layout.FenceRadius);

        digest.Add(layout.Buildings.Count);
        foreach (var building in layout.Buildings)
        {
            digest.Add(building.Id).Add((int)building.Role)
                .Add(building.OriginCellX).Add(building.OriginCellZ);
            digest.Add(building.CellsX).Add(building.CellsZ).Add((int)building.DoorSide).Add(building.DoorCell);
            digest.Add(building.BaseHeight).Add(building.Variation).Add(building.Palette)
                .Add(building.Storeys).Add(building.Pieces.Count);
            // Each building's piece count precedes its pieces, so pieces cannot shift between
            // neighbouring buildings.
            foreach (var piece in building.Pieces)
            {
                digest.Add(piece.Id.Structure).Add(piece.Id.CellX).Add(piece.Id.CellZ)
                    .Add((int)piece.Id.Slot).Add((int)piece.Id.Side).Add(piece.Level).Add(piece.Component);
            }
        }

        digest.Add(layout.Objects.Count);
        foreach (var obj in layout.Objects)
        {
            digest.Add(obj.Id).Add(obj.Part).Add(obj.Object).Add(obj.Position.X).Add(obj.Position.Z);
            digest.Add(obj.FacingX).Add(obj.FacingZ).Add(obj.Length).Add(obj.BaseHeight);
        }

        // The box flag precedes the shape, and every obstacle adds both box and circle fields
        // whatever its kind.
        digest.Add(layout.Obstacles.Count);
        foreach (var obstacle in layout.Obstacles)
        {
            var s = obstacle.Shape;
            digest.Add(obstacle.Structure).Add(obstacle.Part).Add(s.IsBox ? 1 : 0).Add(s.X).Add(s.Z);
            digest.Add(s.AxisX).Add(s.AxisZ).Add(s.HalfLength).Add(s.HalfWidth).Add(s.Radius);
        }

        digest.Add(layout.Paths.Count);
        foreach (var path in layout.Paths)
        {
            // Each path adds its kind, its origin and its point count before the points.
            digest.Add((int)path.Kind).Add(path.From).Add(path.Points.Count);
            foreach (var point in path.Points)
            {
                digest.Add(point.X).Add(point.Z);
            }
        }

        // Stall and well are single values, so they go in without a count.
        var stall = layout.Stall;
        digest.Add(stall.Structure).Add(stall.Stand.X).Add(stall.Stand.Z).Add(stall.Approach.X).Add(stall.Approach.Z);
        digest.Add(stall.Front.X).Add(stall.Front.Z).Add(stall.FacingX).Add(stall.FacingZ).Add(layout.Well.X).Add(layout.Well.Z);

        digest.Add(layout.Npcs.Count);
        foreach (var npc in layout.Npcs)
        {
            digest.Add((int)npc.Id.Site).Add(npc.Id.Role).Add(npc.Id.Index).Add(npc.Home).Add(npc.Work);
            digest.Add(npc.HomeInterior.X).Add(npc.HomeInterior.Z).Add(npc.WorkStand.X).Add(npc.WorkStand.Z).Add(npc.Route.Count);
        }

        return digest.Value;
    }

    /// A ruin's placement, walls, entrance, and chest -- every field the
    /// generator produces, so the tests compare all of it across a save round-trip.
    public static ulong Of(RuinLayout ruin)
    {
        ArgumentNullException.ThrowIfNull(ruin);
        var digest = new GenerationDigest();
        // The entrance enum and the piece count follow placement and size, before the pieces.
        digest.Add(ruin.Id).Add(ruin.OriginCellX).Add(ruin.OriginCellZ).Add(ruin.CellsX).Add(ruin.CellsZ);
        digest.Add(ruin.BaseHeight).Add((int)ruin.Entrance).Add(ruin.Pieces.Count);
        foreach (var piece in ruin.Pieces)
        {
            digest.Add(piece.Id.CellX).Add(piece.Id.CellZ).Add((int)piece.Id.Slot).Add((int)piece.Id.Side)
                .Add(piece.Component);
        }

        // The chest is a single object, added field by field without a count.
        var chest = ruin.Chest;
        digest.Add(chest.Id).Add(chest.Object).Add(chest.Position.X).Add(chest.Position.Z)
            .Add(chest.FacingX).Add(chest.FacingZ).Add(chest.BaseHeight);

        digest.Add(ruin.Obstacles.Count);
        foreach (var obstacle in ruin.Obstacles)
        {
            var s = obstacle.Shape;
            digest.Add(obstacle.Structure).Add(s.IsBox ? 1 : 0).Add(s.X).Add(s.Z);
            digest.Add(s.AxisX).Add(s.AxisZ).Add(s.HalfLength).Add(s.HalfWidth).Add(s.Radius);
        }

        return digest.Value;
    }

    /// A den's placement, entrance, bones, mound, footprint, and obstacles
    /// -- every field the generator produces, so the tests compare all of it across a
    /// save round-trip.
    public static ulong Of(DenLayout den)
    {
        ArgumentNullException.ThrowIfNull(den);
        var digest = new GenerationDigest();
        digest.Add(den.Id).Add(den.Centre.X).Add(den.Centre.Z).Add(den.BaseHeight);
        digest.Add(den.EntranceX).Add(den.EntranceZ);
        digest.Add(den.ClearingRadius).Add(den.TreeFreeRadius);
        digest.Add(den.MoundRadius).Add(den.MoundHeight);
        // The flag enters as 1 or 0 so both states add one value.
        digest.Add(den.Relaxed ? 1 : 0);
        digest.Add(den.Bones.Count);
        foreach (var bone in den.Bones)
        {
            digest.Add(bone.X).Add(bone.Z).Add(bone.Rotation).Add(bone.Size);
        }

        digest.Add(den.Obstacles.Count);
        foreach (var obstacle in den.Obstacles)
        {
            var s = obstacle.Shape;
            digest.Add(obstacle.Structure).Add(s.IsBox ? 1 : 0).Add(s.X).Add(s.Z).Add(s.Radius);
        }

        return digest.Value;
    }

    /// A pond's placement, rim curve, shore radii, bank, and depthfield --
    /// every field the generator produces, so the tests compare all of it across a
    /// save round-trip.
    public static ulong Of(PondLayout pond)
    {
        ArgumentNullException.ThrowIfNull(pond);
        var digest = new GenerationDigest();
        // Placement, radii, bank, water level and depths go in before the obstacle count.
        digest.Add(pond.Id).Add(pond.Centre.X).Add(pond.Centre.Z).Add(pond.Radius);
        digest.Add(pond.MinShoreRadius).Add(pond.MaxShoreRadius);
        digest.Add(pond.DeepRadius);
        digest.Add(pond.BankWidth).Add(pond.WaterLevel);
        digest.Add(pond.MaxDepth).Add(pond.WadingDepth);
        digest.Add(pond.Obstacles.Count);
        foreach (var obstacle in pond.Obstacles)
        {
            digest.Add(obstacle.Structure).Add(obstacle.Shape.X).Add(obstacle.Shape.Z).Add(obstacle.Shape.Radius);
        }

        return digest.Value;
    }

    /// The outcroppings' layouts in their order, boulders and obstacles
    /// alike, so the tests compare all of it across a save round-trip.
    public static ulong Of(IReadOnlyList<OutcropLayout> outcrops)
    {
        ArgumentNullException.ThrowIfNull(outcrops);
        var digest = new GenerationDigest();
        // The outcrop count comes first, then each outcrop's id, centre, ground kind and boulder
        // count before its boulders.
        digest.Add(outcrops.Count);
        foreach (var outcrop in outcrops)
        {
            digest.Add(outcrop.Id).Add(outcrop.Centre.X).Add(outcrop.Centre.Z).Add((int)outcrop.Ground);
            digest.Add(outcrop.Boulders.Count);
            foreach (var boulder in outcrop.Boulders)
            {
                digest.Add(boulder.Part).Add(boulder.X).Add(boulder.Z).Add(boulder.Radius);
                digest.Add(boulder.Height).Add(boulder.BaseHeight).Add(boulder.Rotation).Add(boulder.Shape);
            }

            foreach (var obstacle in outcrop.Obstacles)
            {
                digest.Add(obstacle.Structure).Add(obstacle.Part);
                digest.Add(obstacle.Shape.X).Add(obstacle.Shape.Z).Add(obstacle.Shape.Radius);
            }
        }

        return digest.Value;
    }

    public GenerationDigest Add(long value)
    {
        // Each call hashes the old state with the value into the new state, so the final Value
        // depends on every value added and on their order. Every other overload ends here.
        _state = SeededHash.Hash(_state, value, 0, Channel);
        return this;
    }

    /// <summary>
    /// Widening keeps the value, so Add(5) and Add(5L) give the same state.
    /// </summary>
    public GenerationDigest Add(int value) => Add((long)value);

    /// <summary>
    /// Adds the length first, then each char as its UTF-16 code unit through the int overload. The
    /// length keeps "ab" then "c" apart from "a" then "bc" when strings are added back to back.
    /// </summary>
    public GenerationDigest Add(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        Add(value.Length);
        foreach (var ch in value)
        {
            Add(ch);
        }

        return this;
    }

    /// <summary>
    /// Adds the bit pattern rather than the value: 1.0 adds 0x3FF0000000000000, and -0.0 differs
    /// from 0.0.
    /// </summary>
    public GenerationDigest Add(double value) => Add(BitConverter.DoubleToInt64Bits(value));

    /// <summary>
    /// Adds the bit pattern through the int overload: 1.0f adds 0x3F800000, so a float and a double
    /// of equal value do not add the same number.
    /// </summary>
    public GenerationDigest Add(float value) => Add(BitConverter.SingleToInt32Bits(value));

    /// <summary>
    /// Adds site then index, so equal indices at different sites differ.
    /// </summary>
    private GenerationDigest Add(Settlements.StructureId id) => Add((int)id.Site).Add(id.Index);

    /// <summary>
    /// Adds the half width and point count, then x, z and height for each point.
    /// </summary>
    private GenerationDigest Add(Planning.PlannedPath path)
    {
        Add(path.HalfWidth).Add(path.Points.Count);
        foreach (var point in path.Points)
        {
            Add(point.X).Add(point.Z).Add(point.Height);
        }

        return this;
    }
}

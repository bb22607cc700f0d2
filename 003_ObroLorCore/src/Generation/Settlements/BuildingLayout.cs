/*
 * Turns a building's integer grid origin and cell counts into world bounds through
 * ConstructionGrid.MinOf, and derives its outline, centre point, door point and outward door
 * direction from those bounds. OutsideDoor builds on DoorCentre and Outward, so both must treat
 * sides the same way. ComponentId names one wall, floor or roof slot and prints it readably, and
 * PlacedObject only carries values.
 */
using System.Collections.Generic;
using ObroLor.Core.Generation.Planning;
using ObroLor.Core.World;

namespace ObroLor.Core.Generation.Settlements;

/// <summary>
/// A building's footprint on the construction grid.
/// </summary>
public sealed record BuildingLayout(
    StructureId Id,
    BuildingRole Role,
    long OriginCellX,
    long OriginCellZ,
    int CellsX,
    int CellsZ,
    CellSide DoorSide,
    int DoorCell,
    double BaseHeight,
    double Variation,
    int Palette,
    int Storeys,
    IReadOnlyList<BuildingPiece> Pieces)
{
    /// <summary>
    /// The west face.
    /// </summary>
    public double MinX => ConstructionGrid.MinOf(OriginCellX);

    /// <summary>
    /// The north face.
    /// </summary>
    public double MinZ => ConstructionGrid.MinOf(OriginCellZ);

    /// <summary>
    /// The east face.
    /// </summary>
    public double MaxX => ConstructionGrid.MinOf(OriginCellX + CellsX);

    /// <summary>
    /// The south face.
    /// </summary>
    public double MaxZ => ConstructionGrid.MinOf(OriginCellZ + CellsZ);

    /// <summary>
    /// The footprint.
    /// </summary>
    public StructureShape Outline => StructureShape.Rectangle(this.MinX, this.MinZ, this.MaxX, this.MaxZ);

    /// <summary>
    /// A point clear of every wall.
    /// </summary>
    public PlanPoint Interior => new((MinX + MaxX) * 0.5, (MinZ + MaxZ) * 0.5);

    /// <summary>
    /// The middle of the doorway.
    /// </summary>
    public PlanPoint DoorCentre
    {
        get
        {
            // The distance along the door's wall from its MinX or MinZ corner. DoorCell 0 gives
            // 0.75 and DoorCell 2 gives 3.75.
            var along = (DoorCell + 0.5) * ConstructionGrid.CellSize;
            // Walls on the MinX and MaxX sides run along Z, so the offset is added to MinZ there;
            // the MinZ and MaxZ walls run along X. Any side not named falls to the MaxZ wall, as
            // it does in Outward.
            return DoorSide switch
            {
                CellSide.MinX => new PlanPoint(MinX, MinZ + along),
                CellSide.MaxX => new PlanPoint(MaxX, MinZ + along),
                CellSide.MinZ => new PlanPoint(MinX + along, MinZ),
                _ => new PlanPoint(MinX + along, MaxZ),
            };
        }
    }

    /// <summary>
    /// The direction the door faces.
    /// </summary>
    public (double X, double Z) DoorOutward => Outward(DoorSide);

    /// <summary>
    /// A point out through the door.
    /// </summary>
    public PlanPoint OutsideDoor(double distance)
    {
        var centre = DoorCentre;
        // Outward returns unit vectors, so the step equals the distance: a MinX door at (10,
        // 13.75) with distance 2 gives (8, 13.75). Zero returns DoorCentre, and a negative
        // distance steps into the building.
        var (x, z) = DoorOutward;
        return new PlanPoint(centre.X + x * distance, centre.Z + z * distance);
    }

    /// <summary>
    /// The direction a side faces.
    /// </summary>
    public static (double X, double Z) Outward(CellSide side) => side switch
    {
        CellSide.MinX => (-1, 0),
        CellSide.MaxX => (1, 0),
        CellSide.MinZ => (0, -1),
        _ => (0, 1),
    };
}

/// <summary>
/// Identifies one component of a structure.
/// </summary>
/// <remarks>
/// Each identifies a slot of a structure component: the wall on
/// one side of a cell, a cell's floor, or its roof.
/// </remarks>
public readonly record struct ComponentId(
    StructureId Structure,
    int CellX,
    int CellZ,
    ComponentSlot Slot,
    CellSide Side,
    int Level = 0)
{
    /// <inheritdoc />
    public override string ToString() => Slot == ComponentSlot.Wall
        ? $"{Structure} {Slot} ({CellX}, {CellZ}) {Side}{LevelText}"
        : $"{Structure} {Slot} ({CellX}, {CellZ}){LevelText}";

    /// <summary>
    /// Level 0 adds nothing, so ground-level ids print without a suffix; level 2 appends " level
    /// 2".
    /// </summary>
    private string LevelText => Level == 0 ? string.Empty : $" level {Level}";
}

/// <summary>
/// A finished item placed in the world.
/// </summary>
public sealed record PlacedObject(
    StructureId Id,
    int Part,
    string Object,
    PlanPoint Position,
    double FacingX,
    double FacingZ,
    double Length,
    double BaseHeight);

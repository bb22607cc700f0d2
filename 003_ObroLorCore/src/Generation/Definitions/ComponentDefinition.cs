/*
 * Turns one component entry of a construction file into an immutable record. The slot is read
 * first because the later checks depend on it: openings and any traversal other than Block are
 * accepted only on walls, and pitch and overhang are read only for roofs. Fields missing from a
 * non-roof piece stay zero or fall back to their defaults. Every rejection is thrown through the
 * data object's Error and names the offending key.
 */
using ObroLor.Core.Data;
using ObroLor.Core.Generation.Settlements;

namespace ObroLor.Core.Generation.Definitions;

/// <summary>
/// One piece of a construction: its slot on the axis, the shape cut out of
/// it (walls only), what it is made of and its measurements.
/// </summary>
/// <param name="Id">Referenced by construction kits.</param>
/// <param name="Slot">Where the piece sits on the structure's axis.</param>
/// <param name="Opening">The hole cut out of a wall, if any.</param>
/// <param name="Material">The surface the piece is painted with.</param>
/// <param name="Height">Above the piece's own floor, in metres.</param>
/// <param name="Thickness">Across the axis, in metres.</param>
/// <param name="BlocksMovement">Whether movement stops at the piece.</param>
/// <param name="Pitch">Rise per metre of run, in a roof; zero otherwise.</param>
/// <param name="Overhang">How far a roof reaches out on each side, in metres; zero otherwise.</param>
/// <param name="Traversal">How far a wall can be mounted, if at all.</param>
public sealed record ComponentDefinition(
    string Id,
    ComponentSlot Slot,
    WallOpening Opening,
    StructureMaterial Material,
    double Height,
    double Thickness,
    bool BlocksMovement,
    double Pitch,
    double Overhang,
    TraversalClass Traversal = TraversalClass.Block)
{
    /// <summary>Reads one entry of a construction file's components.</summary>
    public static ComponentDefinition Read(DataObject data)
    {
        var id = data.GetString("id");
        var slot = data.GetEnum<ComponentSlot>("slot");

        // A missing key means a solid piece, so floors and roofs never need to state "opening" at
        // all.
        var opening = data.Has("opening") ? data.GetEnum<WallOpening>("opening") : WallOpening.None;
        // A roof or floor that names any opening other than None fails here, even when every other
        // field is valid.
        if (opening != WallOpening.None && slot != ComponentSlot.Wall)
        {
            throw data.Error("opening", "only walls can have an opening");
        }

        var material = data.GetEnum<StructureMaterial>("material");
        // Height and thickness have lower bounds of 0.01, so no piece can be zero-sized.
        var height = data.GetDouble("height", 0.01, 20);
        var thickness = data.GetDouble("thickness", 0.01, 2);
        var blocksMovement = data.GetBool("blocks_movement");

        // A pitch and an eaves length mean nothing on a floor or a wall, so
        // they are only read off a roof rather than quietly ignored elsewhere.
        var pitch = 0.0;
        var overhang = 0.0;
        if (slot == ComponentSlot.Roof)
        {
            // The lower bound of 0.1 means a roof can never be flat, while an overhang of 0 is
            // allowed.
            pitch = data.GetDouble("pitch", 0.1, 3);
            overhang = data.GetDouble("overhang", 0, 2);
        }

        // This follows the same pattern as the opening: an absent key gives Block, which is also
        // the record's default parameter.
        var traversal = data.Has("traversal") ? data.GetEnum<TraversalClass>("traversal") : TraversalClass.Block;
        if (traversal != TraversalClass.Block && slot != ComponentSlot.Wall)
        {
            throw data.Error("traversal", "only walls can be vaulted or climbed");
        }

        // The arguments are positional and several share a type, so their order must match the
        // record's parameter list exactly.
        return new ComponentDefinition(id, slot, opening, material, height, thickness, blocksMovement, pitch, overhang, traversal);
    }
}

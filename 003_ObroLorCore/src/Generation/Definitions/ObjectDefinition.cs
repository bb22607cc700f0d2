/*
 * Describes a placed object: its material, its height, whether it blocks movement, its footprint
 * and its traversal class. All of these are read from one data object.
 */
using System.Collections.Generic;
using ObroLor.Core.Data;
using ObroLor.Core.Generation.Settlements;

namespace ObroLor.Core.Generation.Definitions;

public sealed record ObjectDefinition(
    string Id, StructureMaterial Material, double Height,
    bool BlocksMovement, IReadOnlyList<FootprintDefinition> Footprint,
    TraversalClass Traversal = TraversalClass.Block)
{
    /// <summary>
    /// Height has a floor of 0.01, so it is never zero. Each footprint entry is parsed by
    /// FootprintDefinition.Read. Traversal is optional and falls back to Block, the same default
    /// the constructor uses.
    /// </summary>
    public static ObjectDefinition Read(DataObject data) => new(
        data.GetString("id"),
        data.GetEnum<StructureMaterial>("material"),
        data.GetDouble("height", 0.01, 20.0),
        data.GetBool("blocks_movement"),
        data.GetObjectArray("footprint", FootprintDefinition.Read, 1),
        data.Has("traversal") ? data.GetEnum<TraversalClass>("traversal") : TraversalClass.Block);
}

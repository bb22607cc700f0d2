/*
 * Lists the materials a village structure may be built from.
 */
namespace ObroLor.Core.Generation.Settlements;

/// <summary>What a structure is built of.</summary>
public enum StructureMaterial
{
    Timber,
    Plaster,
    Thatch,
    Stone,
    Planks,
    Cloth,
    Soil,
}

/*
 * Names the four shapes a low plant can take.
 */
namespace ObroLor.Core.Generation.Biomes;

/// <summary>The shape of a low plant.</summary>
public enum LowPlantForm
{
    Mound,
    Shrub,
    Scrub,
    Tuft,
}

/*
 * Names what a palette ramp is for: the world, accents, the interface, or a biome's own colours.
 */
namespace ObroLor.Core.Art;

/// <summary>Which of a theme's colours a drawing element uses; Biome marks a biome ramp, left out of palette-wide snapping.</summary>
public enum PaletteRole
{
    World,
    Accent,
    Interface,
    Biome,
}

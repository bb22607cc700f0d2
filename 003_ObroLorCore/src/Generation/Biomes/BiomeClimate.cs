/*
 * Groups biomes into broad climates, with Water as a class of its own.
 */
namespace ObroLor.Core.Generation.Biomes;

/// <summary>The broad climate a biome belongs to.</summary>
public enum BiomeClimate
{
    Cold,
    Temperate,
    WarmDry,
    Hot,
    Water,
}

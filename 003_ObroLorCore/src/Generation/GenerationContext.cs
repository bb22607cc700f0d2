/*
 * Defines the generation version and the context that binds it to a seed and a definition
 * snapshot; only the current version, 11, can build a context.
 */
using ObroLor.Core.Generation.Definitions;

namespace ObroLor.Core.Generation;

/// A world's generation version: the pack reference names it, a seed means nothing
/// without it, and the aponite units in save data key off it.
public readonly record struct GenerationVersion(int Value) : IComparable<GenerationVersion>
{
    public static GenerationVersion Current { get; } = new(11);

    /// <summary>
    /// Orders by the raw number, so v10 sorts before v11.
    /// </summary>
    public int CompareTo(GenerationVersion other) => Value.CompareTo(other.Value);

    public override string ToString() => $"v{Value}";
}

/// Everything one world generates from: its seed, its version, and the pinned
/// definition snapshot it resolved against.  There is no other input.
public sealed class GenerationContext
{
    public GenerationContext(ulong seed, GenerationDefinitions definitions)
        : this(seed, GenerationVersion.Current, definitions)
    {
    }

    public GenerationContext(ulong seed, GenerationVersion version, GenerationDefinitions definitions)
    {
        ArgumentNullException.ThrowIfNull(definitions);
        // Any other version, older or newer, throws NotSupportedException, so this build cannot
        // generate a world under a different version.
        if (version != GenerationVersion.Current)
        {
            throw new NotSupportedException($"Generation {version} is not supported; this build generates {GenerationVersion.Current} only.");
        }

        Seed = seed;
        Version = version;
        Definitions = definitions;
    }

    public ulong Seed { get; }
    public GenerationVersion Version { get; }
    public GenerationDefinitions Definitions { get; }
}

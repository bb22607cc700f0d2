/*
 * Turns content data into validated sound records. SoundDefinition.Read reads the sound's own
 * fields, then reads each entry of "layers" through SoundLayer.Read, which in turn reads its
 * filter through SoundFilter.Read and its wobbles through SoundModulation.Read. Every number is
 * read with a lower and upper bound. Optional keys fall back to neutral values. Fields that do not
 * apply to a layer's source get fixed placeholders. Cross-field rules are checked only once the
 * whole definition exists, so a layer's start can be compared with the sound's duration.
 */
using ObroLor.Core.Data;

namespace ObroLor.Core.Audio;

/// <summary>A low-frequency wobble applied to a layer.</summary>
public sealed record SoundModulation(
    /// <summary>The wave being followed.</summary>
    ModulationShape Shape,

    /// <summary>How fast the wobble runs, in wobbles per second.</summary>
    IntensityRange Rate,

    /// <summary>How far the wobble swings, as a fraction of the value it changes.</summary>
    double Depth)
{
    /// <summary>Reads one modulation.</summary>
    public static SoundModulation Read(DataObject data) =>
        new(data.GetEnum<ModulationShape>("shape"),
            IntensityRange.Read(data, "rate", 0.01, 400),
            data.GetDouble("depth", 0, 1));
}

/// <summary>
/// One layer of a sound: what it is played from, the tone it rests on, and the shape it takes in time.
/// Each layer starts when it says, with its own envelope and filter.
/// </summary>
public sealed record SoundLayer(
    /// <summary>What the layer is played from.</summary>
    SoundSource Source,

    /// <summary>The noise a noise layer is made of.</summary>
    NoiseColour Noise,

    /// <summary>The frequency it rests on, in hertz.</summary>
    IntensityRange Frequency,

    /// <summary>A frequency it slides towards over its decay; absent means it holds.</summary>
    IntensityRange? FrequencyEnd,

    /// <summary>The number of grains a second, for noise given as dust.</summary>
    IntensityRange Density,

    /// <summary>When the layer begins, in seconds from the start of the sound.</summary>
    double Start,

    /// <summary>The rise to full, in seconds.</summary>
    double Attack,

    /// <summary>How long it stays at full before decaying.</summary>
    double Hold,

    /// <summary>The fall to silence, in seconds.</summary>
    IntensityRange Decay,

    /// <summary>The bend of the decay; 1 when not given.</summary>
    double Curve,

    /// <summary>The loudness of the layer.</summary>
    IntensityRange Gain,

    /// <summary>The filter the layer passes through before it is mixed.</summary>
    SoundFilter? Filter,

    /// <summary>The wobbles applied to a value of the layer, each to its own.</summary>
    IReadOnlyList<SoundModulation> Modulations,

    /// <summary>How much each played sound differs from the last, as a fraction.</summary>
    double Jitter)
{
    /// <summary>The length of the layer at an intensity, in seconds.</summary>
    public double LengthAt(double intensity) => Attack + Hold + Decay.At(intensity);

    /// <summary>Reads one layer.</summary>
    public static SoundLayer Read(DataObject data)
    {
        // The source is read first because it decides which of the other keys are read at all;
        // keys that do not apply to the source are not read.
        var source = data.GetEnum<SoundSource>("source");
        // Only the four waveforms carry a pitch, so only they read "frequency" and
        // "frequency_end"; every other source gets a frequency fixed at 0 and no end frequency,
        // even if the data gives one.
        var noted = source is SoundSource.Sine or SoundSource.Triangle or SoundSource.Square or SoundSource.Saw;
        // Arguments follow the record's order. Missing optional keys become start 0, hold 0, curve
        // 1, jitter 0, no filter and an empty modulation list. For example, a Dust layer reads a
        // noise colour and a density of 0.1 to 20000 grains a second, and its frequency is fixed
        // at 0. A Sine layer keeps White as its noise colour and a density of 0.
        return new SoundLayer(
            source,
            source is SoundSource.Noise or SoundSource.Dust
                ? data.GetEnum<NoiseColour>("noise")
                : NoiseColour.White,
            noted ? IntensityRange.Read(data, "frequency", 10, 16000) : IntensityRange.Fixed(0),
            noted && data.Has("frequency_end") ? IntensityRange.Read(data, "frequency_end", 10, 16000) : null,
            source == SoundSource.Dust ? IntensityRange.Read(data, "density", 0.1, 20000) : IntensityRange.Fixed(0),
            data.Has("start") ? data.GetDouble("start", 0, 10) : 0,
            data.GetDouble("attack", 0, 10),
            data.Has("hold") ? data.GetDouble("hold", 0, 10) : 0,
            IntensityRange.Read(data, "decay", 0.001, 10),
            data.Has("curve") ? data.GetDouble("curve", 0.2, 8) : 1,
            IntensityRange.Read(data, "gain", 0, 4),
            data.Has("filter") ? data.GetObject("filter", SoundFilter.Read) : null,
            data.Has("modulations")
                ? data.GetObjectArray("modulations", SoundModulation.Read)
                : [],
            data.Has("jitter") ? data.GetDouble("jitter", 0, 0.5) : 0);
    }
}

/// <summary>
/// One sound the game can play: a small program for the engine to grow.
/// </summary>
public sealed record SoundDefinition(
    /// <summary>The identifier events name the sound by.</summary>
    string Id,

    /// <summary>The bus it plays on, and the volume control that bus answers to.</summary>
    AudioBus Bus,

    /// <summary>How long the sound is, in seconds.</summary>
    double Duration,

    /// <summary>How many differently-grown versions of the sound there are.</summary>
    int Variants,

    /// <summary>How loud the sound is, before the bus and the listener's volume are applied.</summary>
    double Gain,

    /// <summary>How far away it is still heard from, in world units.</summary>
    double Range,

    /// <summary>How much each played sound differs from the last, as a fraction.</summary>
    double PitchJitter,

    /// <summary>The layers, each its own source, envelope, filter and modulations.</summary>
    IReadOnlyList<SoundLayer> Layers)
{
    /// <summary>The most <see cref="Variants"/> a sound may have.</summary>
    public const int MaxVariants = 8;

    /// <summary>Reads a definition from the content file that describes it.</summary>
    public static SoundDefinition Read(DataObject data)
    {
        // The null check runs before any key is read.
        ArgumentNullException.ThrowIfNull(data);
        // Required fields throw through the data reader when absent or out of range, such as
        // duration 0.02 to 8 seconds and variants 1 to MaxVariants. Because layers has a minimum
        // of 1, Layers is never empty.
        var definition = new SoundDefinition(
            data.GetString("id"),
            data.GetEnum<AudioBus>("bus"),
            data.GetDouble("duration", 0.02, 8),
            data.GetInt("variants", 1, MaxVariants),
            data.GetDouble("gain", 0, 4),
            data.GetDouble("range", 1, 400),
            data.Has("pitch_jitter") ? data.GetDouble("pitch_jitter", 0, 0.3) : 0,
            data.GetObjectArray("layers", SoundLayer.Read, minCount: 1));
        // Every layer must start before the sound ends.
        for (var i = 0; i < definition.Layers.Count; i++)
        {
            // A layer may start at up to 10 seconds on its own, so this check is what ties its
            // start to the sound. The comparison is >=, so with a duration of 0.5 a start of 0.5
            // is rejected and 0.49 passes. Only the start is checked: a layer may still run past
            // the end.
            if (definition.Layers[i].Start >= definition.Duration)
            {
                // The path names the failing layer's index, such as "layers[2].start", and
                // data.Error supplies the exception that is thrown.
                throw data.Error($"layers[{i}].start",
                    $"starts at {definition.Layers[i].Start} s, after the sound ends at {definition.Duration} s");
            }
        }
        // The definition is returned only after every layer has passed the start check.
        return definition;
    }
}

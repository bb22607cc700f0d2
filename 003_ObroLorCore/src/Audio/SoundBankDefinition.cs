/*
 * Builds the sound bank from a parsed data document and answers lookups against it. Read checks
 * that the sample rate and intensity step count are in range and that at least one sound is
 * listed. It indexes the sounds by id, rejects duplicate ids, and rejects any layer whose top
 * frequency, widened by its jitter, reaches half the sample rate. Get looks a sound up by id, and
 * StepOf and IntensityOf convert between an intensity in [0, 1] and one of IntensitySteps evenly
 * spaced steps.
 */
using ObroLor.Core.Data;

namespace ObroLor.Core.Audio;

/// <summary>The resource <c>audio/sounds.json</c>: how every noise is synthesised.</summary>
public sealed record SoundBankDefinition(
    int SampleRate,
    int IntensitySteps,
    IReadOnlyDictionary<string, SoundDefinition> Sounds)
{
    /// <summary>This file's bank path under the asset root.</summary>
    public const string FilePath = "audio/sounds.json";

    /// <summary>The sample rate, in hertz.</summary>
    public int SampleRate { get; init; } = SampleRate;

    /// <summary>Quantised intensity steps.</summary>
    public int IntensitySteps { get; init; } = IntensitySteps;

    /// <summary>Every sound, keyed by id.</summary>
    public IReadOnlyDictionary<string, SoundDefinition> Sounds { get; init; } = Sounds;

    /// <summary>The quantised step for an intensity in <c>[0, 1]</c>.</summary>
    public int StepOf(double intensity) =>
        (int)Math.Round(Math.Clamp(intensity, 0, 1) * (IntensitySteps - 1));

    /// <summary>The intensity a quantised step stands for.</summary>
    public double IntensityOf(int step) =>
        IntensitySteps <= 1 ? 1 : (double)Math.Clamp(step, 0, IntensitySteps - 1) / (IntensitySteps - 1);

    /// <summary>The sound with this id, or a <see cref="KeyNotFoundException"/>.</summary>
    public SoundDefinition Get(string id)
    {
        if (!Sounds.TryGetValue(id, out SoundDefinition? sound))
        {
            throw new KeyNotFoundException($"No sound \"{id}\" in data/{FilePath}.");
        }

        return sound;
    }

    /// <summary>Reads the bank document.</summary>
    public static SoundBankDefinition Read(DataObject data)
    {
        ArgumentNullException.ThrowIfNull(data);

        int sampleRate = data.GetInt("sample_rate", min: 11_025, max: 48_000);
        int intensitySteps = data.GetInt("intensity_steps", min: 1, max: 9);
        IReadOnlyList<SoundDefinition> listed = data.GetObjectArray(
            "sounds",
            SoundDefinition.Read,
            minCount: 1);

        // Ordinal comparison means ids that differ only in letter case count as different sounds.
        var sounds = new Dictionary<string, SoundDefinition>(StringComparer.Ordinal);
        for (int i = 0; i < listed.Count; i++)
        {
            // TryAdd keeps the first sound with an id, so the error names the index of the later
            // duplicate.
            if (!sounds.TryAdd(listed[i].Id, listed[i]))
            {
                throw data.Error($"sounds[{i}].id", $"\"{listed[i].Id}\" is used by another sound");
            }

            for (int layer = 0; layer < listed[i].Layers.Count; layer++)
            {
                SoundLayer node = listed[i].Layers[layer];
                // The highest frequency the layer touches is the largest of its start range and
                // end range. A layer without FrequencyEnd counts that end as 0, so only the start
                // range matters.
                double reaches = Math.Max(
                    node.Frequency.Low,
                    Math.Max(node.Frequency.High, Math.Max(node.FrequencyEnd?.Low ?? 0, node.FrequencyEnd?.High ?? 0)));
                // Example: at 22050 Hz the limit is 11025 Hz. A reach of 10000 Hz with Jitter 0.1
                // gives 11000 and passes. With Jitter 0.2 it gives 12000 and throws.
                if (reaches * (1 + node.Jitter) >= sampleRate / 2.0)
                {
                    throw data.Error(
                        $"sounds[{i}].layers[{layer}].frequency",
                        $"reaches {reaches:0} Hz, at or above half the {sampleRate} Hz sample rate");
                }
            }
        }

        return new SoundBankDefinition(sampleRate, intensitySteps, sounds);
    }
}

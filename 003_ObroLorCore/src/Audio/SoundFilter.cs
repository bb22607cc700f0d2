/*
 * Reads a filter's kind, its cutoff, an optional end cutoff and its Q from one data object.
 */
using ObroLor.Core.Data;

namespace ObroLor.Core.Audio;

/// <summary>
/// A filter applied to a sound instance. Cutoff is specified as an <see cref="IntensityRange"/> so it can vary with
/// intensity; the end cutoff is optional and read only where the data gives it.
/// </summary>
public sealed record SoundFilter(
    FilterKind Kind,
    IntensityRange Cutoff,
    IntensityRange? CutoffEnd,
    double Q
)
{
    public static SoundFilter Read(DataObject data)
    {
        FilterKind kind = data.GetEnum<FilterKind>("type");
        IntensityRange cutoff = IntensityRange.Read(data, "cutoff", 20, 16000);
        // cutoff_end is read only when the key is present, with the same 20 to 16000 bounds as
        // cutoff; without it, CutoffEnd stays null.
        IntensityRange? cutoffEnd = data.Has("cutoff_end")
            ? IntensityRange.Read(data, "cutoff_end", 20, 16000)
            : null;
        // Q must lie between 0.3 and 20.
        double q = data.GetDouble("q", 0.3, 20);

        return new SoundFilter(kind, cutoff, cutoffEnd, q);
    }
}

/*
 * Holds two practice counts, read and checked from a data file, and turns one practice session
 * into a new knowledge entry. The count goes up by one, and the state steps up once the count
 * reaches a threshold.
 */
namespace ObroLor.Core.Knowledge;

using ObroLor.Core.Data;

/// <summary>
/// The practice counts at which the practical state steps up. Practice only raises the
/// practical state - the fundamental state is its own arc - and both thresholds are
/// inputs, because "how many repetitions make practice" is a balance decision.
/// </summary>
public sealed record PracticeThresholds(int PracticedAt, int MasteredAt)
{
    /// <summary>The practice count at which the practical state becomes practiced.</summary>
    public int PracticedAt { get; init; } = PracticedAt;

    /// <summary>The practice count at which the practical state becomes mastered.</summary>
    public int MasteredAt { get; init; } = MasteredAt;

    /// <summary>
    /// Reads them from a data file.
    /// </summary>
    public static PracticeThresholds Read(DataObject data)
    {
        ArgumentNullException.ThrowIfNull(data);

        var thresholds = new PracticeThresholds(
            data.GetInt("practiced_at", 1, 100_000),
            data.GetInt("mastered_at", 1, 100_000));

        // The check is strict, so the practiced step always comes before the mastered one, and
        // equal values are rejected.
        if (thresholds.MasteredAt <= thresholds.PracticedAt)
        {
            throw data.Error("mastered_at", "must be greater than practiced_at");
        }

        return thresholds;
    }

    /// <summary>
    /// The entry after another practice session.
    /// </summary>
    public KnowledgeEntry Practise(KnowledgeEntry entry)
    {
        var practice = entry.Practice + 1;

        // A first session on something unknown makes it learned before the thresholds are checked.
        var state = entry.State == KnowledgeState.Unknown ? KnowledgeState.Learned : entry.State;

        // The mastered check comes first, so a count that passes both thresholds at once lands on
        // mastered, and neither branch lowers a state already above it; with thresholds of 5 and
        // 20, the fifth session moves learned to practiced.
        if (practice >= MasteredAt && state < KnowledgeState.Mastered)
        {
            state = KnowledgeState.Mastered;
        }
        else if (practice >= PracticedAt && state < KnowledgeState.Practiced)
        {
            state = KnowledgeState.Practiced;
        }

        return entry with { State = state, Practice = practice };
    }
}

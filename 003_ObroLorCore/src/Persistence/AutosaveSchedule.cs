/*
 * Decides each frame whether a save is owed, either because the survivor death count has risen
 * past what is on disk or because enough unpaused world time has built up. The caller calls
 * Advance every frame, writes whichever save it names, and then calls Saved to restart the
 * interval count. Deaths are tracked by count alone, and the stored count is only ever raised.
 */
namespace ObroLor.Core.Persistence;

/// <summary>
/// When the next periodic save is due, counted in seconds the world has actually been stepped.
/// The caller drives this from its frame loop, so it takes no wall clock and a test can advance it
/// a frame at a time.
/// </summary>
public sealed class AutosaveSchedule
{
    /// <param name="intervalSeconds">How much world time passes between saves; must be positive and
    /// finite.</param>
    /// <param name="deathsAlreadySaved">How many world deaths are already on disk, so the first
    /// frame does not save again over what was just loaded or written.</param>
    public AutosaveSchedule(double intervalSeconds, int deathsAlreadySaved)
    {
        // NaN and infinities fail IsFinite, so a zero, negative or non-numeric interval is
        // rejected here. Otherwise every frame, or no frame, would owe a save.
        if (!double.IsFinite(intervalSeconds) || intervalSeconds <= 0)
            throw new ArgumentOutOfRangeException(
                nameof(intervalSeconds),
                intervalSeconds,
                "The autosave interval must be a positive number of seconds.");

        IntervalSeconds = intervalSeconds;
        deathsSaved = deathsAlreadySaved;
    }

    public double IntervalSeconds { get; }

    /// <summary>World seconds since the last save, for the client to show how long is left.</summary>
    public double SinceSave { get; private set; }

    int deathsSaved;

    /// <summary>Add <paramref name="frameSeconds"/> of world time, and say which save, if either, is
    /// owed now. A new death is reported before the periodic save.</summary>
    /// <returns>"death" or "autosave", or null when nothing is due.</returns>
    public string? Advance(double frameSeconds, bool paused, int survivorDeaths)
    {
        // Paused, zero, negative or non-finite frame times add nothing, so a bad frame can neither
        // push the count backwards nor turn it into NaN.
        if (!paused && double.IsFinite(frameSeconds) && frameSeconds > 0)
        {
            SinceSave += frameSeconds;
        }

        // This is checked before time, so a death wins any frame where both saves are due. The
        // count is raised as soon as the death is reported: with deathsSaved 2 and survivorDeaths
        // 3 this returns "death" once, and the next frame falls through to the timer.
        if (survivorDeaths > deathsSaved)
        {
            deathsSaved = survivorDeaths;
            return "death";
        }

        // Reaching the interval exactly counts. With 60 seconds and 0.5-second frames, the 120th
        // frame returns "autosave", and every later frame does too until Saved resets SinceSave.
        return SinceSave >= IntervalSeconds ? "autosave" : null;
    }

    /// <summary>Note that the owed save went through, and start counting to the next.</summary>
    public void Saved() => SinceSave = 0;
}

using ObroLor.Core.Data;

namespace ObroLor.Core.Items.Definitions;

/// <summary>
/// A tool's quality curve for one taking effect — how its yield scales with the <b>copy's
/// own</b> quality — stated as two numbers in half-star terms: the multiplier at zero
/// half-stars and the rise per half-star, linear between. <c>1.0, 0.0</c> is flat — a full
/// copy's yield whatever its stars.
/// </summary>
/// <param name="AtZero">The multiplier at zero half-stars (<c>at_zero</c>).</param>
/// <param name="PerHalfStar">The rise per half-star, linear from <paramref name="AtZero"/> (<c>per_half_star</c>).</param>
public sealed record QualityScaling(double AtZero, double PerHalfStar)
{
    /// <summary>
    /// Reads one <c>chop_quality</c> block, checking both numbers.
    /// </summary>
    public static QualityScaling Read(DataObject data) =>
        new(
            data.GetDouble("at_zero", 0, 10),
            data.GetDouble("per_half_star", 0, 10));

    /// <summary>
    /// The multiplier at <paramref name="quality"/>: 1 for an unrated copy; otherwise
    /// <see cref="AtZero"/> plus <see cref="PerHalfStar"/> for each half-star.
    /// </summary>
    public double MultiplierFor(ItemQuality quality) =>
        quality.IsRated ? AtZero + (PerHalfStar * quality.HalfStars) : 1.0;
}

/*
 * Reads a tool block into a record that holds a bounded chop power and an optional quality curve,
 * which ItemDefinition.ChopPowerFor multiplies together at a given quality.
 */
using ObroLor.Core.Data;

namespace ObroLor.Core.Items.Definitions;

/// <summary>
/// What a tool <i>is</i> suited for at its full flawless quality — its tool-ability block.
/// One property today (<see cref="ChopPower"/>), the same at full quality for an individual
/// instance and a stack. Present on <i>any</i> item that can do the job, regardless of
/// stacking behaviour — there is no separate tool-item category.
/// </summary>
/// <param name="ChopPower">How well it chops at full flawless quality (<c>chop_power</c>, floor 0).</param>
/// <param name="ChopQuality">
/// How the yield scales with the copy's own quality, or <c>null</c> when the definition
/// names no curve — <see cref="ChopPower"/> then taking effect unscaled.
/// </param>
public sealed record ToolDefinition(double ChopPower, QualityScaling? ChopQuality)
{
    /// <summary>
    /// Reads one <c>tool</c> block, checking its fields.
    /// </summary>
    public static ToolDefinition Read(DataObject data)
    {
        // Zero is accepted, giving a tool whose chop power is 0 at every quality.
        var chopPower = data.GetDouble("chop_power", 0, 100);

        // Absent → no curve, the chop power applies unscaled; named → the curve it scales by.
        var chopQuality = data.Has("chop_quality")
            ? data.GetObject("chop_quality", QualityScaling.Read)
            : null;

        // A null curve is kept as null, which ChopPowerFor reads as a multiplier of 1.0.
        return new ToolDefinition(chopPower, chopQuality);
    }
}

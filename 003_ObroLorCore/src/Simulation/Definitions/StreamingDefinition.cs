/*
 * Reads the three region-radius tiers, the lookahead time and the worker count from a data object,
 * each within its own bounds. It then rejects any combination where a tier does not strictly
 * enclose the tier inside it.
 */
using ObroLor.Core.Data;

namespace ObroLor.Core.Simulation.Definitions;

/// <summary>
/// How far around every present actor the world runs. Three concentric tiers,
/// simulate &lt; present &lt; unload, each a region radius.
/// </summary>
public sealed record StreamingDefinition(
    int SimulateRadius,
    int PresentRadius,
    int UnloadRadius,
    double LookaheadSeconds,
    int Workers)
{
    public const string FilePath = "world/streaming.json";
    /// <summary>
    /// The default passes both ordering checks in Read, since 3 ≥ 2 + 1 and 4 &gt; 3.
    /// </summary>
    public static StreamingDefinition Default { get; } = new(2, 3, 4, 4, 0);

    public static StreamingDefinition Read(DataObject data)
    {
        var definition = new StreamingDefinition(
            data.GetInt("simulate_radius", 1, 16),
            data.GetInt("present_radius", 1, 32),
            data.GetInt("unload_radius", 1, 64),
            data.GetDouble("lookahead_seconds", 0, 60),
            data.GetInt("workers", -1, 64));
        // For integers this means present must be strictly greater than simulate: with simulate 2,
        // present 3 passes and present 2 throws.
        if (definition.PresentRadius < definition.SimulateRadius + 1)
        {
            throw data.Error("present_radius", "must be at least simulate_radius + 1, so a region stays loaded while it stays simulated");
        }
        // The present_radius check runs first, so a file that breaks both rules reports only
        // present_radius.
        if (definition.UnloadRadius <= definition.PresentRadius)
        {
            throw data.Error("unload_radius", "must be greater than present_radius, so a player pacing over a border does not reload regions");
        }
        return definition;
    }
}

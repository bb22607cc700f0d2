using ObroLor.Core.Players;
using ObroLor.Core.World;

namespace ObroLor.Core.Simulation;

/// <summary>
/// What one player's view holds: the diagnostics feed, and the way to see whether the
/// window is actually following a character through the large world.
/// </summary>
/// <param name="Player">The player whose view this is.</param>
/// <param name="Focus">Where the view is centred.</param>
/// <param name="ViewRegions">The regions this player can see right now.</param>
/// <param name="LoadedRegions">The regions held in memory for this player.</param>
/// <param name="SimulatedRegions">Regions awake around the whole world, any player's.</param>
/// <param name="DormantRegions">Regions holding dormant records around the whole world.</param>
/// <param name="DormantCharacters">Bodies that are dormant records right now, out of the live character track.</param>
public sealed record PlayerStreamingDiagnostics(PlayerId Player, WorldPosition Focus, int ViewRegions, int LoadedRegions, int SimulatedRegions, int DormantRegions, int DormantCharacters);

using System.Collections.Immutable;
using ObroLor.Core.Streaming;

namespace ObroLor.Core.Simulation;

/// <summary>Headless view of streaming state for tests and overlays.</summary>
public sealed record StreamingDiagnostics(
    RegionStoreDiagnostics Regions,
    int SimulatedRegions,
    int ActiveCharacters,
    int DormantCharacters,
    ImmutableArray<PlayerStreamingDiagnostics> Players);

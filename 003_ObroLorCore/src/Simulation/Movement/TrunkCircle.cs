using ObroLor.Core.Generation.Regions;

namespace ObroLor.Core.Simulation.Movement;

/// <summary>
/// One trunk as a flat circle, queried from the terrain separately from structure
/// obstacles. Tree is the identity of the tree the circle belongs to, carried along so
/// a caller can tell which tree a contact was met as.
/// </summary>
public readonly record struct TrunkCircle(double X, double Z, double Radius, TreeId Tree = default);

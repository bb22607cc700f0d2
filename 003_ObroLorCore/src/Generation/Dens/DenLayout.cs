/*
 * Holds the finished den as plain data: its position and entrance direction, the radii of mound,
 * clearing and tree-free ring, its bones and obstacles, and whether placement was relaxed. Its
 * helpers answer point queries against those radii.
 */
using ObroLor.Core.Generation.Planning;
using ObroLor.Core.Generation.Settlements;

namespace ObroLor.Core.Generation.Dens;

/// <summary>One old bone lying in the den clearing: where it lies, how it is turned and how big it is.</summary>
public readonly record struct DenBone(double X, double Z, double Rotation, double Size);

/// <summary>One finished den: mound, clearing and the bones around it.</summary>
public sealed record DenLayout(
	StructureId Id,
	PlanPoint Centre,
	double BaseHeight,
	double EntranceX,
	double EntranceZ,
	double ClearingRadius,
	double TreeFreeRadius,
	double MoundRadius,
	double MoundHeight,
	IReadOnlyList<DenBone> Bones,
	IReadOnlyList<StructureObstacle> Obstacles,
	bool Relaxed)
{
	/// <summary>
	/// Gap between the mound edge and Front, so Front lies this far beyond the mound along the
	/// entrance direction.
	/// </summary>
	private const double RestGap = 1.0;

	/// <summary>A point just in front of the mound, on the entrance side.</summary>
	public PlanPoint Front => new(Centre.X + EntranceX * (MoundRadius + RestGap), Centre.Z + EntranceZ * (MoundRadius + RestGap));

	/// <summary>
	/// Strict comparison: a point exactly ClearingRadius from the centre counts as outside.
	/// </summary>
	public bool InClearing(double x, double z) => Centre.DistanceTo(new PlanPoint(x, z)) < ClearingRadius;

	/// <summary>True while trees should stand back; <see cref="TreeFreeRadius"/> past the clearing.</summary>
	public bool KeepsTreesOut(double x, double z) => Centre.DistanceTo(new PlanPoint(x, z)) < TreeFreeRadius;

	public override string ToString() => $"den at ({Centre.X:0.0}, {Centre.Z:0.0}) facing ({EntranceX:0.00}, {EntranceZ:0.00}){(Relaxed ? " (relaxed)" : string.Empty)}";
}

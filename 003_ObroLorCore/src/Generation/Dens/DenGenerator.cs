/*
 * Chooses a den site inside the wolf territory and builds its DenLayout from injected height,
 * surface, stream-distance and road-distance functions. Generate walks grid candidates outward
 * from the territory centre and keeps the first one that IsDry accepts and whose Slope is within
 * MaxSlope. Failing that, it falls back to the flattest dry candidate, or to the centre itself. It
 * then faces the entrance downhill, records the mound as a circular obstacle and takes a seeded
 * bone scatter from Bones. IsDry and Slope probe the same SamplePattern of points around a
 * candidate.
 */
using ObroLor.Core.Determinism;
using ObroLor.Core.Generation.Definitions;
using ObroLor.Core.Generation.Planning;
using ObroLor.Core.Generation.Regions;
using ObroLor.Core.Generation.Settlements;

namespace ObroLor.Core.Generation.Dens;

/// <summary>Places the wolf den without access to Godot, Lattice nodes or MultiMeshes.</summary>
public static class DenGenerator
{
	/// <summary>
	/// Obstacle index given to the mound's circle in the den's obstacle list.
	/// </summary>
	public const int MoundIndex = 0;

	/// <summary>
	/// Hash kinds: one draw for the bone count and one family for per-bone values, so the two never
	/// share a hash.
	/// </summary>
	private const long DrawBoneCount = 0;
	private const long DrawBone = 1;

	/// <summary>
	/// Slots within one bone's draws; each property of each bone is hashed from its bone index, so
	/// bone i keeps its values whatever the count.
	/// </summary>
	private const long DrawDirectionX = 0;
	private const long DrawDirectionZ = 1;
	private const long DrawDistance = 2;
	private const long DrawRotation = 3;
	private const long DrawSize = 4;

	/// <summary>
	/// Keeps bones this far off both the mound edge and the clearing edge.
	/// </summary>
	private const double BoneInset = 0.4;
	private const double MinimumDirection = 1e-6;
	/// <summary>
	/// Diagonal component, so diagonal samples lie at the same distance as the axis ones.
	/// </summary>
	private static readonly double Diagonal = Math.Sqrt(0.5);

	internal static DenLayout Generate(GenerationContext context, WorldPlan plan, Func<double, double, double> height, Func<double, double, SurfaceType> surface, Func<double, double, double> stream, Func<double, double, double> road)
	{
		DenDefinition rules = context.Definitions.Den;
		PlannedSite territory = plan.GetSite(SiteKind.WolfTerritory);

		// Candidates stay TerritoryMargin inside the territory; e.g. radius 40, margin 10 and
		// spacing 4 give reachable 30 and extent 7, a 15 by 15 grid trimmed to the disc.
		double reachable = Math.Max(0, territory.Radius - rules.TerritoryMargin);
		int extent = (int)Math.Floor(reachable / rules.CandidateSpacing);
		var cells = new List<(int Row, int Column)>();
		for (int row = -extent; row <= extent; row++)
		for (int column = -extent; column <= extent; column++)
			if ((row * row + column * column) * rules.CandidateSpacing * rules.CandidateSpacing <= reachable * reachable)
				cells.Add((row, column));
		// Nearest to the centre first, with ties broken on column then row, so the order and the
		// chosen site are fully determined.
		cells.Sort((a, b) =>
		{
			int distance = (a.Row * a.Row + a.Column * a.Column).CompareTo(b.Row * b.Row + b.Column * b.Column);
			return distance == 0 ? a.Column == b.Column ? a.Row.CompareTo(b.Row) : a.Column.CompareTo(b.Column) : distance;
		});

		PlanPoint? dry = null, fallback = null;
		double fallbackSlope = double.MaxValue;
		// The first cell that is dry and flat enough wins; otherwise the least steep dry cell is
		// remembered.
		foreach ((int row, int column) in cells)
		{
			var point = new PlanPoint(territory.Centre.X + row * rules.CandidateSpacing, territory.Centre.Z + column * rules.CandidateSpacing);
			if (!IsDry(plan, rules, point, surface, stream, road))
				continue;
			double slope = Slope(point, rules.ClearingRadius, height);
			if (slope <= rules.MaxSlope) { dry = point; break; }
			if (slope < fallbackSlope) { fallbackSlope = slope; fallback = point; }
		}

		// Relaxed is set whenever no dry cell met MaxSlope, whether the flattest dry cell or the
		// bare territory centre is used.
		bool relaxed = dry is null;
		PlanPoint centre = dry ?? fallback ?? territory.Centre;
		double r = rules.ClearingRadius;
		// Central differences across the clearing; the entrance is the negated gradient, so it
		// points downhill.
		double gradientX = height(centre.X + r, centre.Z) - height(centre.X - r, centre.Z);
		double gradientZ = height(centre.X, centre.Z + r) - height(centre.X, centre.Z - r);
		double length = GenMath.Length(gradientX, gradientZ);
		double entranceX, entranceZ;
		// Flat ground gives no direction, so the entrance defaults to facing +X.
		if (length < MinimumDirection) (entranceX, entranceZ) = (1, 0);
		else { entranceZ = -gradientZ / length; entranceX = -gradientX / length; }

		var id = new StructureId(SiteKind.WolfTerritory, 0);
		var obstacles = new List<StructureObstacle> { new(StructureShape.Circle(centre.X, centre.Z, rules.MoundRadius), id, null, MoundIndex) };

		return new DenLayout(id, centre, height(centre.X, centre.Z), entranceX, entranceZ, rules.ClearingRadius, rules.ClearingRadius + rules.TreeClearance, rules.MoundRadius, rules.MoundHeight, Bones(context.Seed, rules, centre), obstacles, relaxed);
	}

	private static bool IsDry(WorldPlan plan, DenDefinition rules, PlanPoint point, Func<double, double, SurfaceType> surface, Func<double, double, double> stream, Func<double, double, double> road)
	{
		double clear = rules.ClearingRadius;
		// Rejects the spot if a stream or road comes closer than the clearing radius plus its
		// clearance.
		if (stream(point.X, point.Z) < clear + rules.StreamClearance || road(point.X, point.Z) < clear + rules.RoadClearance)
			return false;
		// Keeps the clearing off every site pad and off the map edge.
		foreach (PlannedSite site in plan.Sites)
			if (site.HasPad && site.Centre.DistanceTo(point) < site.OuterRadius + clear)
				return false;
		if (GenMath.DistanceToBounds(point.X, point.Z, plan.SizeInMetres) < clear)
			return false;

		// Every sample, at half and full clearing radius, must be ground or ground transition.
		foreach ((double dx, double dz, double weight) in SamplePattern)
			if (surface(point.X + dx * clear * weight, point.Z + dz * clear * weight) is not (SurfaceType.Ground or SurfaceType.GroundTransition))
				return false;
		return true;
	}

	/// <summary>
	/// Steepest rise over run from the centre height to any sample; the centre sample is skipped
	/// because its run would be zero.
	/// </summary>
	private static double Slope(PlanPoint point, double radius, Func<double, double, double> height)
	{
		double centre = height(point.X, point.Z), worst = 0;
		foreach ((double dx, double dz, double weight) in SamplePattern)
		{
			if (weight <= 0) continue;
			double reach = radius * weight;
			worst = Math.Max(worst, Math.Abs(height(point.X + dx * reach, point.Z + dz * reach) - centre) / reach);
		}
		return worst;
	}

	private static IEnumerable<(double X, double Z, double Weight)> SamplePattern
	{
		get
		{
			// Seventeen samples: the centre, then eight unit directions at half and at full
			// radius.
			yield return (0, 0, 0);
			foreach (double share in new[] { 0.5, 1.0 })
			{
				yield return (1, 0, share); yield return (-1, 0, share);
				yield return (0, 1, share); yield return (0, -1, share);
				yield return (Diagonal, Diagonal, share); yield return (-Diagonal, Diagonal, share);
				yield return (Diagonal, -Diagonal, share); yield return (-Diagonal, -Diagonal, share);
			}
		}
	}

	private static List<DenBone> Bones(ulong seed, DenDefinition rules, PlanPoint centre)
	{
		// BonesMin plus a hashed offset taken over a span of BonesMax - BonesMin + 1 values.
		int count = rules.BonesMin + SeededHash.ToRange(Hash(seed, DrawBoneCount), 0, rules.BonesMax - rules.BonesMin + 1);
		var bones = new List<DenBone>(count);
		// E.g. mound 2 and clearing 8 place bones between 2.4 and 7.6 from the centre; far never
		// drops below near.
		double near = rules.MoundRadius + BoneInset, far = Math.Max(near, rules.ClearingRadius - BoneInset);
		for (int draw = 0; draw < count; draw++)
		{
			// Two draws are centred on zero and normalised into a direction, falling back to +X
			// when both are almost zero.
			double x = Draw(seed, draw, DrawDirectionX) * 2 - 1, z = Draw(seed, draw, DrawDirectionZ) * 2 - 1;
			double length = GenMath.Length(x, z);
			if (length < MinimumDirection) { x = 1; z = 0; } else { x /= length; z /= length; }
			double distance = GenMath.Lerp(near, far, Draw(seed, draw, DrawDistance));
			bones.Add(new DenBone(centre.X + x * distance, centre.Z + z * distance, Draw(seed, draw, DrawRotation), Draw(seed, draw, DrawSize)));
		}
		return bones;
	}

	/// <summary>
	/// Every den hash passes the same fixed salt to SeededHash.Hash.
	/// </summary>
	private static ulong Hash(ulong seed, long kind, long a = 0, long b = 0) => SeededHash.Hash(seed, kind, a, b, HashChannels.DenLayout);

	private static double Draw(ulong seed, int bone, long draw) => SeededHash.ToUnitDouble(Hash(seed, DrawBone, bone, draw));
}

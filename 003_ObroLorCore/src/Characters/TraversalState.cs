/*
 * Holds an immutable snapshot of one crossing or footpath leg and turns it into a position over
 * time. Progress divides elapsed ticks by total ticks, clamped to 0..1, and At takes such a
 * fraction and places the character along a climb or vault path. That path is built in the start's
 * region, with the end measured from that region. Footpath legs and the None value always report
 * End, so callers only get an in-between position for climbs and vaults.
 */
using ObroLor.Core.Generation.Settlements;
using ObroLor.Core.World;

namespace ObroLor.Core.Characters;

/// <summary>
/// One continuous crossing or footpath leg in progress: from where it began to where it ends, made in
/// <see cref="Ticks"/> simulation ticks with <see cref="ElapsedTicks"/> of them gone.
/// </summary>
public readonly record struct TraversalState : global::System.IEquatable<TraversalState>
{
	/// <summary>
	/// Takes the same parameters, in the same order, as Deconstruct hands back; TripsAfter defaults
	/// to false when left out.
	/// </summary>
	public TraversalState(
		TraversalKind Kind,
		int ElapsedTicks,
		int Ticks,
		WorldPosition Start,
		WorldPosition End,
		float Peak,
		StructureMaterial Material,
		bool TripsAfter = false)
	{
		this.Kind = Kind;
		this.ElapsedTicks = ElapsedTicks;
		this.Ticks = Ticks;
		this.Start = Start;
		this.End = End;
		this.Peak = Peak;
		this.Material = Material;
		this.TripsAfter = TripsAfter;
	}

	/// <inheritdoc cref="TraversalState"/> The way through.
	public TraversalKind Kind { get; init; }

	/// <inheritdoc cref="TraversalState"/> How far the crossing has got, in ticks.
	public int ElapsedTicks { get; init; }

	/// <inheritdoc cref="TraversalState"/> How long the crossing takes, in ticks.
	public int Ticks { get; init; }

	/// <inheritdoc cref="TraversalState"/> Where it begins.
	public WorldPosition Start { get; init; }

	/// <inheritdoc cref="TraversalState"/> Where it ends.
	public WorldPosition End { get; init; }

	/// <inheritdoc cref="TraversalState"/> How high it goes above the higher of its ends: a climb's crest, a
	/// vault's apex.
	public float Peak { get; init; }

	/// <inheritdoc cref="TraversalState"/> The structure the way is on.
	public StructureMaterial Material { get; init; }

	/// <inheritdoc cref="TraversalState"/> Whether a trip follows at its end.
	public bool TripsAfter { get; init; }


	/// <summary>Standing on flat, open ground: no crossing in progress.</summary>
	public static TraversalState None => default;

	/// <summary>Whether a crossing is in progress.</summary>
	public bool IsActive => Kind != TraversalKind.None;

	/// <summary>Whether it is a crossing in the physical sense, rather than a footpath leg.</summary>
	public bool IsCrossing => Kind is TraversalKind.Climb or TraversalKind.Vault;

	/// <summary>
	/// How far through it is, from 0 at the start to 1 at the end. A crossing with no time to make is
	/// already through.
	/// </summary>
	public double Progress => Ticks > 0 ? Math.Clamp(ElapsedTicks / (double)Ticks, 0, 1) : 1;

	/// <summary>
	/// Where on a crossing this is at fraction <paramref name="t"/> of the way through. A climb covers a
	/// quarter of the ground while climbing to its crest over the first 60% of the time, then the rest
	/// while coming down to the end; a vault follows a single arc, highest in the middle. Anything that is
	/// not a crossing is already at its end.
	/// </summary>
	public WorldPosition At(double t)
	{
		// Clamping means a fraction past either end gives exactly the start or end position, so
		// callers may pass Progress or a raw ratio.
		t = Math.Clamp(t, 0, 1);

		// Footpaths and None have no shaped path, so they snap straight to End.
		if (Kind is not (TraversalKind.Climb or TraversalKind.Vault))
		{
			return End;
		}

		// End's coordinates are taken relative to Start's region, so both ends share the frame of
		// Start.LocalX and Start.LocalZ for interpolation.
		var (dx, dz) = End.OffsetFrom(Start.Region);
		var x = Start.LocalX;
		var z = Start.LocalZ;
		// The top of the path sits Peak above the higher end: with Start.Y 2, End.Y 5 and Peak 1,
		// level is 6.
		double level = Math.Max(Start.Y, End.Y) + Peak;
		double across, height;

		if (Kind is TraversalKind.Vault)
		{
			// A straight line between the ends, lifted by a sine arc up to the apex in the middle
			// (sin(pi * t) is zero at both ends and one at their middle).
			across = t;
			// With the example heights at t = 0.5, the straight line gives 3.5 and the arc adds (6
			// − 3.5) × 1 = 2.5, reaching level 6 exactly at the middle.
			height = (Start.Y + ((End.Y - Start.Y) * t)) + ((level - ((Start.Y + End.Y) / 2.0)) * Math.Sin(Math.PI * t));
		}
		else
		{
			// A quarter of the way across in the first 60% of the time while rising to the crest on a
			// quarter sine, then the rest of the way across while coming down to the end.
			across = t < 0.6 ? 0.25 * t / 0.6 : 0.25 + (0.75 * (t - 0.6) / 0.4);

			// Both branches give level at t = 0.6 (sin of a right angle is 1, 1 − cos of 0 is 0),
			// so height is continuous at the crest; at t = 1 the cosine term reaches 1 and height
			// lands on End.Y.
			height = t < 0.6
				? Start.Y + ((level - Start.Y) * Math.Sin((t / 0.6) * (Math.PI / 2)))
				: level + ((End.Y - level) * (1 - Math.Cos(((t - 0.6) / 0.4) * (Math.PI / 2))));
		}

		// Ground position moves from Start's local point towards End's offset by the across
		// fraction: at t = 0.3 on a climb that is 0.125 of the way.
		return WorldPosition.FromOffset(Start.Region, x + ((dx - x) * across), height, z + ((dz - z) * across));
	}

	/// <summary>
	/// Returns the fields in constructor order, so positional patterns match the constructor's
	/// parameters.
	/// </summary>
	public void Deconstruct(
		out TraversalKind Kind,
		out int ElapsedTicks,
		out int Ticks,
		out WorldPosition Start,
		out WorldPosition End,
		out float Peak,
		out StructureMaterial Material,
		out bool TripsAfter)
	{
		Kind = this.Kind;
		ElapsedTicks = this.ElapsedTicks;
		Ticks = this.Ticks;
		Start = this.Start;
		End = this.End;
		Peak = this.Peak;
		Material = this.Material;
		TripsAfter = this.TripsAfter;
	}
}

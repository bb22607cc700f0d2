/*
 * Turns a data entry into one piece of a structure's ground, then sets it down at a placement's
 * position and heading. Read decides the shape first and reads only that shape's fields. Place
 * turns the stored offset by the heading and builds the matching StructureShape.
 */
using ObroLor.Core.Data;
using ObroLor.Core.Generation.Settlements;

namespace ObroLor.Core.Generation.Definitions;

/// <summary>
/// One piece of a structure's ground: a rectangular room, a round hut or a
/// capsule corridor, described in data.
/// </summary>
public sealed record FootprintDefinition(
	FootprintKind Kind,
	double X,
	double Z,
	double Width,
	double Depth,
	double Radius)
{
	/// <summary>
	/// Reads a footprint, range-checking the fields its shape uses.
	/// </summary>
	public static FootprintDefinition Read(DataObject data)
	{
		FootprintKind kind = data.GetEnum<FootprintKind>("shape");
		// Any kind other than Box or Circle is stored with zero offset and size, and only a radius
		// of 0.01 to 2 is read.
		return kind switch
		{
			FootprintKind.Box => new FootprintDefinition(kind,
				data.GetDouble("x", -20, 20), data.GetDouble("z", -20, 20),
				data.GetDouble("width", 0.01, 40), data.GetDouble("depth", 0.01, 40), 0),
			FootprintKind.Circle => new FootprintDefinition(kind,
				data.GetDouble("x", -20, 20), data.GetDouble("z", -20, 20), 0, 0,
				data.GetDouble("radius", 0.01, 20)),
			_ => new FootprintDefinition(kind, 0, 0, 0, 0, data.GetDouble("radius", 0.01, 2)),
		};
	}

	/// <summary>
	/// This footprint inside a placement.
	/// </summary>
	/// <param name="x">The X the structure sits at, in metres.</param>
	/// <param name="z">The Z the structure sits at, in metres.</param>
	/// <param name="facingX">
	/// The heading the structure points, as a unit X component. The footprint's
	/// Z is taken along this heading and its X across it.
	/// </param>
	/// <param name="facingZ">The heading's Z component, as above.</param>
	/// <param name="length">
	/// The length of a capsule, centred on the placement.
	/// </param>
	public StructureShape Place(double x, double z, double facingX, double facingZ, double length)
	{
		// Forward is the facing; lateral is that turned a quarter.
		double forwardX = facingZ;
		double forwardZ = -facingX;
		// The stored X runs along (facingZ, -facingX) and Z along the heading: with facing (0, 1),
		// X = 2 and Z = 3 at (10, 10), the piece lands at (12, 13).
		double placedX = x + (forwardX * X) + (facingX * Z);
		double placedZ = z + (forwardZ * X) + (facingZ * Z);
		// A capsule ignores the stored offset and runs length along (facingZ, -facingX), centred
		// on the placement: length 4 at (10, 10) facing (0, 1) spans (8, 10) to (12, 10).
		return Kind switch
		{
			FootprintKind.Box => StructureShape.Box(placedX, placedZ, forwardX, forwardZ,
				Width * 0.5, Depth * 0.5),
			FootprintKind.Circle => StructureShape.Circle(placedX, placedZ, Radius),
			_ => StructureShape.Capsule(
				x - (forwardX * length * 0.5), z - (forwardZ * length * 0.5),
				x + (forwardX * length * 0.5), z + (forwardZ * length * 0.5), Radius),
		};
	}
}

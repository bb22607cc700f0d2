/*
 * Reads two small world-generation settings records from data objects, defines value records for
 * climate samples and continent-layer results, and interpolates terrain over a 4x4 patch of coarse
 * nodes. A CoarseCell is filled node by node through Set. Evaluate then turns a field point into
 * the cell's local coordinates and gets Catmull-Rom weights and derivative weights for each axis
 * from Weights. It sums the sixteen nodes into a CoarsePoint, whose Slope combines the two partial
 * derivatives. Contains tells whether a field point floors to this cell's grid index.
 */
using System;

using ObroLor.Core.Data;

namespace ObroLor.Core.Generation.Climate;

/// <summary>
/// A biome lying to the north, with the distance within which it applies.
/// </summary>
/// <param name="Biome">The biome to the north.</param>
/// <param name="Within">The north offset, in world units.</param>
public sealed record NorthBiome(string Biome, double Within)
{
	/// <summary>
	/// Reads the named biome and its offset from a data object, clamping the offset to the range 0 to 1000000.
	/// </summary>
	public static NorthBiome Read(DataObject data)
	{
		return new NorthBiome(data.GetString("biome"), data.GetDouble("within", 0.0, 1000000.0));
	}
}

/// <summary>
/// Relaxations applied when placing a player's start.
/// </summary>
/// <param name="SeaClearance">The clearance from the sea, in world units.</param>
/// <param name="Variety">Whether the start location is picked with more variety.</param>
public sealed record HomeRelaxation(double SeaClearance, bool Variety)
{
	/// <summary>
	/// Reads the two relaxations from a data object.
	/// </summary>
	public static HomeRelaxation Read(DataObject data)
	{
		// Sea clearance is read within the bounds 0 to 100000. Variety is read as a plain boolean
		// with no bounds.
		return new HomeRelaxation(
			data.GetDouble("sea_clearance", 0.0, 100000.0),
			data.GetBool("variety"));
	}
}

/// <summary>
/// What a climate measures at one place: four climate values and their slopes.
/// </summary>
/// <param name="Continentalness">The continent noise.</param>
/// <param name="Elevation">The ground's elevation.</param>
/// <param name="Temperature">The temperature.</param>
/// <param name="Moisture">The moisture.</param>
/// <param name="ContinentalnessSlope">How steeply Continentalness changes over the ground.</param>
/// <param name="ElevationSlope">How steeply Elevation changes over the ground.</param>
/// <param name="TemperatureSlope">How steeply Temperature changes over the ground.</param>
/// <param name="MoistureSlope">How steeply Moisture changes over the ground.</param>
public record struct ClimateSample(
	double Continentalness, double Elevation, double Temperature, double Moisture,
	double ContinentalnessSlope, double ElevationSlope, double TemperatureSlope, double MoistureSlope);

/// <summary>
/// A 4x4 patch of coarse grid nodes, evaluated by bicubic Catmull-Rom interpolation. The node values
/// are kept in arrays indexed b * 4 + a, where a runs along x and b along z.
/// </summary>
internal sealed class CoarseCell
{
	/// <summary>
	/// Field units per coarse node. It divides the coordinates in Contains and Evaluate and
	/// rescales the slopes, so a zero spacing makes those results non-finite.
	/// </summary>
	private readonly double _spacing;
	/// <summary>
	/// Every node starts at zero until Set writes it, so any of the sixteen positions left unset
	/// pulls the interpolated values toward zero.
	/// </summary>
	private readonly double[] _height = new double[16];
	private readonly double[] _elevation = new double[16];
	private readonly double[] _continentalness = new double[16];

	public CoarseCell(long i, long j, double spacing)
	{
		I = i;
		J = j;
		_spacing = spacing;
	}

	/// <summary>Cell x index on the coarse grid.</summary>
	public long I { get; }

	/// <summary>Cell z index on the coarse grid.</summary>
	public long J { get; }

	/// <summary>Stores the node values at patch position (a, b).</summary>
	public void Set(int a, int b, double height, double elevation, double continentalness)
	{
		// The index puts a = 2, b = 1 at 6. An a of 4 with b = 0 lands on index 4, which is node
		// (0, 1), so a and b must stay in 0 to 3.
		_height[b * 4 + a] = height;
		_elevation[b * 4 + a] = elevation;
		_continentalness[b * 4 + a] = continentalness;
	}

	/// <summary>
	/// Whether the field point falls in this cell, by its coarse grid index.
	/// </summary>
	public bool Contains(double fieldX, double fieldZ)
	{
		// Math.Floor rounds negative coordinates downward. With spacing 8, fieldX = -4 gives -1,
		// so that point belongs to cell -1 rather than cell 0.
		return Math.Floor(fieldX / _spacing) == I && Math.Floor(fieldZ / _spacing) == J;
	}

	/// <summary>
	/// Interpolates height, its slopes, elevation and continentalness by the same bicubic patch.
	/// The slopes are partial derivatives in field x and z, so they are divided by the spacing.
	///
	/// For a point at fractional cell coordinates (gx, gz):
	/// height = sum(wx[a] * wz[b] * h[a, b])
	/// d height / d x = sum(dwx[a] * wz[b] * h[a, b]) / spacing
	/// d height / d z = sum(wx[a] * dwz[b] * h[a, b]) / spacing
	/// </summary>
	public CoarsePoint Evaluate(double fieldX, double fieldZ)
	{
		// When Contains holds, gx lies in [0, 1). At gx = 0 the weights are (0, 1, 0, 0) and at gx
		// = 1 they are (0, 0, 1, 0). Node a = 1 therefore sits on this cell's corner and a = 2 on
		// the next one, while a = 0 and a = 3 only shape the curve.
		var gx = fieldX / _spacing - I;
		var gz = fieldZ / _spacing - J;
		Weights(gx, out var wx0, out var wx1, out var wx2, out var wx3, out var dx0, out var dx1, out var dx2, out var dx3);
		Weights(gz, out var wz0, out var wz1, out var wz2, out var wz3, out var dz0, out var dz1, out var dz2, out var dz3);
		ReadOnlySpan<double> wx = [wx0, wx1, wx2, wx3];
		ReadOnlySpan<double> wz = [wz0, wz1, wz2, wz3];
		ReadOnlySpan<double> dwx = [dx0, dx1, dx2, dx3];
		ReadOnlySpan<double> dwz = [dz0, dz1, dz2, dz3];
		var height = 0.0;
		var dx = 0.0;
		var dz = 0.0;
		var elevation = 0.0;
		var continentalness = 0.0;

		for (var b = 0; b < 4; b++)
		{
			for (var a = 0; a < 4; a++)
			{
				var idx = b * 4 + a;
				// The value weight is the product of the two axis weights. Each partial derivative
				// swaps in the derivative weight on its own axis only, following the product rule.
				var weight = wx[a] * wz[b];

				height += weight * _height[idx];
				elevation += weight * _elevation[idx];
				continentalness += weight * _continentalness[idx];
				dx += dwx[a] * wz[b] * _height[idx];
				dz += wx[a] * dwz[b] * _height[idx];
			}
		}

		// The sums dx and dz are per unit of gx, and gx advances by 1/spacing per field unit. For
		// example, with spacing 8 and a height rise of 4 across one cell, the slope is 4 / 8 =
		// 0.5.
		var inv = 1.0 / _spacing;

		return new CoarsePoint(height, dx * inv, dz * inv, elevation, continentalness);
	}

	/// <summary>
	/// The Catmull-Rom spline coefficients and their derivatives at fractional position t in [0, 1), returned
	/// as eight scalars.
	/// </summary>
	internal static void Weights(double t, out double w0, out double w1, out double w2, out double w3,
		out double d0, out double d1, out double d2, out double d3)
	{
		// For any t the four weights sum to 1 and the four derivatives sum to 0. A patch whose
		// sixteen nodes share one value therefore returns that value with zero slope.
		var t2 = t * t;
		var t3 = t2 * t;

		// d0 to d3 are the derivatives of w0 to w3 with respect to t. For example, w1 = 0.5(3t³ -
		// 5t² + 2) differentiates to d1 = 0.5(9t² - 10t).
		w0 = 0.5 * (-t3 + 2.0 * t2 - t);
		w1 = 0.5 * (3.0 * t3 - 5.0 * t2 + 2.0);
		w2 = 0.5 * (-3.0 * t3 + 4.0 * t2 + t);
		w3 = 0.5 * (t3 - t2);
		d0 = 0.5 * (-3.0 * t2 + 4.0 * t - 1.0);
		d1 = 0.5 * (9.0 * t2 - 10.0 * t);
		d2 = 0.5 * (-9.0 * t2 + 8.0 * t + 1.0);
		d3 = 0.5 * (3.0 * t2 - 2.0 * t);
	}
}

/// <summary>
/// A point evaluated on a coarse cell: the height, its partial derivatives in field x and z,
/// and the interpolated elevation and continentalness.
/// </summary>
/// <param name="Height">The interpolated height.</param>
/// <param name="SlopeX">The partial derivative of Height with respect to x.</param>
/// <param name="SlopeZ">The partial derivative of Height with respect to z.</param>
/// <param name="Elevation">The interpolated elevation.</param>
/// <param name="Continentalness">The interpolated continentalness.</param>
internal readonly record struct CoarsePoint(double Height, double SlopeX, double SlopeZ, double Elevation, double Continentalness)
{
	/// <summary>The vector magnitude of the slopes.</summary>
	public double Slope => GenMath.Length(SlopeX, SlopeZ);
}

/// <summary>
/// What the continent layer measures at one point: the layer cell that holds it, whether that cell
/// is continent, the distance to the coast, the layer value, and the landmass the point belongs to.
/// </summary>
/// <param name="CellX">The x of the layer cell that holds the field point.</param>
/// <param name="CellZ">The z of that cell.</param>
/// <param name="IsContinentCell">Whether that cell is continent.</param>
/// <param name="CoastDistance">How far the field point is from the coast.</param>
/// <param name="Layer">The layer value at the point.</param>
/// <param name="LandmassX">The x of the landmass the point belongs to.</param>
/// <param name="LandmassZ">The z of that landmass.</param>
public readonly record struct ContinentLayerPoint(
	long CellX, long CellZ, bool IsContinentCell, double CoastDistance, double Layer, long LandmassX, long LandmassZ);

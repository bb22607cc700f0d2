/*
 * One rounded hill of the home relief: a centre, a height, a base radius along its long axis, an
 * elongation across it and the direction of that axis.
 */
namespace ObroLor.Core.Generation;

/// <summary>A rounded hill raised over the home relief.</summary>
/// <param name="X">Centre, in metres.</param>
/// <param name="Z">Centre, in metres.</param>
/// <param name="Height">Rise at the centre, in metres.</param>
/// <param name="Radius">Base radius along the long axis, in metres.</param>
/// <param name="Elongation">Long axis over short axis, at least 1.</param>
/// <param name="AxisX">Unit direction of the long axis.</param>
/// <param name="AxisZ">Unit direction of the long axis.</param>
/// <param name="Seed">The hill's own hash, keying its irregular outline.</param>
public sealed record Hill(double X, double Z, double Height, double Radius, double Elongation, double AxisX, double AxisZ, ulong Seed);

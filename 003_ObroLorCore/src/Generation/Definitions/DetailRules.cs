/*
 * Reads the two coastline-roughening values with no cross-field check; coast_ramp's lower bound is
 * 0.1, not zero.
 */
using ObroLor.Core.Data;

namespace ObroLor.Core.Generation.Definitions;

// DetailRules configures how the coastline is roughened.
public sealed record DetailRules(double CoastScale, double CoastRamp) {
    public static DetailRules Read(DataObject data) => new(
        data.GetDouble("coast_scale", 0.0, 1.0),
        data.GetDouble("coast_ramp", 0.1, 1000.0));
}

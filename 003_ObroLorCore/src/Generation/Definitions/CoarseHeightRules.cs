/*
 * Reads the broad-surface height settings, bounding each value by its own range, then rejects an
 * ocean shallower than its shelf. Spans and ramps have small positive lower bounds, and ocean_from
 * alone may be negative.
 */
using ObroLor.Core.Data;

namespace ObroLor.Core.Generation.Definitions;

// CoarseHeightRules controls the broad surface: coastal and interior rise,
// uplands and mountains, the shelf and the ocean floor.
public sealed record CoarseHeightRules(
        double CoastRise,
        double InteriorRise,
        double UplandHeight,
        double MountainHeight,
        double MountainFrom,
        double MountainSpan,
        double ShelfDepth,
        double ShelfRamp,
        double OceanDepth,
        double OceanFrom,
        double OceanRamp) {
    public static CoarseHeightRules Read(DataObject data) {
        CoarseHeightRules coarse = new(
            data.GetDouble("coast_rise", 0.0, 200.0),
            data.GetDouble("interior_rise", 0.0, 2000.0),
            data.GetDouble("upland_height", 0.0, 1000.0),
            data.GetDouble("mountain_height", 0.0, 4000.0),
            data.GetDouble("mountain_from", 0.0, 2.0),
            data.GetDouble("mountain_span", 0.010, 2.0),
            data.GetDouble("shelf_depth", 0.5, 500.0),
            data.GetDouble("shelf_ramp", 0.001, 2.0),
            data.GetDouble("ocean_depth", 0.5, 6000.0),
            data.GetDouble("ocean_from", -1.0, 1.0),
            data.GetDouble("ocean_ramp", 0.001, 2.0));

        // The per-field ranges still let ocean_depth (min 0.5) fall below shelf_depth (up to 500),
        // so this cross-field check is needed; shelf 200 with ocean 150 throws, while equal depths
        // pass.
        if (coarse.OceanDepth < coarse.ShelfDepth) {
            throw data.Error("ocean_depth", "must be at least shelf_depth");
        }

        return coarse;
    }
}

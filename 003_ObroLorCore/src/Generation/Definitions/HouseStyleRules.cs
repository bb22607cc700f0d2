using System.Collections.Generic;
using ObroLor.Core.Data;

namespace ObroLor.Core.Generation.Definitions;

/// <summary>How the step finishes a house, beyond laying out its footprint.</summary>
/// <param name="Palettes">The step's lottery of colourways; at least one.</param>
/// <param name="TwoStoreyShare">
/// The share, in [0, 1], of footprints at least <see cref="TwoStoreyMinCells"/> cells in area that
/// are built two storeys high.
/// </param>
/// <param name="TwoStoreyMinCells">The area, in cells, at which a footprint qualifies for two storeys.</param>
/// <param name="UpperWindowShare">
/// The share, in [0, 1], of a two-storey house's outer walls that carry windows on the second storey.
/// </param>
public sealed record HouseStyleRules(IReadOnlyList<HousePalette> Palettes, double TwoStoreyShare,
    int TwoStoreyMinCells, double UpperWindowShare)
{
    /// <param name="data">
    /// The object read from the definition file, which must name "palettes", "two_storey_share",
    /// "two_storey_min_cells" and "upper_window_share".
    /// </param>
    /// <returns>The rules described by <paramref name="data"/>.</returns>
    public static HouseStyleRules Read(DataObject data) => new(
        Palettes: data.GetObjectArray("palettes", HousePalette.Read, 1),
        TwoStoreyShare: data.GetDouble("two_storey_share", 0, 1),
        TwoStoreyMinCells: data.GetInt("two_storey_min_cells", 1, 1000),
        UpperWindowShare: data.GetDouble("upper_window_share", 0, 1));
}

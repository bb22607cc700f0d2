using ObroLor.Core.Data;

namespace ObroLor.Core.Generation.Definitions;

/// <summary>One candidate in the step's lottery of house footprints.</summary>
/// <param name="Width">Cells across the front, in [2, 12].</param>
/// <param name="Depth">Cells back from the front, in [2, 12].</param>
/// <param name="Weight">Relative chance of being drawn, in [0, 1000].</param>
public sealed record HouseSize(int Width, int Depth, double Weight)
{
    /// <param name="data">
    /// The object read from the definition file, which must name "width", "depth" and "weight".
    /// </param>
    /// <returns>The size described by <paramref name="data"/>.</returns>
    public static HouseSize Read(DataObject data) => new(
        Width: data.GetInt("width", 2, 12),
        Depth: data.GetInt("depth", 2, 12),
        Weight: data.GetDouble("weight", 0, 1000));
}

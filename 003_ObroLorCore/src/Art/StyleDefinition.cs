/*
 * Loads the animation timing from the style file. A missing file raises DataLoadException, the
 * same way the palette does. The JSON root is read through DataObject.ReadRoot, and its only
 * value, pose_frames_per_second, is read with GetInt using the bounds 1 and 60. PoseSeconds is the
 * reciprocal of that rate; for example, 12 frames per second gives about 0.083 seconds per pose.
 */
using ObroLor.Core.Data;

namespace ObroLor.Core.Art;

/// <summary>
/// Timing constants from <c>data/art/style.json</c>. A pose displays for <see cref="PoseSeconds"/>.
/// </summary>
public sealed record StyleDefinition(int PoseFramesPerSecond)
{
    /// <summary>The path of the style file, relative to the data root.</summary>
    public const string FilePath = "art/style.json";

    /// <summary>The display time of one pose, in seconds.</summary>
    public float PoseSeconds => 1f / PoseFramesPerSecond;

    /// <summary>Loads and validates the style from <c>data/art/style.json</c>.</summary>
    /// <param name="source">Where data comes from.</param>
    /// <exception cref="DataLoadException">The file is missing or malformed.</exception>
    public static StyleDefinition Load(IDataSource source)
    {
        ArgumentNullException.ThrowIfNull(source);

        string file = source.Describe(FilePath);
        string text = source.TryReadText(FilePath)
            ?? throw new DataLoadException(file, string.Empty, "file not found");

        // The record is built inside the ReadRoot callback, so a bad or absent field is reported
        // against this file.
        return DataObject.ReadRoot(file, text, static data => new StyleDefinition(
            data.GetInt("pose_frames_per_second", 1, 60)));
    }
}

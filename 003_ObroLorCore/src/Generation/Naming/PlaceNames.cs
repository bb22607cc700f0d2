/*
 * Loads two word lists from a data file and builds a reproducible name for any world position by
 * hashing the seed and the floored coordinates, on a separate channel per list. Load reads the
 * file through an IDataSource and hands the decoded root to Read, which builds the instance.
 * NameAt keeps no state, so one loaded pool serves any number of calls.
 */
using ObroLor.Core.Data;
using ObroLor.Core.Determinism;

namespace ObroLor.Core.Generation.Naming;

/// <summary>
/// The name lists a map's places and structures are picked from.
/// </summary>
/// <remarks>
/// A name is two draws: one from <c>firsts</c>, one from <c>lasts</c>, joined as they stand. Entries carry their
/// own spacing; when the first entry ends with the character the last entry begins with, that character is kept
/// only once, so two adjoining spaces do not double. The file is data-driven like the other name tables.
/// </remarks>
public sealed class PlaceNames
{
    /// <summary>The data file resolved by <c>IDataSource</c>.</summary>
    public const string FilePath = "world/place_names.json";

    /// <summary>
    /// Separate channels make the first and last picks independent, even though they share the seed
    /// and the position key.
    /// </summary>
    private const ulong FirstChannel = HashChannels.PlaceNameFirst;
    private const ulong LastChannel = HashChannels.PlaceNameLast;

    /// <summary>
    /// Initializes a name pool.
    /// </summary>
    /// <param name="firsts"><c>firsts</c>, the words a name may open with.</param>
    /// <param name="lasts"><c>lasts</c>, the words a name may close with.</param>
    private PlaceNames(IReadOnlyList<string> firsts, IReadOnlyList<string> lasts)
    {
        Firsts = firsts;
        Lasts = lasts;
    }

    /// <summary>The words a name may open with, in order.</summary>
    public IReadOnlyList<string> Firsts { get; }

    /// <summary>The words a name may close with, in order.</summary>
    public IReadOnlyList<string> Lasts { get; }

    /// <summary>
    /// Loads the name pool from data.
    /// </summary>
    /// <param name="source"><c>IDataSource</c> that resolves logical paths.</param>
    /// <returns>The loaded name pool.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="source"/> is null.</exception>
    /// <exception cref="DataLoadException">The file is missing or malformed.</exception>
    public static PlaceNames Load(IDataSource source)
    {
        ArgumentNullException.ThrowIfNull(source);

        // The same description goes both to the not-found error and to ReadRoot.
        var description = source.Describe(FilePath);
        var text = source.TryReadText(FilePath)
            ?? throw new DataLoadException(description, string.Empty, "file not found");

        return DataObject.ReadRoot(description, text, Read);
    }

    /// <summary>
    /// Builds the name pool from one decoded object.
    /// </summary>
    /// <param name="data">Decoded name pool.</param>
    /// <returns>The validated name pool.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="data"/> is null.</exception>
    public static PlaceNames Read(DataObject data)
    {
        ArgumentNullException.ThrowIfNull(data);

        return new PlaceNames(
            data.GetStringArray("firsts", 8),
            data.GetStringArray("lasts", 8));
    }

    /// <summary>
    /// The name at a world position, a draw from each pool keyed by the floored metre coordinates, so the same
    /// position always reads the same.
    /// </summary>
    /// <param name="worldSeed">The world seed the placement is drawn under.</param>
    /// <param name="worldX">Metres east.</param>
    /// <param name="worldZ">Metres south.</param>
    /// <returns>The name, the two entries joined.</returns>
    public string NameAt(ulong worldSeed, double worldX, double worldZ)
    {
        // Flooring to whole metres gives every point in one metre square the same name: 12.1 and
        // 12.9 both key 12, while -0.5 keys -1.
        var ax = (long)Math.Floor(worldX);
        var az = (long)Math.Floor(worldZ);
        // The index is drawn over the full list length, so the order of the list decides which
        // entry each index picks.
        var first = Firsts[SeededHash.ToRange(SeededHash.Hash(worldSeed, ax, az, FirstChannel), 0, Firsts.Count)];
        // The join below compares the last character of first with the first character of last.
        // "Red " and " Hollow" give "Red Hollow", and "Ash" and "hill" give "Ashill".
        var last = Lasts[SeededHash.ToRange(SeededHash.Hash(worldSeed, ax, az, LastChannel), 0, Lasts.Count)];

        // When the two entries meet on the same character, such as a space each side supplies, it is kept once.
        return first[^1] != last[0] ? first + last : first + last[1..];
    }
}

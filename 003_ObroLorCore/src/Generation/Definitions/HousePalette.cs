/*
 * Reads a named colourway whose plaster, timber and thatch colours arrive as strings and are
 * parsed by Rgb.TryParse. Each colour goes through Colour, so a bad value fails under its own key.
 */
using ObroLor.Core.Characters;
using ObroLor.Core.Data;

namespace ObroLor.Core.Generation.Definitions;

/// <summary>One colourway a house is finished in.</summary>
public sealed record HousePalette(string Name, Rgb Plaster, Rgb Timber, Rgb Thatch)
{
    /// <param name="data">
    /// The object read from the definition file, which must name "name", "plaster", "timber" and
    /// "thatch".
    /// </param>
    /// <returns>The colourway described by <paramref name="data"/>.</returns>
    public static HousePalette Read(DataObject data) => new(
        Name: data.GetString("name"),
        Plaster: Colour(data, "plaster"),
        Timber: Colour(data, "timber"),
        Thatch: Colour(data, "thatch"));

    private static Rgb Colour(DataObject data, string name)
    {
        string text = data.GetString(name);

        // Text that Rgb.TryParse rejects is thrown through data.Error with its key and the
        // offending text quoted, so the message points at the exact field.
        return Rgb.TryParse(text, out Rgb colour)
            ? colour
            : throw data.Error(name, $"\"{text}\" is not a colour; write it as \"#rrggbb\"");
    }
}

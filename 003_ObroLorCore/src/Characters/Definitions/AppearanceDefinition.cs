/*
 * Read builds the whole appearance definition from one data object. It reads presets through
 * AppearancePreset.Read, turns each palette into parsed colours with ReadPalette, and reads the
 * hair style count with bounds 1 and 16. Any bad colour stops the load with an error naming the
 * exact entry.
 */
using ObroLor.Core.Data;

namespace ObroLor.Core.Characters.Definitions;

/// <summary>
/// The colours and presets a character's appearance comes from, read from
/// <c>characters/appearance.json</c>: presets to pick a whole appearance from, palettes of skin, hair and
/// clothing tones, and how many hair styles there are.
/// </summary>
public sealed record AppearanceDefinition(
	IReadOnlyList<AppearancePreset> Presets,
	IReadOnlyList<Rgb> SkinTones,
	IReadOnlyList<Rgb> HairTones,
	IReadOnlyList<Rgb> ClothingTones,
	int HairStyles)
{
	/// <summary>The file under the data root's <c>characters/</c> this comes from.</summary>
	public const string FilePath = "characters/appearance.json";

	public static AppearanceDefinition Read(DataObject data) => new(
		Presets: data.GetObjectArray("presets", AppearancePreset.Read, 1),
		SkinTones: ReadPalette(data, "skin_tones"),
		HairTones: ReadPalette(data, "hair_tones"),
		ClothingTones: ReadPalette(data, "clothing_tones"),
		HairStyles: data.GetInt("hair_styles", 1, 16));

	/// <summary>
	/// A palette of hex colours, parsed at load so that one that does not parse is reported there.
	/// </summary>
	private static IReadOnlyList<Rgb> ReadPalette(DataObject data, string name)
	{
		// The raw strings are read first so the array can be sized to match before parsing.
		var raw = data.GetStringArray(name, 1);
		var palette = new Rgb[raw.Count];

		for (var i = 0; i < raw.Count; i++)
		{
			// TryParse writes straight into the array slot, and the loop stops at the first entry
			// that fails.
			if (!Rgb.TryParse(raw[i], out palette[i]))
			{
				// The error path names the palette and index, such as skin_tones[2], so the bad
				// entry can be found in the file.
				throw data.Error($"{name}[{i}]", $"\"{raw[i]}\" is not a colour; write it as \"#rrggbb\"");
			}
		}

		return palette;
	}
}

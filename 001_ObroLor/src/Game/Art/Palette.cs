/*
 * Loads a palette definition into one shared instance and answers colour queries from it: named
 * swatches, clamped ramp shades, the nearest palette colour in OkLab, and tables for shaders. The
 * constructor flattens every ramp's shades into one entry list in ramp order. Each entry carries
 * its converted colour, its OkLab value, its shade index and the list indices of its ramp's first
 * and last shade. Every table method and Nearest walk that list, so index i means the same entry
 * in each table. Install must run before Current is read, and Bind relies on Swatch to fill shader
 * uniforms.
 */
using System;
using System.Collections.Generic;
using Godot;
using ObroLor.Core.Art;
using ObroLor.Core.Characters;

namespace ObroLor.Game.Art;

/// <summary>
/// The source's colours, loaded from <c>data/art/palette.json</c> and exposed in the two spaces it is needed in.
/// </summary>
/// <remarks>
/// A shader asks this class for its <c>swatch_*</c> uniforms with <see cref="Bind{T}"/>; colours are compared in OkLab.
/// </remarks>
public sealed class Palette
{
	/// <summary>The prefix a swatch is written under in a shader, so an artist can read it: <c>uniform vec3 swatch_blue_mid = vec3(0.204, 0.522, 0.916);</c>.</summary>
	public const string SwatchUniformPrefix = "swatch_";

	/// <summary>
	/// Swatch name to colour, filled once by the constructor with ordinal, case-sensitive keys, so
	/// a uniform's remainder must match a swatch name exactly.
	/// </summary>
	private readonly Dictionary<string, Color> _swatches = new(StringComparer.Ordinal);
	private readonly List<Entry> _entries = [];

	/// <summary>The loaded palette, or <see langword="null"/> before it has been installed.</summary>
	public static Palette? Shared { get; private set; }

	/// <summary>The loaded palette; throws when it has not been loaded.</summary>
	public static Palette Current => Shared ?? throw new InvalidOperationException("The palette (data/art/palette.json) has not loaded; see the boot log.");

	/// <summary>What was read from <c>palette.json</c>.</summary>
	public PaletteDefinition Definition { get; }

	/// <summary>How many colours the palette quantises to.</summary>
	public int Count => _entries.Count;

	internal static Palette Install(PaletteDefinition definition) => Shared = new(definition);

	private Palette(PaletteDefinition definition)
	{
		Definition = definition;
		// Running index of the current ramp's first entry: with ramps of 4 and 3 shades, the first
		// ramp's entries are 0 to 3 with start 0 and end 3, and the second's are 4 to 6 with start
		// 4 and end 6; a ramp with no shades adds no entry and leaves the index unchanged.
		var first = 0;
		foreach (var ramp in definition.Ramps)
		{
			for (var shade = 0; shade < ramp.Shades.Count; shade++)
			{
				var rgb = ramp.Shades[shade];
				_entries.Add(new Entry(ToColor(rgb), OkLab(rgb), ramp, shade, first, first + ramp.Shades.Count - 1));
			}

			first += ramp.Shades.Count;
		}

		foreach (var (name, _) in definition.Swatches)
		{
			_swatches[name] = ToColor(definition.Swatch(name));
		}
	}

	/// <summary>A colour in Godot's linear working space, exactly, with full opacity.</summary>
	public Color Swatch(string name)
	{
		if (!_swatches.TryGetValue(name, out var colour))
		{
			throw new KeyNotFoundException($"The palette has no swatch \"{name}\" (data/art/palette.json).");
		}

		return colour;
	}

	/// <summary>A colour in Godot's linear working space, exactly, at the given opacity.</summary>
	public Color Swatch(string name, float alpha) => new(Swatch(name), alpha);

	/// <summary>The shade of a ramp by name, clamped to the ramp's first and last shade.</summary>
	public Color Shade(string ramp, int shade)
	{
		var entry = Definition.Ramp(ramp);
		// Out-of-range shades clamp: shade -2 gives the first shade, and shade 9 on a 5-shade ramp
		// gives index 4.
		return ToColor(entry.Shades[Math.Clamp(shade, 0, entry.Shades.Count - 1)]);
	}

	/// <summary>The quantising colour nearest to a colour, in OkLab: what a procedural recolour snaps to so no fractional blend is ever shown.</summary>
	/// <param name="colour">The colour to bring onto the palette.</param>
	/// <param name="ramps">The ramp names to choose among; omitted, the result is drawn from the non-biome ramps.</param>
	public Color Nearest(Rgb colour, params string[] ramps)
	{
		var lab = OkLab(colour);
		Entry? nearest = null;
		var best = float.MaxValue;
		foreach (var entry in _entries)
		{
			// With no ramp names, every ramp except biome ramps competes; with names, only ramps
			// whose name appears exactly in the list do.
			var eligible = ramps.Length == 0
				? entry.Ramp.Role != PaletteRole.Biome
				: Array.IndexOf(ramps, entry.Ramp.Name) >= 0;
			// Ineligible entries get float.MaxValue, which never beats the starting best, so they
			// are never picked; on equal distances the earlier entry is kept because the test is
			// strict.
			var distance = eligible ? entry.Lab.DistanceSquaredTo(lab) : float.MaxValue;
			if (distance < best)
			{
				best = distance;
				nearest = entry;
			}
		}

		// Null here means no entry was eligible, for example when no named ramp exists or, with
		// none named, every ramp is a biome ramp.
		return (nearest ?? throw new ArgumentException($"None of the ramps {string.Join(", ", ramps)} is in the palette.", nameof(ramps))).Colour;
	}

	/// <summary>
	/// Sets every <c>swatch_*</c> uniform a shader declares to the colour of the swatch its remainder names, e.g. <c>swatch_blue_mid</c> to the <b>blue_mid</b> swatch, so an artist writes
	/// <code lang="glsl">uniform vec3 swatch_blue_mid = vec3(0.2040, 0.5220, 0.9160);</code>
	/// and the palette's colour replaces the number when the material is bound.
	/// Returns the material, so construction stays one expression.
	/// </summary>
	public T Bind<T>(T material) where T : ShaderMaterial
	{
		ArgumentNullException.ThrowIfNull(material);
		// A material without a shader is returned untouched, since there are no uniforms to read.
		if (material.Shader is null)
		{
			return material;
		}

		// Lists the shader's uniforms without group entries; each item is a dictionary whose name
		// key holds the uniform name.
		foreach (Godot.Collections.Dictionary uniform in material.Shader.GetShaderUniformList(false))
		{
			var name = uniform["name"].AsString();
			if (name.StartsWith(SwatchUniformPrefix, StringComparison.Ordinal))
			{
				// Strips the prefix to get the swatch name; an unknown name throws from Swatch,
				// and any uniforms set before it stay set.
				material.SetShaderParameter(name, Swatch(name[SwatchUniformPrefix.Length..]));
			}
		}

		return material;
	}

	/// <summary>Loads a saved material resource and binds the palette into it; see <see cref="Bind{T}"/>.</summary>
	public ShaderMaterial LoadBound(string path) => Bind(GD.Load<ShaderMaterial>(path));

	/// <summary>A new material of the given shader, with the palette bound.</summary>
	public ShaderMaterial NewBound(string shaderPath) => Bind(new ShaderMaterial { Shader = GD.Load<Shader>(shaderPath) });

	/// <summary>
	/// The quantising palette as an sRGB <c>Vector3</c> table, in the order of the quantising colours.
	/// </summary>
	public Vector3[] SrgbTable()
	{
		var table = new Vector3[_entries.Count];
		for (var i = 0; i < table.Length; i++)
		{
			// Each component is the file's byte divided by 255, as Color8 builds it, so the table
			// carries the file's sRGB values rather than linearised ones.
			table[i] = new(_entries[i].Colour.R, _entries[i].Colour.G, _entries[i].Colour.B);
		}

		return table;
	}

	/// <summary>
	/// <see cref="SrgbTable"/>, then <paramref name="swaps"/>: each moves the shades of the ramp named <c>From</c> towards the same shades of the biome ramp named <c>To</c>, by amount 0..1; shades the destination does not have are left as they are. Returns the written table and its OkLab.
	/// </summary>
	public (Vector3[] Srgb, Vector3[] Lab) MixedTables(IReadOnlyList<(string From, string To, float Amount)> swaps)
	{
		ArgumentNullException.ThrowIfNull(swaps);
		var srgb = SrgbTable();
		foreach (var (from, to, amount) in swaps)
		{
			// Non-positive amounts and destinations that are not biome ramps are skipped, so such
			// a swap changes nothing.
			if (amount <= 0 || !Definition.IsBiomeRamp(to))
			{
				continue;
			}

			var destination = Definition.Ramp(to);

			for (var entry = 0; entry < _entries.Count; entry++)
			{
				var shade = _entries[entry];
				if (!string.Equals(shade.Ramp.Name, from, StringComparison.Ordinal) || shade.Shade >= destination.Shades.Count)
				{
					continue;
				}

				var replacement = ToColor(destination.Shades[shade.Shade]);
				// The step is measured from the entry's original colour, not from the value
				// already in the table, so two swaps on one ramp add their offsets: original 0.2,
				// destination 0.6 and amount 0.5 give 0.2 + 0.4 × 0.5 = 0.4.
				srgb[entry] += (new Vector3(replacement.R, replacement.G, replacement.B) - new Vector3(shade.Colour.R, shade.Colour.G, shade.Colour.B)) * amount;
			}
		}

		var lab = new Vector3[srgb.Length];
		for (var entry = 0; entry < srgb.Length; entry++)
		{
			// Linearises each channel and converts it as OkLab(Rgb) does after dividing by 255, so
			// an entry no swap touched gets the value LabTable returns.
			lab[entry] = OkLab(Linear(srgb[entry].X), Linear(srgb[entry].Y), Linear(srgb[entry].Z));
		}

		return (srgb, lab);
	}

	/// <summary>The quantising palette in OkLab: the space all the comparing is done in.</summary>
	public Vector3[] LabTable()
	{
		var table = new Vector3[_entries.Count];
		for (var i = 0; i < table.Length; i++)
		{
			table[i] = _entries[i].Lab;
		}

		return table;
	}

	/// <summary>For each quantising colour, the index of its ramp's first shade.</summary>
	public int[] DarkestTable()
	{
		var table = new int[_entries.Count];
		for (var i = 0; i < table.Length; i++)
		{
			table[i] = _entries[i].RampStart;
		}

		return table;
	}

	/// <summary>For each quantising colour, the next shade of its ramp, without going past the last.</summary>
	public int[] LighterTable()
	{
		var table = new int[_entries.Count];
		for (var i = 0; i < table.Length; i++)
		{
			// The cap is the ramp's last index, so a last shade maps to itself and never runs into
			// the next ramp: with ramps of 4 and 3 shades, entry 3 gives 3 and entry 4 gives 5.
			table[i] = Math.Min(i + 1, _entries[i].RampEnd);
		}

		return table;
	}

	/// <summary>Whether an exact colour is one the palette contains, for checking an image or a tileset against it without going through the file.</summary>
	public bool Contains(byte r, byte g, byte b)
	{
		// Scans the ramps as read from the file, comparing bytes exactly; swatches are not
		// searched, and a palette with no shades gives false.
		foreach (var ramp in Definition.Ramps)
		{
			foreach (var shade in ramp.Shades)
			{
				if (shade.R == r && shade.G == g && shade.B == b)
				{
					return true;
				}
			}
		}

		return false;
	}

	private static Color ToColor(Rgb rgb) => Color.Color8(rgb.R, rgb.G, rgb.B);

	// The standard sRGB to OkLab conversion.
	internal static Vector3 OkLab(Rgb rgb) => OkLab(Linear(rgb.R / 255f), Linear(rgb.G / 255f), Linear(rgb.B / 255f));

	internal static Vector3 OkLab(float r, float g, float b)
	{
		var l = Mathf.Pow((0.41222146f * r) + (0.53633255f * g) + (0.051445995f * b), 1f / 3f);
		var m = Mathf.Pow((0.2119035f * r) + (0.6806995f * g) + (0.10739696f * b), 1f / 3f);
		var s = Mathf.Pow((0.08830246f * r) + (0.28171885f * g) + (0.6299787f * b), 1f / 3f);
		return new Vector3(
			(0.21045426f * l) + (0.7936178f * m) - (0.004072047f * s),
			(1.9779985f * l) - (2.4285922f * m) + (0.4505937f * s),
			(0.025904037f * l) + (0.78277177f * m) - (0.80867577f * s));
	}

	/// <summary>
	/// The sRGB decoding curve, taking a 0..1 channel to linear light; its input here is a byte
	/// over 255 or a mixed table value.
	/// </summary>
	private static float Linear(float c) => c <= 0.04045f ? c / 12.92f : Mathf.Pow((c + 0.055f) / 1.055f, 2.4f);

	private sealed record Entry(Color Colour, Vector3 Lab, PaletteRamp Ramp, int Shade, int RampStart, int RampEnd);
}
